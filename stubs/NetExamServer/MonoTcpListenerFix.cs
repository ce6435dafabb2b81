// Part of the stand-in exam server (it stands in for the real exam server, which cannot be had here):
// work-arounds for two races in Mono's net.tcp listener that leave a client hanging in Open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace NetExamServer
{
    /// <summary>
    /// Mono's TcpChannelListener (Mono 6.8) loses connections in two ways; the client then waits
    /// for the server's preamble reply until some other client connects or the lost socket is
    /// garbage-collected (a "connection reset"):
    /// 1. After taking a connection off its queue it compares it with every channel in
    ///    accepted_channels, reading each one's RemoteEndPoint. When the previous session's channel
    ///    is being closed at that moment, that read throws and the new connection is dropped. This
    ///    happens every few hundred calls. The comparison only guards a case that cannot arise
    ///    (a new connection always has a new remote end point), so accepted_channels is replaced
    ///    by a collection that keeps nothing.
    /// 2. It checks its queue (accepted_clients) and registers its wait handle (accept_handles)
    ///    without a lock, so a connection queued in between wakes nobody. Every 100 ms a timer wakes
    ///    the waiting acceptor when a connection is queued.
    /// Outside Mono, or if those private fields are not there, this does nothing.
    /// </summary>
    internal sealed class MonoTcpListenerFix : IDisposable
    {
        private const BindingFlags Field = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly List<object> _listeners;
        private readonly Timer _timer;

        public MonoTcpListenerFix(ServiceHostBase host)
        {
            _listeners = Type.GetType("Mono.Runtime") == null
                ? new List<object>()
                : host.ChannelDispatchers.OfType<ChannelDispatcher>().Select(d => TcpListenerOf(d.Listener)).Where(l => l != null).ToList();
            foreach (var listener in _listeners)
            {
                var channels = listener.GetType().GetField("accepted_channels", Field);
                if (channels != null && channels.FieldType.IsGenericType)
                {
                    var keepNothing = typeof(KeepNothing<>).MakeGenericType(channels.FieldType.GetGenericArguments());
                    if (channels.FieldType.IsAssignableFrom(keepNothing))
                        channels.SetValue(listener, Activator.CreateInstance(keepNothing));
                }
            }
            if (_listeners.Count > 0)
                _timer = new Timer(_ => WakeAcceptor(), null, 100, 100);
        }

        /// <summary>The transport listener, found through the wrappers' inner_listener fields.</summary>
        private static object TcpListenerOf(object listener)
        {
            while (listener != null)
            {
                var type = listener.GetType();
                if (type.GetField("accepted_clients", Field) != null && type.GetField("accept_handles", Field) != null)
                    return listener;
                listener = type.GetField("inner_listener", Field)?.GetValue(listener);
            }
            return null;
        }

        private void WakeAcceptor()
        {
            foreach (var listener in _listeners)
            {
                var type = listener.GetType();
                var queued = (ICollection)type.GetField("accepted_clients", Field).GetValue(listener);
                var handles = (IList)type.GetField("accept_handles", Field).GetValue(listener);
                if (queued == null || handles == null || queued.Count == 0)
                    continue;
                try
                {
                    // A spurious wake is harmless: the acceptor checks its queue again.
                    if (handles.Count > 0)
                        ((EventWaitHandle)handles[0]).Set();
                }
                catch (ArgumentOutOfRangeException)
                {
                    // The acceptor removed its handle meanwhile.
                }
            }
        }

        public void Dispose() => _timer?.Dispose();

        private sealed class KeepNothing<T> : SynchronizedCollection<T>
        {
            protected override void InsertItem(int index, T item) { }
        }
    }
}
