// Stand-in for Revit's API (host not available here): an event a modeless window raises so that its handler runs in the host's API context; raising queues the handler until the stand-in runs the queue.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public class ExternalEvent : System.IDisposable
    {
        private static readonly List<ExternalEvent> _pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler");
            return new ExternalEvent(handler);
        }

        public bool IsPending { get { lock (_pending) return _pending.Contains(this); } }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (_pending)
            {
                if (_pending.Contains(this)) return ExternalEventRequest.Pending;
                _pending.Add(this);
            }
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_pending) _pending.Remove(this);
        }

        /// <summary>Stand-in only: runs every raised handler once against <paramref name="app"/>, oldest first (what the host does when it is idle). Returns how many ran.</summary>
        public static int ExecutePending(UIApplication app)
        {
            List<ExternalEvent> batch;
            lock (_pending) { batch = new List<ExternalEvent>(_pending); _pending.Clear(); }
            foreach (var e in batch) e._handler.Execute(app);
            return batch.Count;
        }
    }
}
