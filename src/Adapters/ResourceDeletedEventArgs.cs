using System;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing.Adapters
{
    /// <summary>
    /// Contains state information for the factory resource deleted event.
    /// </summary>
    [Serializable]
    public sealed class ResourceDeletedEventArgs : EventArgs
    {
        private object _resource;
        private ResourceDescriptor _rd;

        /// <summary>
        /// Deleted resource bits. Available only for in process resources.
        /// </summary>
        public object Resource
        {
            get { return _resource; }
            set { _resource = value; }
        }

        /// <summary>
        /// Resource descriptor for the deleted resource. 
        /// </summary>
        public ResourceDescriptor ResourceDescriptor
        {
            get { return _rd; }
            set { _rd = value; }
        }

        /// <summary>
        /// Both values are stored as given, without copying, and either may be null. Serialising
        /// these args also requires the resource object to be serializable.
        /// </summary>
        public ResourceDeletedEventArgs(ResourceDescriptor rd, object resource)
        {
            this.ResourceDescriptor = rd;
            this.Resource = resource;
        }
    }
}
