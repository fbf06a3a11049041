// Stand-in for the runtime's service base and subscription manager, not the runtime itself: it
// attaches a service's handlers to its main port and keeps its subscribers, all on the posting thread.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.Services.SubscriptionManager;
using W3C.Soap;

namespace Microsoft.Dss.Services.SubscriptionManager
{
    public static class Contract
    {
        public const string Identifier = "urn:stand-in:subscriptionmanager";
    }

    /// <summary>
    /// Keeps the addresses of a service's subscribers.
    /// </summary>
    public class SubscriptionManagerPort
    {
        /// <summary>
        /// The runtime's SubscriptionManagerPort is a port set for a separate subscription manager
        /// service; this stub keeps subscriber addresses in a plain list inside the object.
        /// </summary>
        private readonly List<string> _subscribers = new List<string>();

        internal List<string> Subscribers
        {
            get { return _subscribers; }
        }
    }
}

namespace Microsoft.Dss.ServiceModel.DsspServiceBase
{
    /// <summary>
    /// Addresses of the services and subscribers the host knows, in this process.
    /// </summary>
    internal static class ServiceDirectory
    {
        private static readonly Dictionary<string, IPort> _entries = new Dictionary<string, IPort>();

        internal static string Add(string kind, IPort port)
        {
            string address = "dssp://localhost/" + kind + "/" + (_entries.Count + 1);
            _entries.Add(address, port);
            return address;
        }

        internal static IPort Find(string address)
        {
            IPort port;
            _entries.TryGetValue(address ?? String.Empty, out port);
            return port;
        }
    }

    public class ServiceEnvironment
    {
        private readonly DispatcherQueue _taskQueue = new DispatcherQueue();

        public DispatcherQueue TaskQueue
        {
            get { return _taskQueue; }
        }
    }

    public class DsspServiceBase
    {
        private readonly ServiceEnvironment _environment = new ServiceEnvironment();
        private PortSet _mainPort;
        private readonly ReaderWriterLockSlim _interleave = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public DsspServiceBase(DsspServiceCreationPort creationPort)
        {
        }

        protected ServiceEnvironment Environment
        {
            get { return _environment; }
        }

        internal PortSet MainPort
        {
            get { return _mainPort; }
        }

        internal void StartFromHost()
        {
            Start();
        }

        /// <summary>
        /// Attaches each [ServiceHandler] method to the port of its message type in the [ServicePort]
        /// field, then answers the default Lookup and Drop.
        /// </summary>
        protected virtual void Start()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsDefined(typeof(ServicePortAttribute), false))
                {
                    _mainPort = (PortSet)field.GetValue(this);
                }
            }
            foreach (MethodInfo method in GetType().GetMethods())
            {
                ServiceHandlerAttribute attribute = method.GetCustomAttribute<ServiceHandlerAttribute>(true);
                if (attribute != null)
                {
                    MethodInfo handler = method;
                    AttachHandler(method.GetParameters()[0].ParameterType, attribute.Behavior == ServiceHandlerBehavior.Exclusive,
                        operation => (IEnumerator<ITask>)handler.Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object[] { operation }, null));
                }
            }
            AttachHandler(typeof(DsspDefaultLookup), false, operation =>
            {
                ((DsspDefaultLookup)operation).ResponsePort.Post(new LookupResponse());
                return null;
            });
            AttachHandler(typeof(DsspDefaultDrop), true, operation =>
            {
                ((DsspDefaultDrop)operation).ResponsePort.Post(new DefaultDropResponseType());
                _mainPort.DetachAll();
                return null;
            });
        }

        private void AttachHandler(Type messageType, bool exclusive, Func<DsspOperation, IEnumerator<ITask>> run)
        {
            Attachment.Attach(new IPort[] { _mainPort[messageType] }, item => Handle((DsspOperation)item, exclusive, run), true, null);
        }

        /// <summary>
        /// Runs a handler for the operation, holding the service alone while an exclusive one runs on
        /// this thread; what it throws is answered as a Fault with its message.
        /// </summary>
        private void Handle(DsspOperation operation, bool exclusive, Func<DsspOperation, IEnumerator<ITask>> run)
        {
            if (exclusive)
            {
                _interleave.EnterWriteLock();
            }
            else
            {
                _interleave.EnterReadLock();
            }
            try
            {
                Run(operation, run);
            }
            finally
            {
                if (exclusive)
                {
                    _interleave.ExitWriteLock();
                }
                else
                {
                    _interleave.ExitReadLock();
                }
            }
        }

        private static void Run(DsspOperation operation, Func<DsspOperation, IEnumerator<ITask>> run)
        {
            ISubscribe subscribe = operation as ISubscribe;
            if (subscribe != null && subscribe.NotificationPort != null)
            {
                ((SubscribeRequestType)operation.BodyObject).Subscriber = ServiceDirectory.Add("subscriber", subscribe.NotificationPort);
            }
            Arbiter.Run(() => run(operation), e => operation.Responses.PostUnknownType(new Fault { Reason = e.Message }));
        }

        /// <summary>
        /// Posts a new T with the body (given an operation, its body) to every subscriber.
        /// </summary>
        protected void SendNotification<T>(SubscriptionManagerPort subMgr, object notification)
            where T : DsspOperation, new()
        {
            foreach (string subscriber in subMgr.Subscribers.ToArray())
            {
                SendNotification<T>(subMgr, subscriber, notification);
            }
        }

        protected void SendNotification<T>(SubscriptionManagerPort subMgr, string subscriber, object notification)
            where T : DsspOperation, new()
        {
            DsspOperation operation = notification as DsspOperation;
            T message = new T();
            message.BodyObject = operation == null ? notification : operation.BodyObject;
            ServiceDirectory.Find(subscriber).PostUnknownType(message);
        }

        /// <summary>
        /// Adds the request's subscriber, answers the caller, and reports the outcome on the port set
        /// it returns.
        /// </summary>
        protected PortSet<SuccessResult, Exception> SubscribeHelper(SubscriptionManagerPort subMgr, SubscribeRequestType request, DsspResponsePort<SubscribeResponseType> responsePort)
        {
            PortSet<SuccessResult, Exception> result = new PortSet<SuccessResult, Exception>();
            if (ServiceDirectory.Find(request.Subscriber) == null)
            {
                Exception error = new ArgumentException("No notification port has the address " + request.Subscriber + ".");
                responsePort.Post(new Fault { Reason = error.Message });
                result.Post(error);
            }
            else
            {
                subMgr.Subscribers.Add(request.Subscriber);
                responsePort.Post(new SubscribeResponseType());
                result.Post(new SuccessResult());
            }
            return result;
        }

        /// <summary>
        /// This stub ignores category and only writes the message and the fault's reason to
        /// standard error, while the runtime's LogError sends the entry to its logging service.
        /// </summary>
        protected void LogError(string category, string message, Fault fault)
        {
            Console.Error.WriteLine(message + (fault == null ? String.Empty : ": " + fault.Reason));
        }
    }
}
