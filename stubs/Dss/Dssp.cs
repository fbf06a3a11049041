// Stand-in for the runtime's operations, message types and attributes (Microsoft.Dss.*, W3C.Soap),
// not the runtime itself: only what the vision client calls.
using System;
using System.IO;
using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using W3C.Soap;

namespace W3C.Soap
{
    /// <summary>
    /// Answered in place of a reply; Reason carries the error's message.
    /// </summary>
    public class Fault
    {
        public string Reason { get; set; }
    }
}

namespace Microsoft.Dss.Core
{
    public interface IDssSerializable : ICloneable
    {
        void CopyTo(IDssSerializable target);

        void Serialize(BinaryWriter writer);

        object Deserialize(BinaryReader reader);
    }
}

namespace Microsoft.Dss.Core.Attributes
{
    public class DataContractAttribute : Attribute
    {
    }

    public class DataMemberAttribute : Attribute
    {
    }

    public class ContractAttribute : Attribute
    {
        public ContractAttribute(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; private set; }
    }

    /// <summary>
    /// Marks the field that holds a service's main port; the path is not used by the stand-in.
    /// </summary>
    public class ServicePortAttribute : Attribute
    {
        public ServicePortAttribute()
        {
        }

        public ServicePortAttribute(string path)
        {
        }

        public bool AllowMultipleInstances { get; set; }
    }

    public enum PartnerCreationPolicy
    {
        CreateAlways
    }

    public class PartnerAttribute : Attribute
    {
        public PartnerAttribute(string name)
        {
        }

        public string Contract { get; set; }

        public PartnerCreationPolicy CreationPolicy { get; set; }
    }

    public class InitialStatePartnerAttribute : Attribute
    {
        public bool Optional { get; set; }
    }

    public enum ServiceHandlerBehavior
    {
        Concurrent,
        Exclusive
    }

    /// <summary>
    /// Marks a handler that Start attaches to the port of its message type; the stand-in runs every
    /// handler on the posting thread, an exclusive one alone, concurrent ones side by side.
    /// </summary>
    public class ServiceHandlerAttribute : Attribute
    {
        private readonly ServiceHandlerBehavior _behavior;

        public ServiceHandlerAttribute(ServiceHandlerBehavior behavior)
        {
            _behavior = behavior;
        }

        internal ServiceHandlerBehavior Behavior
        {
            get { return _behavior; }
        }
    }
}

namespace Microsoft.Dss.ServiceModel.Dssp
{
    public class DsspResponsePort<T> : PortSet<T, Fault>
    {
    }

    /// <summary>
    /// A message with a body and a port for its reply.
    /// </summary>
    public abstract class DsspOperation
    {
        internal abstract object BodyObject { get; set; }

        internal abstract PortSet Responses { get; }
    }

    public class DsspOperation<TBody, TResponse> : DsspOperation
        where TBody : new()
        where TResponse : PortSet, new()
    {
        public DsspOperation() : this(new TBody())
        {
        }

        public DsspOperation(TBody body) : this(body, new TResponse())
        {
        }

        public DsspOperation(TBody body, TResponse responsePort)
        {
            Body = body;
            ResponsePort = responsePort;
        }

        public TBody Body { get; set; }

        public TResponse ResponsePort { get; set; }

        internal override object BodyObject
        {
            get { return Body; }
            set { Body = (TBody)value; }
        }

        internal override PortSet Responses
        {
            get { return ResponsePort; }
        }
    }

    public class Get<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TBody : new()
        where TResponse : PortSet, new()
    {
        public Get()
        {
        }

        public Get(TBody body) : base(body)
        {
        }

        public Get(TBody body, TResponse responsePort) : base(body, responsePort)
        {
        }
    }

    public class Replace<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TBody : new()
        where TResponse : PortSet, new()
    {
        public Replace()
        {
        }

        public Replace(TBody body) : base(body)
        {
        }

        public Replace(TBody body, TResponse responsePort) : base(body, responsePort)
        {
        }
    }

    public class Submit<TBody, TResponse> : DsspOperation<TBody, TResponse>
        where TBody : new()
        where TResponse : PortSet, new()
    {
        public Submit()
        {
        }

        public Submit(TBody body) : base(body)
        {
        }

        public Submit(TBody body, TResponse responsePort) : base(body, responsePort)
        {
        }
    }

    internal interface ISubscribe
    {
        IPort NotificationPort { get; set; }
    }

    public class Subscribe<TBody, TResponse> : DsspOperation<TBody, TResponse>, ISubscribe
        where TBody : new()
        where TResponse : PortSet, new()
    {
        public Subscribe()
        {
        }

        public Subscribe(TBody body) : base(body)
        {
        }

        public Subscribe(TBody body, TResponse responsePort) : base(body, responsePort)
        {
        }

        public IPort NotificationPort { get; set; }
    }

    public class GetRequestType
    {
    }

    public class DefaultReplaceResponseType
    {
        public static readonly DefaultReplaceResponseType Instance = new DefaultReplaceResponseType();
    }

    /// <summary>
    /// Subscriber is the address the host gives the notification port when the Subscribe reaches a
    /// service.
    /// </summary>
    public class SubscribeRequestType
    {
        public string Subscriber { get; set; }
    }

    public class SubscribeResponseType
    {
    }

    public class SuccessResult
    {
    }

    public class LookupRequestType
    {
    }

    public class LookupResponse
    {
    }

    public class DsspDefaultLookup : DsspOperation<LookupRequestType, DsspResponsePort<LookupResponse>>
    {
        public DsspDefaultLookup()
        {
        }

        public DsspDefaultLookup(LookupRequestType body) : base(body)
        {
        }
    }

    public class DropRequestType
    {
    }

    public class DefaultDropResponseType
    {
    }

    public class DsspDefaultDrop : DsspOperation<DropRequestType, DsspResponsePort<DefaultDropResponseType>>
    {
        public DsspDefaultDrop()
        {
        }

        public DsspDefaultDrop(DropRequestType body) : base(body)
        {
        }
    }

    public class PartnerType
    {
    }

    public class ServiceInfoType
    {
        public ServiceInfoType()
        {
        }

        /// <summary>
        /// The service address is not used by the stand-in: each Create makes a new service.
        /// </summary>
        public ServiceInfoType(string contract, string service)
        {
            Contract = contract;
        }

        public string Contract { get; set; }

        public System.Collections.Generic.List<PartnerType> PartnerList { get; set; }
    }

    /// <summary>
    /// Service is the address of the service that was created.
    /// </summary>
    public class CreateResponse
    {
        public string Service { get; set; }
    }

    /// <summary>
    /// Handed to a new service by the host; the stand-in carries nothing in it.
    /// </summary>
    public class DsspServiceCreationPort
    {
    }
}

namespace Microsoft.Dss.Core.DsspHttp
{
    public class HttpGetRequestType
    {
    }

    public class HttpResponseType
    {
        public HttpResponseType(object body)
        {
            Body = body;
        }

        public object Body { get; private set; }
    }

    public class HttpGet : DsspOperation<HttpGetRequestType, DsspResponsePort<HttpResponseType>>
    {
        public HttpGet()
        {
        }

        public HttpGet(HttpGetRequestType body) : base(body)
        {
        }
    }
}
