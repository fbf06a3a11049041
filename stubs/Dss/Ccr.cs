// Stand-in for the runtime's ports and arbiters (Microsoft.Ccr.Core), not the runtime itself.
// It starts no threads: a post runs the waiting receiver at once, on the posting thread.
using System;
using System.Collections.Generic;

namespace Microsoft.Ccr.Core
{
    /// <summary>
    /// A port that takes an item of any type it carries.
    /// </summary>
    public interface IPort
    {
        void PostUnknownType(object item);
    }

    /// <summary>
    /// What a handler yields: the host arms it, and it calls fired once it has run.
    /// </summary>
    public interface ITask
    {
        void Arm(Action fired);
    }

    public delegate void Handler<T>(T item);

    public sealed class EmptyValue
    {
        public static readonly EmptyValue SharedInstance = new EmptyValue();
    }

    /// <summary>
    /// Carried only; the stand-in runs every task on the posting thread.
    /// </summary>
    public class DispatcherQueue
    {
    }

    public class CcrServiceBase
    {
        private readonly DispatcherQueue _taskQueue;

        public CcrServiceBase(DispatcherQueue queue)
        {
            _taskQueue = queue;
        }
    }

    /// <summary>
    /// A handler attached to a port. A one-shot attachment stops after its first item, and so do the
    /// others of its group (the branches of one choice).
    /// </summary>
    internal sealed class Attachment
    {
        private bool _persist;
        private Action<object> _run;
        private Action _fired;
        private Attachment[] _group;
        private bool _active = true;

        internal bool Active
        {
            get { return _active; }
        }

        /// <summary>
        /// Attaches runs[i] to ports[i] as one group; an item already waiting is taken at once.
        /// </summary>
        internal static Attachment[] Attach(IPort[] ports, Action<object>[] runs, bool persist, Action fired)
        {
            Attachment[] group = new Attachment[ports.Length];
            for (int i = 0; i < ports.Length; i++)
            {
                group[i] = new Attachment { _persist = persist, _run = runs[i], _fired = fired, _group = group };
            }
            for (int i = 0; i < ports.Length && group[i]._active; i++)
            {
                ((IReceivable)ports[i]).Attach(group[i]);
            }
            return group;
        }

        /// <summary>
        /// Attaches the same run to each of the ports, as one group.
        /// </summary>
        internal static Attachment[] Attach(IPort[] ports, Action<object> run, bool persist, Action fired)
        {
            return Attach(ports, Array.ConvertAll(ports, port => run), persist, fired);
        }

        internal void Take(object item)
        {
            if (!_persist)
            {
                Stop();
            }
            _run(item);
            if (_fired != null)
            {
                _fired();
            }
        }

        internal void Stop()
        {
            foreach (Attachment attachment in _group)
            {
                attachment._active = false;
            }
        }
    }

    internal interface IReceivable
    {
        void Attach(Attachment attachment);

        void DetachAll();
    }

    public class Port<T> : IPort, IReceivable
    {
        private readonly Queue<T> _items = new Queue<T>();
        private readonly List<Attachment> _receivers = new List<Attachment>();

        public int ItemCount
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Hands the item to the first receiver waiting on this port, else keeps it.
        /// </summary>
        public void Post(T item)
        {
            _receivers.RemoveAll(receiver => !receiver.Active);
            if (_receivers.Count == 0)
            {
                _items.Enqueue(item);
            }
            else
            {
                _receivers[0].Take(item);
            }
        }

        public void PostUnknownType(object item)
        {
            Post((T)item);
        }

        void IReceivable.Attach(Attachment attachment)
        {
            _receivers.Add(attachment);
            while (attachment.Active && _items.Count > 0)
            {
                attachment.Take(_items.Dequeue());
            }
        }

        void IReceivable.DetachAll()
        {
            _receivers.Clear();
        }
    }

    /// <summary>
    /// One port for each type it is built from; an item goes to the first port whose type it is.
    /// </summary>
    public class PortSet : IPort
    {
        private readonly List<Type> _types = new List<Type>();
        private readonly List<IPort> _ports = new List<IPort>();

        public PortSet(params Type[] types)
        {
            foreach (Type type in types)
            {
                _types.Add(type);
                _ports.Add((IPort)Activator.CreateInstance(typeof(Port<>).MakeGenericType(type)));
            }
        }

        public IPort this[Type type]
        {
            get { return _ports[_types.IndexOf(type)]; }
        }

        internal List<Type> Types
        {
            get { return _types; }
        }

        internal IPort[] Ports
        {
            get { return _ports.ToArray(); }
        }

        public void PostUnknownType(object item)
        {
            int index = _types.FindIndex(type => type.IsInstanceOfType(item));
            if (index < 0)
            {
                throw new ArgumentException("The port set carries no " + item.GetType().FullName + ".");
            }
            _ports[index].PostUnknownType(item);
        }

        /// <summary>
        /// For code outside a service: takes the reply posted to this port set. Every handler runs on
        /// the posting thread, so a reply that is not here yet is never coming.
        /// </summary>
        public object Receive()
        {
            object reply = null;
            IPort[] ports = Ports;
            Attachment[] group = Attachment.Attach(ports, item => reply = item, false, null);
            if (group[0].Active)
            {
                group[0].Stop();
                throw new InvalidOperationException("No reply was posted.");
            }
            return reply;
        }

        internal void DetachAll()
        {
            foreach (IPort port in _ports)
            {
                ((IReceivable)port).DetachAll();
            }
        }
    }

    public class PortSet<T0, T1> : PortSet
    {
        public PortSet() : base(typeof(T0), typeof(T1))
        {
        }

        public void Post(T0 item)
        {
            ((Port<T0>)this[typeof(T0)]).Post(item);
        }

        public void Post(T1 item)
        {
            ((Port<T1>)this[typeof(T1)]).Post(item);
        }
    }

    public class PortSet<T0, T1, T2, T3, T4, T5, T6> : PortSet
    {
        public PortSet() : base(typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6))
        {
        }

        public void Post(T0 item)
        {
            PostUnknownType(item);
        }

        public void Post(T1 item)
        {
            PostUnknownType(item);
        }

        public void Post(T2 item)
        {
            PostUnknownType(item);
        }

        public void Post(T3 item)
        {
            PostUnknownType(item);
        }

        public void Post(T4 item)
        {
            PostUnknownType(item);
        }

        public void Post(T5 item)
        {
            PostUnknownType(item);
        }

        public void Post(T6 item)
        {
            PostUnknownType(item);
        }
    }

    public static class Arbiter
    {
        public static ITask Receive<T>(bool persist, Port<T> port, Handler<T> handler)
        {
            return new ReceiverTask(new IPort[] { port }, new Action<object>[] { item => handler((T)item) }, persist);
        }

        /// <summary>
        /// Runs the handler of whichever port of the pair gets an item first, and only that one.
        /// </summary>
        public static ITask Choice<T0, T1>(PortSet<T0, T1> portSet, Handler<T0> handler0, Handler<T1> handler1)
        {
            return new ReceiverTask(portSet.Ports, new Action<object>[] { item => handler0((T0)item), item => handler1((T1)item) }, false);
        }

        /// <summary>
        /// Steps a handler's iterator: each yielded task is armed, and the iterator resumes once it
        /// has fired. An exception thrown on the way goes to fault.
        /// </summary>
        internal static void Run(Func<IEnumerator<ITask>> start, Action<Exception> fault)
        {
            try
            {
                IEnumerator<ITask> steps = start();
                if (steps != null && steps.MoveNext())
                {
                    steps.Current.Arm(() => Run(() => steps, fault));
                }
            }
            catch (Exception e)
            {
                fault(e);
            }
        }

        private sealed class ReceiverTask : ITask
        {
            private readonly IPort[] _ports;
            private readonly Action<object>[] _runs;
            private readonly bool _persist;

            public ReceiverTask(IPort[] ports, Action<object>[] runs, bool persist)
            {
                _ports = ports;
                _runs = runs;
                _persist = persist;
            }

            public void Arm(Action fired)
            {
                Attachment.Attach(_ports, _runs, _persist, fired);
            }
        }
    }
}
