/*
 * Checks the proxy getBlobsResponse without any network: its binary round trip, its deep copies,
 * the contract's presence in the service model, and the transforms between proxy and service types
 * in both directions. Fields flattens a blob into eight boxed values in wire order, so a whole
 * blob compares with one Assert.Equal. ServiceTests reuses Fields.
 */
using System.Collections.Generic;
using System.IO;
using Dss.Transforms.TransformVision;
using Xunit;
using Proxy = Robotics.Vision.VisionClient.Proxy;

namespace Robotics.Vision.VisionClient.Tests
{
    /// <summary>
    /// The proxy types on the wire, the proxy's service model, and the transforms' rules.
    /// </summary>
    public class WireTests
    {
        internal static object[] Fields(Proxy.Blob blob)
        {
            // cx and cy box as float and the rest as uint, so the comparison checks each value's
            // type as well as its value.
            return new object[] { blob.color, blob.cx, blob.cy, blob.area, blob.x1, blob.y1, blob.x2, blob.y2 };
        }

        private static Proxy.Blob NewBlob(uint seed)
        {
            // Seed 1 gives 1, 1.5, 2.25, 3, 4, 5, 6, 7, so every field differs and two swapped
            // fields would show.
            return new Proxy.Blob { color = seed, cx = seed + 0.5f, cy = seed + 1.25f, area = seed + 2, x1 = seed + 3, y1 = seed + 4, x2 = seed + 5, y2 = seed + 6 };
        }

        private static Proxy.getBlobsResponse RoundTrip(Proxy.getBlobsResponse sent)
        {
            MemoryStream stream = new MemoryStream();
            sent.Serialize(new BinaryWriter(stream));
            // The stream must be rewound, or reading would start at the end of what was written.
            stream.Position = 0;
            return (Proxy.getBlobsResponse)new Proxy.getBlobsResponse().Deserialize(new BinaryReader(stream));
        }

        [Fact]
        public void SerializeThenDeserializeKeepsBlobsNullsAndCount()
        {
            // The null sits between two real blobs, so a null entry must not shift the blobs after
            // it.
            Proxy.getBlobsResponse sent = new Proxy.getBlobsResponse { Blobs = new List<Proxy.Blob> { NewBlob(1), null, NewBlob(20) }, Count = 3 };
            Proxy.getBlobsResponse received = RoundTrip(sent);
            Assert.Equal(3, received.Count);
            Assert.Equal(3, received.Blobs.Count);
            Assert.Equal(Fields(sent.Blobs[0]), Fields(received.Blobs[0]));
            Assert.Null(received.Blobs[1]);
            Assert.Equal(Fields(sent.Blobs[2]), Fields(received.Blobs[2]));
            // A response with no list must come back with a null Blobs, not an empty list.
            Assert.Null(RoundTrip(new Proxy.getBlobsResponse()).Blobs);
        }

        [Fact]
        public void CloneAndCopyToShareNoBlobWithTheSource()
        {
            Proxy.getBlobsResponse source = new Proxy.getBlobsResponse { Blobs = new List<Proxy.Blob> { NewBlob(1), null }, Count = 2 };
            Proxy.getBlobsResponse copy = new Proxy.getBlobsResponse();
            source.CopyTo(copy);
            foreach (Proxy.getBlobsResponse target in new[] { (Proxy.getBlobsResponse)source.Clone(), copy })
            {
                Assert.Equal(2, target.Count);
                // Each copied blob must be a new object, so changing a copy's blob leaves the
                // source untouched.
                Assert.NotSame(source.Blobs[0], target.Blobs[0]);
                Assert.Equal(Fields(source.Blobs[0]), Fields(target.Blobs[0]));
                Assert.Null(target.Blobs[1]);
            }
        }

        [Fact]
        public void ServiceModelHoldsTheContract()
        {
            Assert.Contains(Proxy.Contract.ServiceModel(), summary => summary.Contract == Proxy.Contract.Identifier);
        }

        [Fact]
        public void TransformsKeepANullListNullEntriesAndTheCountAsGiven()
        {
            Proxy.getBlobsResponse proxy = new Proxy.getBlobsResponse { Blobs = new List<Proxy.Blob> { null, NewBlob(1) }, Count = 7 };
            // Count 7 differs from the list's length of 2, which shows that Count is copied as
            // given and not recounted.
            getBlobsResponse service = (getBlobsResponse)Transforms.Transform_Robotics_Vision_VisionClient_Proxy_getBlobsResponse_TO_Robotics_Vision_VisionClient_getBlobsResponse(proxy);
            Assert.Equal(7, service.Count);
            Assert.Null(service.Blobs[0]);
            Proxy.getBlobsResponse back = (Proxy.getBlobsResponse)Transforms.Transform_Robotics_Vision_VisionClient_getBlobsResponse_TO_Robotics_Vision_VisionClient_Proxy_getBlobsResponse(service);
            Assert.Equal(7, back.Count);
            Assert.Null(back.Blobs[0]);
            Assert.Equal(Fields(proxy.Blobs[1]), Fields(back.Blobs[1]));
            // A default response has a null Blobs, and the transform must keep it null in both
            // directions.
            Assert.Null(((getBlobsResponse)Transforms.Transform_Robotics_Vision_VisionClient_Proxy_getBlobsResponse_TO_Robotics_Vision_VisionClient_getBlobsResponse(new Proxy.getBlobsResponse())).Blobs);
            Assert.Null(((Proxy.getBlobsResponse)Transforms.Transform_Robotics_Vision_VisionClient_getBlobsResponse_TO_Robotics_Vision_VisionClient_Proxy_getBlobsResponse(new getBlobsResponse())).Blobs);
        }
    }
}
