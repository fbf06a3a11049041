// Stand-in for the runtime's host services (Microsoft.Dss.Services.*, Microsoft.Dss.Core.Transforms),
// not the runtime itself: the constructor, the forwarder that joins a proxy to a service through the
// registered transforms, the binary serializer's XML helper and the service summaries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.Transforms;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using Microsoft.Dss.Services.ContractModel;
using W3C.Soap;

namespace Microsoft.Dss.Core.Transforms
{
    public delegate object TransformMethod(object transformFrom);

    /// <summary>
    /// Keeps the registered transforms by the type that each takes.
    /// </summary>
    public class TransformBase
    {
        private static readonly Dictionary<Type, TransformMethod> _transforms = new Dictionary<Type, TransformMethod>();

        protected static void AddProxyTransform(Type proxyType, TransformMethod transform)
        {
            _transforms[proxyType] = transform;
        }

        protected static void AddSourceTransform(Type sourceType, TransformMethod transform)
        {
            _transforms[sourceType] = transform;
        }

        /// <summary>
        /// The value through the transform registered for its type; a type with none passes as it is.
        /// </summary>
        internal static object Apply(object value)
        {
            TransformMethod transform;
            return value != null && _transforms.TryGetValue(value.GetType(), out transform) ? transform(value) : value;
        }
    }
}

namespace Microsoft.Dss.Services.Serializer
{
    public static class BinarySerializationHelper
    {
        public static void SerializeAsXml(BinaryWriter writer, object value)
        {
            StringWriter xml = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(xml, value);
            writer.Write(xml.ToString());
        }

        public static object DeserializeXml(BinaryReader reader, Type type)
        {
            return new XmlSerializer(type).Deserialize(new StringReader(reader.ReadString()));
        }
    }
}

namespace Microsoft.Dss.Services.ContractModel
{
    public class ServiceSummary
    {
        public string Contract { get; set; }
    }
}

namespace Microsoft.Dss.Services.ContractManager
{
    public class ServiceSummaryLoader
    {
        /// <summary>
        /// One summary for each [Contract] on the assembly's service classes.
        /// </summary>
        public List<ServiceSummary> GetServiceSummaries(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(type => typeof(DsspServiceBase).IsAssignableFrom(type))
                .SelectMany(type => type.GetCustomAttributes<ContractAttribute>())
                .Select(contract => new ServiceSummary { Contract = contract.Identifier })
                .ToList();
        }
    }
}

namespace Microsoft.Dss.Services.Constructor
{
    public class ConstructorPort : Port<Create>
    {
    }

    public class Create : DsspOperation<ServiceInfoType, DsspResponsePort<CreateResponse>>
    {
        public Create(ServiceInfoType body, DsspResponsePort<CreateResponse> responsePort) : base(body, responsePort)
        {
        }
    }

    /// <summary>
    /// The host's part: answers each Create posted to its ConstructorPort, and joins proxy port sets
    /// to the services it made.
    /// </summary>
    public class ServiceHost
    {
        private readonly ConstructorPort _constructorPort = new ConstructorPort();

        public ServiceHost()
        {
            Attachment.Attach(new IPort[] { _constructorPort }, item => Answer((Create)item), true, null);
        }

        public ConstructorPort ConstructorPort
        {
            get { return _constructorPort; }
        }

        /// <summary>
        /// Makes and starts the service whose [Contract] is the one asked for, after the transform
        /// classes of the loaded assemblies have registered.
        /// </summary>
        private static void Answer(Create create)
        {
            try
            {
                string runtime = typeof(DsspServiceBase).Assembly.GetName().Name;
                Type serviceType = null;
                foreach (Type type in AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == runtime))
                    .SelectMany(assembly => assembly.GetTypes()))
                {
                    if (typeof(TransformBase).IsAssignableFrom(type))
                    {
                        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    }
                    ContractAttribute contract = type.GetCustomAttribute<ContractAttribute>();
                    if (contract != null && contract.Identifier == create.Body.Contract && typeof(DsspServiceBase).IsAssignableFrom(type))
                    {
                        serviceType = type;
                    }
                }
                if (serviceType == null)
                {
                    throw new ArgumentException("No service has the contract " + create.Body.Contract + ".");
                }
                DsspServiceBase service = (DsspServiceBase)Activator.CreateInstance(serviceType, new DsspServiceCreationPort());
                service.StartFromHost();
                create.ResponsePort.Post(new CreateResponse { Service = ServiceDirectory.Add("service", service.MainPort) });
            }
            catch (Exception e)
            {
                create.ResponsePort.Post(new Fault { Reason = e.Message });
            }
        }

        /// <summary>
        /// Each operation posted to the proxy port set goes to the service at the address; its reply,
        /// and each notification to a subscriber it names, comes back as the proxy's type.
        /// </summary>
        public void Join(PortSet proxy, string service)
        {
            PortSet target = (PortSet)ServiceDirectory.Find(service);
            foreach (IPort port in proxy.Ports)
            {
                Attachment.Attach(new IPort[] { port }, item => Forward((DsspOperation)item, target, proxy), true, null);
            }
        }

        private static void Forward(DsspOperation proxyOperation, PortSet service, PortSet proxy)
        {
            DsspOperation operation = Rebuild(proxyOperation, service);
            ISubscribe subscribe = proxyOperation as ISubscribe;
            if (subscribe != null)
            {
                ((ISubscribe)operation).NotificationPort = new NotificationForwarder(subscribe.NotificationPort, proxy);
            }
            IPort[] replies = operation.Responses.Ports;
            Attachment.Attach(replies, reply => proxyOperation.Responses.PostUnknownType(TransformBase.Apply(reply)), false, null);
            service.PostUnknownType(operation);
        }

        /// <summary>
        /// The operation of the same class name among the port set's types, its body transformed.
        /// </summary>
        private static DsspOperation Rebuild(DsspOperation from, PortSet into)
        {
            DsspOperation operation = (DsspOperation)Activator.CreateInstance(into.Types.First(type => type.Name == from.GetType().Name));
            operation.BodyObject = TransformBase.Apply(from.BodyObject);
            return operation;
        }

        private sealed class NotificationForwarder : IPort
        {
            private readonly IPort _target;
            private readonly PortSet _proxy;

            public NotificationForwarder(IPort target, PortSet proxy)
            {
                _target = target;
                _proxy = proxy;
            }

            public void PostUnknownType(object item)
            {
                _target.PostUnknownType(Rebuild((DsspOperation)item, _proxy));
            }
        }
    }
}
