using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;

using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using System.Net.Sockets;

namespace Robotics.Vision.VisionClient
{
    [DataContract]
    public class VisionClientState
    {
        /// <summary>
        /// The live connection to the vision server. Handlers read it through the state, so
        /// replacing the state with one that carries a connection also replaces the connection.
        /// </summary>
        public TcpClient tcpClient = null;
    }

}
