/*
 * Blob is a data contract for one blob from the vision server. GetBlobsMessageHandler fills its
 * eight fields in declaration order from consecutive 4-byte values. cx and cy are floats and the
 * other six are unsigned.
 */
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.Services.SubscriptionManager;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using submgr = Microsoft.Dss.Services.SubscriptionManager;

namespace Robotics.Vision.VisionClient
{
    [DataContract]
    public class Blob
    {
        [DataMember]
        public uint color;
        [DataMember]
        public float cx;
        [DataMember]
        public float cy;
        [DataMember]
        public uint area;
        [DataMember]
        public uint x1;
        [DataMember]
        public uint y1;
        [DataMember]
        public uint x2;
        [DataMember]
        public uint y2;
    }
}
