using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;

namespace MinoTia.WSEventing.Adapters
{
    /// <summary>
    /// In-memory IStorageAdapter. Adapters built with the same "name" share one store; each
    /// resource is kept with its descriptor under the adapter's "topic", and "maxsubscriptions"
    /// bounds how many resources the store holds.
    /// </summary>
    public class MemoryStorageAdapter : IStorageAdapter
    {
        private static Dictionary<string, Dictionary<UniqueId, Entry>> _stores = new Dictionary<string, Dictionary<UniqueId, Entry>>();

        private Dictionary<UniqueId, Entry> _store;
        private string _topic;
        private int _maxCount;

        private class Entry
        {
            public ResourceDescriptor Descriptor;
            public object Resource;
        }

        /// <summary>
        /// The adapter that the service adapter behaviour builds from its parameters.
        /// </summary>
        public MemoryStorageAdapter(HybridDictionary properties)
            : this(properties, null)
        {
        }

        /// <summary>
        /// The properties give "name", "topic" and "maxsubscriptions"; the configuration path is
        /// that of the service the store belongs to.
        /// </summary>
        public MemoryStorageAdapter(HybridDictionary properties, string configurationPath)
        {
            string name = properties["name"] as string ?? configurationPath ?? "";
            _topic = properties["topic"] as string;
            _maxCount = int.Parse(properties["maxsubscriptions"] as string ?? int.MaxValue.ToString());
            lock (_stores)
            {
                if (!_stores.TryGetValue(name, out _store))
                {
                    _store = new Dictionary<UniqueId, Entry>();
                    _stores.Add(name, _store);
                }
            }
        }

        public ResourceDescriptor Create<T>(ResourceDescriptor rd, T resource) where T : class
        {
            lock (_store)
            {
                if (!_store.ContainsKey(rd.Id) && _store.Count >= _maxCount)
                    throw new InvalidOperationException("The store holds the most resources allowed: " + _maxCount);
                Put(rd, resource);
                return _store[rd.Id].Descriptor;
            }
        }

        public T Get<T>(ResourceDescriptor rd) where T : class
        {
            lock (_store)
            {
                Entry entry;
                return _store.TryGetValue(rd.Id, out entry) ? entry.Resource as T : null;
            }
        }

        /// <summary>
        /// Stores the resource, replacing any with the same id; the descriptor gets this adapter's topic.
        /// </summary>
        public void Put<T>(ResourceDescriptor rd, T resource) where T : class
        {
            ResourceDescriptor descriptor = new ResourceDescriptor(rd);
            descriptor.Topic = _topic;
            descriptor.Updated = DateTime.Now;
            lock (_store)
            {
                Entry old;
                descriptor.Created = _store.TryGetValue(rd.Id, out old) ? old.Descriptor.Created : descriptor.Updated;
                _store[rd.Id] = new Entry { Descriptor = descriptor, Resource = resource };
            }
        }

        public T Delete<T>(ResourceDescriptor rd) where T : class
        {
            return Delete<T>(rd.Id);
        }

        public IList<T> Get<T>(string topic) where T : class
        {
            lock (_store)
            {
                return _store.Values.Where(e => e.Descriptor.Topic == topic).Select(e => e.Resource).OfType<T>().ToList();
            }
        }

        public IList<T> Delete<T>(string topic) where T : class
        {
            lock (_store)
            {
                List<UniqueId> ids = _store.Where(e => e.Value.Descriptor.Topic == topic && e.Value.Resource is T).Select(e => e.Key).ToList();
                return ids.Select(id => Delete<T>(id)).ToList();
            }
        }

        public T Delete<T>(UniqueId id)
        {
            lock (_store)
            {
                Entry entry;
                if (!_store.TryGetValue(id, out entry))
                    return default(T);
                _store.Remove(id);
                return (T)entry.Resource;
            }
        }

        public ResourceDescriptor GetResourceDescriptor(ResourceDescriptor rd)
        {
            lock (_store)
            {
                Entry entry;
                return _store.TryGetValue(rd.Id, out entry) ? entry.Descriptor : null;
            }
        }

        /// <summary>
        /// The descriptors of every resource under the topic of the given descriptor.
        /// </summary>
        public ResourceDescriptor[] GetResourceDescriptors(ResourceDescriptor rd)
        {
            lock (_store)
            {
                return _store.Values.Where(e => e.Descriptor.Topic == rd.Topic).Select(e => e.Descriptor).ToArray();
            }
        }

        public void Update<T>(ResourceDescriptor rd, T resource) where T : class
        {
            Put(rd, resource);
        }

        public void CreateOrUpdate<T>(ResourceDescriptor rd, T resource) where T : class
        {
            Put(rd, resource);
        }

        /// <summary>
        /// Removes the resource once its time is over.
        /// </summary>
        public void Expires(ResourceDescriptor rd)
        {
            Delete<object>(rd.Id);
        }
    }
}
