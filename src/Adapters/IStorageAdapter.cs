using System.Collections.Generic;
using System.Xml;

namespace MinoTia.WSEventing.Adapters
{
    /// <summary>
    /// Storage contract for resources addressed by a ResourceDescriptor, by topic or by UniqueId.
    /// The topic overloads act on every matching resource and return lists, and the Delete
    /// overloads return what they removed.
    /// </summary>
    public interface IStorageAdapter
    {
        /// <summary>
        /// Creates a new resource
        /// </summary>
        /// <param name="resource"></param>
        ResourceDescriptor Create<T>(ResourceDescriptor rd,T resource) where T:class;

        /// <summary>
        /// Gets a resource
        /// </summary>
        /// <param name="rd">The resource descriptor.</param>
        T Get<T>(ResourceDescriptor rd) where T : class;

        /// <summary>
        /// Puts (updates) an existing resource
        /// </summary>
        /// <param name="resource"></param>
        void Put<T>(ResourceDescriptor rd, T resource) where T : class;

        /// <summary>
        /// Deletes an existing resource
        /// </summary>
        /// <param name="rd">The resource descriptor.</param>
        T Delete<T>(ResourceDescriptor rd) where T : class;

        /// <summary>
        /// Gets a resource
        /// </summary>
        /// <param name="topic">The topic.</param>
        IList<T> Get<T>(string topic) where T : class;

        /// <summary>
        /// Deletes a resource
        /// </summary>
        /// <param name="topic">The topic.</param>
        IList<T> Delete<T>(string topic) where T : class;

        /// <summary>
        /// Deletes a resource
        /// </summary>
        /// <param name="id">The id.</param>
        T Delete<T>(UniqueId id);

        /// <summary>
        /// Gets a resource descriptor
        /// </summary>
        /// <param name="rd">The resource descriptor.</param>
        ResourceDescriptor GetResourceDescriptor(ResourceDescriptor rd);

        /// <summary>
        /// Gets an array of resource descriptors
        /// </summary>
        ResourceDescriptor[] GetResourceDescriptors(ResourceDescriptor rd);

        /// <summary>
        /// Update and CreateOrUpdate differ from Put only by name here; whether a missing resource
        /// is created or rejected is up to each implementation.
        /// </summary>
        void Update<T>(ResourceDescriptor rd, T resource) where T : class;

        void CreateOrUpdate<T>(ResourceDescriptor rd, T resource) where T : class;

        /// <summary>
        /// Expires a resource
        /// </summary>
        void Expires(ResourceDescriptor rd);
    }

    /// <summary>
    /// Declared order runs Low, Medium, High, so the underlying values rise with priority.
    /// </summary>
    public enum MessagePriority
    {
        /// <summary>
        /// Low priority
        /// </summary>
        Low,
        /// <summary>
        /// Medium priority
        /// </summary>
        Medium,
        /// <summary>
        /// High priority
        /// </summary>
        High
    }

    
}
