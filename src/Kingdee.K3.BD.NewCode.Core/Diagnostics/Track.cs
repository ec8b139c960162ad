/*
 * Typed publish/subscribe: each closed Track<T> has its own listener list. Transmit copies that
 * list under a lock and calls each listener in subscription order on the calling thread. Subscribe
 * returns a handle whose Dispose removes that listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.NewCode.Core.Diagnostics
{
    /// <summary>
    /// 跟踪消息的发布：监听者订阅后收到 Transmit 的每一条消息。
    /// </summary>
    public static class Track<T>
    {
        public static TrackListeners<T> Listeners { get; } = new TrackListeners<T>();

        public static void Transmit(T item)
        {
            // Iterating a snapshot lets listeners subscribe or unsubscribe during Transmit; an
            // exception from one listener stops the ones after it.
            foreach (var listener in Listeners.ToArray())
            {
                listener(item);
            }
        }
    }

    public class TrackListeners<T>
    {
        private readonly List<Action<T>> _items = new List<Action<T>>();

        /// <summary>
        /// 是否有监听者
        /// </summary>
        public bool Any
        {
            get { lock (_items) return _items.Count > 0; }
        }

        /// <summary>
        /// 订阅，释放返回值即退订。
        /// </summary>
        public IDisposable Subscribe(Action<T> listener)
        {
            lock (_items) _items.Add(listener);
            // List.Remove removes one matching delegate, so a delegate subscribed twice needs both
            // handles disposed.
            return new Subscription(() => { lock (_items) _items.Remove(listener); });
        }

        internal Action<T>[] ToArray()
        {
            lock (_items) return _items.ToArray();
        }

        private class Subscription : IDisposable
        {
            private Action _dispose;

            public Subscription(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                _dispose?.Invoke();
                // Clearing the action makes a second Dispose do nothing.
                _dispose = null;
            }
        }
    }
}
