/*
 * Runs a DSS service around a single TCP connection to a vision server. Start makes sure a state
 * and its TcpClient exist before handlers begin. Get and HttpGet return that state, and Replace
 * swaps it and notifies subscribers through the subscription manager partner. Subscribe registers
 * a subscriber and sends it the current state. Each getBlobs request runs exclusively in a new
 * GetBlobsMessageHandler, which writes a zero command word, reads a count and eight 4-byte fields
 * per blob, and replies with the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using W3C.Soap;
using System.Net.Sockets;
using submgr = Microsoft.Dss.Services.SubscriptionManager;

namespace Robotics.Vision.VisionClient
{
    /// <summary>
    /// The request has no fields and only triggers a read, because the handler always sends the
    /// same command word.
    /// </summary>
    [DataContract]
    public class getBlobsRequest 
    {
    }
    /// <summary>
    /// The handler sets Count to the blob count from the server, which equals the number of entries
    /// it adds to Blobs.
    /// </summary>
    [DataContract]
    public class getBlobsResponse
    {
        private List<Blob> _blobs;
        private int _count;

        [DataMember]
        public List<Blob> Blobs
        {
            get { return _blobs; }
            set { _blobs = value; }
        }
        [DataMember]
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }
    }

    /// <summary>
    /// VisionClientService
    /// </summary>

    [Description("A Client for CyneLin Vision Service.")]
    [Contract(Contract.Identifier)]
    [DisplayName("VisionClient")]
    public class VisionClientService : DsspServiceBase
    {
        /// <summary>
        /// _state
        /// </summary>
        [InitialStatePartner(Optional = true)]
        private VisionClientState _state = null;

        /// <summary>
        /// _mainPort
        /// </summary>
        [ServicePort("/Vision/VisionClient", AllowMultipleInstances=false)]
        private VisionClientOperations _mainPort = new VisionClientOperations();
        
        /// <summary>
        /// Created with the service. Every notification, from Replace, Subscribe or
        /// HandlerBase.SendNotification, goes out through this port.
        /// </summary>
        [Partner("SubMgr", Contract = submgr.Contract.Identifier, CreationPolicy = PartnerCreationPolicy.CreateAlways)]
        submgr.SubscriptionManagerPort _subMgr = new submgr.SubscriptionManagerPort();

        /// <summary>
        /// Default Service Constructor
        /// </summary>
        public VisionClientService(DsspServiceCreationPort creationPort) : 
                base(creationPort)
        {
        }

        /// <summary>
        /// The state may arrive from the optional initial-state partner. Both setup steps run
        /// before base.Start so that no handler reads a null state or connection.
        /// </summary>
        protected override void Start()
        {
            if (_state == null)
            {
                _state = new VisionClientState();
            }
            if (_state.tcpClient == null)
            {
                // The connection is opened whenever the state, given or new, carries none; the TcpClient
                // constructor blocks until it connects and throws if the server cannot be reached.
                _state.tcpClient = new TcpClient(System.Environment.GetEnvironmentVariable("VISION_SERVER") ?? "blobserver.example", 29913);
                // The message is written only after the TcpClient constructor has returned.
                Console.WriteLine("Connecting...");
            }
            base.Start();
        }

        /// <summary>
        /// Concurrent handlers can run alongside one another but never alongside the exclusive
        /// Replace and getBlobs handlers, so the state and connection they see do not change
        /// mid-handler.
        /// </summary>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            get.ResponsePort.Post(_state);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> HttpGetHandler(HttpGet httpGet)
        {
            // For HTTP requests the state is wrapped in an HttpResponseType.
            httpGet.ResponsePort.Post(new HttpResponseType(_state));
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> ReplaceHandler(Replace replace)
        {
            // Replace swaps in the supplied state. A state that carries no TcpClient, as one read from
            // a message, keeps the live connection; one that carries its own closes the one it replaces.
            if (replace.Body.tcpClient == null)
            {
                // The incoming state adopts the current connection, so the stream used by getBlobs
                // stays open.
                replace.Body.tcpClient = _state.tcpClient;
            }
            else if (replace.Body.tcpClient != _state.tcpClient)
            {
                // The old connection is closed only when the new state brings a different one.
                // Passing the same instance closes nothing.
                _state.tcpClient.Close();
            }
            // The swap happens before the reply and the notification, so subscribers and later
            // requests see the new state.
            _state = replace.Body;
            replace.ResponsePort.Post(DefaultReplaceResponseType.Instance);
            SendNotification<Replace>(_subMgr, replace);
            yield break;
        }

        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> SubscribeHandler(Subscribe subscribe)
        {
            var request = subscribe.Body;
            // Arbiter.Choice waits for SubscribeHelper's result. On success, only the new
            // subscriber gets a Replace holding the current state, so it starts from the same
            // state as existing subscribers.
            yield return Arbiter.Choice(
                SubscribeHelper(_subMgr, request, subscribe.ResponsePort),
                delegate(SuccessResult success)
                {
                    SendNotification<Replace>(_subMgr, request.Subscriber, _state);
                },
                delegate(Exception e) { }
            );
        }

        #region get_blobs

        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public IEnumerator<ITask> getBlobsHandler(getBlobs message)
        {
            // A fresh handler is built per request on the service's task queue. Its RunHandler
            // iterator is returned as this handler's body, so the exclusive hold lasts until the
            // reply is posted.
            return new GetBlobsMessageHandler(this, Environment.TaskQueue).RunHandler(message.Body, message.ResponsePort);
        }

        #region Helper methods and classes

        static void ErrorHandler(Exception e)
        {
            
        }

        /// <summary>
        /// HandlerBase gives per-request handlers access to the owning service's state and
        /// notifications. It also holds a pending-work counter, join tracking that decides when
        /// work is finished, and list helpers that return new lists.
        /// </summary>
        class HandlerBase : CcrServiceBase
        {
            private VisionClientService _service;
            /// <summary>
            /// Outstanding work units, changed atomically by Increment and Decrement.
            /// </summary>
            private int _count;
            private bool _stateChanged;

            private Port<EmptyValue> _complete = new Port<EmptyValue>();
            private Port<EmptyValue> _shutdown = new Port<EmptyValue>();
            /// <summary>
            /// Port groups registered by RegisterJoin. Decrement counts items waiting in them to
            /// decide when a handler is done.
            /// </summary>
            private List<Port<object>[]> _joins = new List<Port<object>[]>();

            public HandlerBase(VisionClientService service, DispatcherQueue queue) : base(queue)
            {
                _service = service;
            }

            /// <summary>
            /// The property reads the service's field on every access, so after a Replace it
            /// returns the new state.
            /// </summary>
            protected VisionClientState State
            {
                get { return _service._state; }
            }

            public bool StateChanged
            {
                get { return _stateChanged; }
                set { _stateChanged = value; }
            }

            public Port<EmptyValue> Complete
            {
                get { return _complete; }
            }

            protected void Increment()
            {
                System.Threading.Interlocked.Increment(ref _count);
            }

            /// <summary>
            /// A join with any empty port cannot fire, so items already queued on its other ports
            /// are counted as pending. Work is finished once the decremented counter is at or below
            /// that total. Example: join A has port counts {2,0} and is not ready, so it adds 2;
            /// join B has {1,1} and is ready, so it adds 0. pendingWrites is 2, and a counter at 3
            /// drops to 2, so both _shutdown and _complete are signalled.
            /// </summary>
            protected void Decrement()
            {
                int pendingWrites = 0;
                foreach (Port<object>[] join in _joins)
                {
                    bool ready = true;
                    int joinwrites = 0;
                    foreach (Port<object> port in join)
                    {
                        if (port.ItemCount != 0)
                        {
                            joinwrites += port.ItemCount;
                        }
                        else
                        {
                            ready = false;
                        }
                    }
                    if (!ready)
                    {
                        pendingWrites += joinwrites;
                    }
                }

                // With no registered joins, pendingWrites is 0 and the signal fires when the
                // counter reaches zero or below.
                if (System.Threading.Interlocked.Decrement(ref _count) <= pendingWrites)
                {
                    _shutdown.Post(EmptyValue.SharedInstance);
                    _complete.Post(EmptyValue.SharedInstance);
                }
            }

            /// <summary>
            /// Each call re-runs the full check, so a single Decrement(count) can post the
            /// completion signals more than once.
            /// </summary>
            protected void Decrement(int count)
            {
                for (int i = 0; i < count; i++)
                {
                    Decrement();
                }
            }

            protected void RegisterJoin(Port<object>[] join)
            {
                _joins.Add(join);
            }

            /// <summary>
            /// The receive is one-shot (persist false) and consumes a single _shutdown signal.
            /// Yielding it suspends an iterator until Decrement reports completion.
            /// </summary>
            protected ITask WaitUntilComplete()
            {
                return Arbiter.Receive(false, _shutdown, NullDelegate);
            }

            protected static void NullDelegate(EmptyValue token)
            {
            }

            /// <summary>
            /// Notifications use the owning service's subscription manager port, the same path
            /// Replace uses.
            /// </summary>
            protected void SendNotification<T>(object notification)
                where T : DsspOperation, new()
            {
                _service.SendNotification<T>(_service._subMgr, notification);
            }

            protected void FaultHandler(Fault fault, string msg)
            {
                _service.LogError(null, msg, fault);
            }

            protected static string Stringize(object obj)
            {
                if (obj == null)
                {
                    return String.Empty;
                }
                else
                {
                    return obj.ToString();
                }
            }

            /// <summary>
            /// These list helpers copy their input and change only the copy, so callers' lists are
            /// never modified.
            /// </summary>
            protected List<T> ListAdd<T>(List<T> list, T item)
            {
                List<T> newlist = new List<T>(list);
                newlist.Add(item);
                return newlist;
            }

            protected List<T> ListConcat<T>(List<T> head, List<T> tail)
            {
                List<T> newlist = new List<T>(head);
                newlist.AddRange(tail);
                return newlist;
            }

            /// <summary>
            /// List.IndexOf returns -1 when the item is absent.
            /// </summary>
            protected int ListIndex<T>(List<T> list, T item)
            {
                return list.IndexOf(item);
            }

            /// <summary>
            /// List.RemoveAt throws ArgumentOutOfRangeException when index is negative or not less
            /// than the count.
            /// </summary>
            protected List<T> ListRemove<T>(List<T> list, int index)
            {
                List<T> newlist = new List<T>(list);
                newlist.RemoveAt(index);
                return newlist;
            }

            protected List<T> ListReverse<T>(List<T> list)
            {
                List<T> newlist = new List<T>(list);
                newlist.Reverse();
                return newlist;
            }

            /// <summary>
            /// The sort uses the default comparer and throws InvalidOperationException if T has no
            /// default ordering.
            /// </summary>
            protected List<T> ListSort<T>(List<T> list)
            {
                List<T> newlist = new List<T>(list);
                newlist.Sort();
                return newlist;
            }
        }

        class GetBlobsMessageHandler : HandlerBase
        {

            /// <summary>
            /// RunHandler sets this before replying.
            /// </summary>
            private DsspResponsePort<getBlobsResponse> _responsePort;

            public GetBlobsMessageHandler(VisionClientService service, DispatcherQueue queue)
                : base(service, queue)
            {
            }

            /// <summary>
            /// NetworkStream.Read can return fewer bytes than requested, so the loop keeps reading
            /// until exactly count bytes are in the buffer. Example: count 4 with reads of 3 and
            /// then 1 gives offset 3, then 4, and the loop stops. A read of zero means the peer
            /// closed the stream.
            /// </summary>
            static void ReadFull(NetworkStream stream, byte[] buffer, int count)
            {
                int offset = 0;
                while (offset < count)
                {
                    int read = stream.Read(buffer, offset, count - offset);
                    if (read <= 0)
                    {
                        throw new System.IO.EndOfStreamException("Vision server closed the connection before sending all expected data.");
                    }
                    offset += read;
                }
            }

            public IEnumerator<ITask> RunHandler(
                    getBlobsRequest message,
                    DsspResponsePort<getBlobsResponse> responsePort)
            {
                this._responsePort = responsePort;
                // All requests share the one connection held in state, so this handler is exclusive:
                // two requests never interleave their bytes on the stream.
                var stream = State.tcpClient.GetStream();
                UInt32 command = 0;
                // Command zero goes out as four bytes in the machine's byte order, since
                // BitConverter uses platform endianness. Every value read back is decoded the same
                // way.
                stream.Write(BitConverter.GetBytes(command), 0, 4);

                // One buffer is reused for every field, and only its first four bytes are filled
                // and decoded each time.
                byte[] data = new byte[256];

                //read blob count
                ReadFull(stream, data, 4);
                uint numBlobs = BitConverter.ToUInt32(data, 0);
                // Counts above int.MaxValue are rejected because the response Count and the loop
                // counter are int. A count of 0 yields an empty list and Count 0.
                if (numBlobs > (uint)int.MaxValue)
                {
                    throw new System.IO.InvalidDataException("Vision server reported an invalid blob count.");
                }
                List<Blob> blobs = new List<Blob>();

                // Each blob takes 32 bytes, eight 4-byte fields in the order of the Blob class.
                // For two blobs the reply after the command is 4 + 2 × 32 = 68 bytes.
                for(int blobCount = 0; blobCount < numBlobs; ++blobCount)
                {
                    //read count times: color, cx, cy, area, x1, y1, x2, y2
                    //construct blob
                    Blob b = new Blob();

                    //color
                    ReadFull(stream, data, 4);
                    b.color = BitConverter.ToUInt32(data, 0);
                    //cx
                    ReadFull(stream, data, 4);
                    // cx and cy are decoded as 32-bit IEEE floats, while the other fields are
                    // decoded as unsigned integers.
                    b.cx = BitConverter.ToSingle(data, 0);
                    //cy
                    ReadFull(stream, data, 4);
                    b.cy = BitConverter.ToSingle(data, 0);
                    //area
                    ReadFull(stream, data, 4);
                    b.area = BitConverter.ToUInt32(data, 0); 
                    //x1
                    ReadFull(stream, data, 4);
                    b.x1 = BitConverter.ToUInt32(data, 0);
                    //y1
                    ReadFull(stream, data, 4);
                    b.y1 = BitConverter.ToUInt32(data, 0);
                    //x2
                    ReadFull(stream, data, 4);
                    b.x2 = BitConverter.ToUInt32(data, 0);
                    //y2
                    ReadFull(stream, data, 4);
                    b.y2 = BitConverter.ToUInt32(data, 0);

                    blobs.Add(b);
                }
                //add blobs to the getBlobsResponse

                getBlobsResponse retrieved = new getBlobsResponse();
                // The range check above keeps numBlobs within int, so the cast keeps its value.
                retrieved.Count = (int)numBlobs;
                retrieved.Blobs = blobs;
                _responsePort.Post(retrieved);
                // Complete is signalled only after the reply has been posted.
                Complete.Post(EmptyValue.SharedInstance);
                yield break;
            }
        }

        #endregion Helper methods and classes

        #endregion get_blobs
    }

    #region contract

    /// <summary>
    /// The port set lists every message the service accepts. The helper methods wrap posting and
    /// return the response port for the caller to wait on.
    /// </summary>
    [ServicePort]
    public class VisionClientOperations : PortSet<DsspDefaultLookup, DsspDefaultDrop, HttpGet, getBlobs, Get, Replace, Subscribe>
    {
        #region generated bindings

        /// <summary>
        /// The caller receives the port on which getBlobsHandler later posts the getBlobsResponse
        /// or a fault.
        /// </summary>
        public DsspResponsePort<getBlobsResponse> getBlobs (getBlobsRequest body)
        {
            getBlobs op = new getBlobs ();
            op.Body = body;
            base.Post (op);
            return op.ResponsePort;
        }

        /// <summary>
        /// The supplied notificationPort is where SubscribeHandler's initial Replace and later
        /// notifications arrive.
        /// </summary>
        public DsspResponsePort<SubscribeResponseType> Subscribe (IPort notificationPort)
        {
            Subscribe op = new Subscribe ();
            op.NotificationPort = notificationPort;
            base.Post (op);
            return op.ResponsePort;
        }

        #endregion generated bindings

    }

    [Description ("Retrieves the current state of the service")]
    public class Get : Get<GetRequestType, DsspResponsePort<VisionClientState>>
    {
    }

    /// <summary>
    /// Replace carries a whole VisionClientState. ReplaceHandler reuses the same message as the
    /// notification body.
    /// </summary>
    [Description("Sets the current state of the service.\nThis is raised as an event whenever the state changes.")]
    public class Replace : Replace<VisionClientState, DsspResponsePort<DefaultReplaceResponseType>>
    {
    }

    public class Subscribe : Subscribe<SubscribeRequestType, DsspResponsePort<SubscribeResponseType>>
    {
    }

    /// <summary>
    /// A Submit operation that the exclusive getBlobsHandler handles and answers with a
    /// getBlobsResponse.
    /// </summary>
    [Description("Returns a List of Blobs from the Vision Server")]
    public class getBlobs : Submit<getBlobsRequest, DsspResponsePort<getBlobsResponse>>
    {
    }

    /// <summary>
    /// The Contract attribute on VisionClientService uses this identifier.
    /// </summary>
    internal static class Contract
    {
        /// <summary>
        /// Service Contract
        /// </summary>
        public const String Identifier = "http://schemas.tempuri.org/2007/10/vision/visionclient.html";
    }
    
    #endregion contract
}
