using System;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.Services.Constructor;
using W3C.Soap;
using Proxy = Robotics.Vision.VisionClient.Proxy;

namespace Robotics.Vision.VisionClient.Example
{
    /// <summary>
    /// Does the host's part: creates the vision client through its proxy, asks getBlobs and prints
    /// the count and each blob; a fault is printed and the exit code is 1.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            ServiceHost host = new ServiceHost();
            object reply = Proxy.Contract.CreateService(host.ConstructorPort).Receive();
            CreateResponse created = reply as CreateResponse;
            if (created != null)
            {
                Proxy.VisionClientOperations visionClient = new Proxy.VisionClientOperations();
                host.Join(visionClient, created.Service);
                reply = visionClient.getBlobs().Receive();
            }
            Proxy.getBlobsResponse response = reply as Proxy.getBlobsResponse;
            if (response == null)
            {
                Console.Error.WriteLine("Fault: " + ((Fault)reply).Reason);
                return 1;
            }
            Console.WriteLine("Count: " + response.Count);
            foreach (Proxy.Blob blob in response.Blobs)
            {
                Console.WriteLine("color {0} cx {1} cy {2} area {3} x1 {4} y1 {5} x2 {6} y2 {7}",
                    blob.color, blob.cx, blob.cy, blob.area, blob.x1, blob.y1, blob.x2, blob.y2);
            }
            return 0;
        }
    }
}
