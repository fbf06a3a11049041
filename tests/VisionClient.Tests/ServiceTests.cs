/*
 * Tests drive the vision client service end to end, from creation through the proxy contract to
 * each DSSP operation, against a scripted loopback server. Each test that needs a server calls
 * Serve, or starts `_server` itself, before Create, because creating the service needs a listener
 * on the port: CreateServiceFaultsWhenNoServerListens shows creation faulting without one. The
 * listener in `_server` is the only shared state. xUnit builds a new instance for each test, and
 * Dispose stops the listener so the next test can bind port 29913 again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.Services.Constructor;
using W3C.Soap;
using Xunit;
using Proxy = Robotics.Vision.VisionClient.Proxy;

// The vision server's port is fixed by the service, so no two tests may run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Robotics.Vision.VisionClient.Tests
{
    /// <summary>
    /// The service as the program joins it: made by the host through the proxy's CreateService and
    /// called through Proxy.VisionClientOperations and the transforms, against a vision server on
    /// 127.0.0.1 that answers command 0 with the bytes a test gives and then closes.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Bound to the loopback address on port 29913, the same address the constructor puts in
        /// VISION_SERVER.
        /// </summary>
        private readonly TcpListener _server = new TcpListener(IPAddress.Loopback, 29913);

        public ServiceTests()
        {
            // Every test, including the one that starts no listener, runs with VISION_SERVER set
            // to the loopback address.
            System.Environment.SetEnvironmentVariable("VISION_SERVER", "127.0.0.1");
        }

        public void Dispose()
        {
            // Stopping releases port 29913; otherwise the next test's listener could not start on
            // it.
            _server.Stop();
        }

        /// <summary>
        /// Encodes the fields in the order given, each as four bytes in BitConverter's byte order,
        /// matching the stub server's layout: the count, then eight fields for each blob.
        /// </summary>
        private void Serve(params object[] fields)
        {
            List<byte> reply = new List<byte>();
            foreach (object field in fields)
            {
                // A field that is not a float is unboxed as uint, so a boxed int such as 2 throws
                // InvalidCastException; every integer argument needs the u suffix, as in 2u.
                reply.AddRange(field is float ? BitConverter.GetBytes((float)field) : BitConverter.GetBytes((uint)field));
            }
            // The listener starts here, before the test calls Create.
            _server.Start();
            // A thread of its own: a server the service never asks keeps it waiting to the end.
            new Thread(() =>
            {
                // Accepts one connection and answers at most one command, then the using block
                // closes the connection.
                using (TcpClient client = _server.AcceptTcpClient())
                {
                    byte[] command = new byte[4];
                    client.GetStream().ReadExactly(command);
                    // A command other than 0 gets no reply; the connection is simply closed.
                    if (BitConverter.ToUInt32(command, 0) == 0)
                    {
                        client.GetStream().Write(reply.ToArray());
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static Proxy.VisionClientOperations Create()
        {
            ServiceHost host = new ServiceHost();
            // A successful creation answers with a CreateResponse; anything else, such as a Fault,
            // fails the test here.
            CreateResponse created = Assert.IsType<CreateResponse>(Proxy.Contract.CreateService(host.ConstructorPort).Receive());
            Proxy.VisionClientOperations visionClient = new Proxy.VisionClientOperations();
            // Join binds visionClient to the created service, so operations posted on it reach
            // that service.
            host.Join(visionClient, created.Service);
            return visionClient;
        }

        [Fact]
        public void GetBlobsAnswersEveryBlobTheServerReports()
        {
            // The count 2u comes first, then two blobs of eight fields each: 17 values, or 68
            // bytes.
            Serve(2u, 0xFF0000u, 1.5f, 2.25f, 30u, 4u, 5u, 6u, 7u, 0x00FF00u, 8.5f, 9.75f, 100u, 11u, 12u, 13u, 14u);
            Proxy.getBlobsResponse response = Assert.IsType<Proxy.getBlobsResponse>(Create().getBlobs().Receive());
            // Count is the server's count field, while Blobs.Count is the number of blobs actually
            // read.
            Assert.Equal(2, response.Count);
            Assert.Equal(2, response.Blobs.Count);
            Assert.Equal(new object[] { 0xFF0000u, 1.5f, 2.25f, 30u, 4u, 5u, 6u, 7u }, WireTests.Fields(response.Blobs[0]));
            Assert.Equal(new object[] { 0x00FF00u, 8.5f, 9.75f, 100u, 11u, 12u, 13u, 14u }, WireTests.Fields(response.Blobs[1]));
        }

        [Fact]
        public void GetBlobsAskedTwiceAtOnceSharesTheConnectionInTurn()
        {
            // Serve is not used here because this server must answer two commands on one
            // connection.
            _server.Start();
            // The server answers a command only if no other has come in the 300 ms after it, else
            // it closes: the two requests must take the one connection one after the other.
            new Thread(() =>
            {
                using (TcpClient client = _server.AcceptTcpClient())
                {
                    byte[] command = new byte[4];
                    // The loop stops after two commands, or earlier if the stream ends before four
                    // bytes arrive.
                    for (int i = 0; i < 2 && client.GetStream().ReadAtLeast(command, 4, false) == 4; i++)
                    {
                        Thread.Sleep(300);
                        if (client.Available > 0)
                        {
                            return;
                        }
                        // Each reply is a count of zero: four bytes and no blobs.
                        client.GetStream().Write(BitConverter.GetBytes(0u));
                    }
                }
            }) { IsBackground = true }.Start();
            Proxy.VisionClientOperations visionClient = Create();
            object[] replies = new object[2];
            // The barrier releases both threads together, so the two getBlobs requests go out as
            // close together in time as possible.
            Barrier together = new Barrier(2);
            Thread second = new Thread(() => { together.SignalAndWait(); replies[1] = visionClient.getBlobs().Receive(); });
            second.Start();
            together.SignalAndWait();
            replies[0] = visionClient.getBlobs().Receive();
            second.Join();
            Assert.All(replies, reply => Assert.IsType<Proxy.getBlobsResponse>(reply));
        }

        [Fact]
        public void GetBlobsFaultsWhenTheServerClosesPartWay()
        {
            // A count of 2 promises 64 blob bytes, but only color and cx, 8 bytes, arrive before
            // the connection closes.
            Serve(2u, 0xFF0000u, 1.5f);
            Fault fault = Assert.IsType<Fault>(Create().getBlobs().Receive());
            Assert.Equal("Vision server closed the connection before sending all expected data.", fault.Reason);
        }

        [Fact]
        public void GetBlobsFaultsOnACountAboveIntMaxValue()
        {
            // 0x80000000 is 2147483648, one more than int.MaxValue, so the count cannot be held in
            // an int.
            Serve(0x80000000u);
            Fault fault = Assert.IsType<Fault>(Create().getBlobs().Receive());
            Assert.Equal("Vision server reported an invalid blob count.", fault.Reason);
        }

        [Fact]
        public void CreateServiceFaultsWhenNoServerListens()
        {
            // No listener is started, so creation itself must answer with a Fault.
            Assert.IsType<Fault>(Proxy.Contract.CreateService(new ServiceHost().ConstructorPort).Receive());
        }

        [Fact]
        public void GetAndHttpGetAnswerTheState()
        {
            // Serve with no fields only lets creation succeed; this test never asks for blobs.
            Serve();
            Proxy.VisionClientOperations visionClient = Create();
            Assert.IsType<Proxy.VisionClientState>(visionClient.Get().Receive());
            HttpResponseType page = Assert.IsType<HttpResponseType>(visionClient.HttpGet().Receive());
            // The page body is the service-side VisionClientState, not the proxy type, and it
            // holds the live tcpClient.
            Assert.NotNull(Assert.IsType<VisionClientState>(page.Body).tcpClient);
        }

        [Fact]
        public void SubscribeIsAnsweredThenSentTheStateAsReplace()
        {
            Serve();
            Port<Proxy.Replace> notifications = new Port<Proxy.Replace>();
            Assert.IsType<SubscribeResponseType>(Create().Subscribe(notifications).Receive());
            // Subscribing posts one Replace carrying the current state at once.
            Assert.Equal(1, notifications.ItemCount);
        }

        [Fact]
        public void ReplaceSwapsTheStateAndNotifiesSubscribers()
        {
            Serve(1u, 0xFFu, 1f, 2f, 3u, 4u, 5u, 6u, 7u);
            Proxy.VisionClientOperations visionClient = Create();
            Port<Proxy.Replace> notifications = new Port<Proxy.Replace>();
            visionClient.Subscribe(notifications).Receive();
            Assert.IsType<DefaultReplaceResponseType>(visionClient.Replace(new Proxy.VisionClientState()).Receive());
            // One notification came from Subscribe and a second from Replace.
            Assert.Equal(2, notifications.ItemCount);
            // The state from the message carries no connection; the service keeps its live one.
            Assert.Equal(1, Assert.IsType<Proxy.getBlobsResponse>(visionClient.getBlobs().Receive()).Count);
        }

        [Fact]
        public void LookupIsAnsweredAndDropEndsTheService()
        {
            Serve();
            Proxy.VisionClientOperations visionClient = Create();
            Assert.IsType<LookupResponse>(visionClient.DsspDefaultLookup().Receive());
            Assert.IsType<DefaultDropResponseType>(visionClient.DsspDefaultDrop().Receive());
            // After Drop, the Get request cannot be sent, and Receive throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => visionClient.Get().Receive());
        }
    }
}
