// Stand-in for BrarozaCommon's SynQueue<T>: a queue shared between threads whose Dequeue waits for an item.
using System.Collections.Generic;
using System.Threading;

namespace BrarozaCommon
{
    public class SynQueue<T>
    {
        readonly LinkedList<T> items = new LinkedList<T>();

        /// <summary>Adds an item at the back, or at the front when urgent is true, and wakes one waiting reader.</summary>
        public void Enqueue(T item, bool urgent)
        {
            lock (items)
            {
                if (urgent)
                    items.AddFirst(item);
                else
                    items.AddLast(item);
                Monitor.Pulse(items);
            }
        }

        /// <summary>Takes the first item, waiting until there is one.</summary>
        public T Dequeue()
        {
            lock (items)
            {
                while (items.Count == 0)
                    Monitor.Wait(items);
                T item = items.First.Value;
                items.RemoveFirst();
                return item;
            }
        }
    }
}
