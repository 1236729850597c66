/*
 * Base for delivery adapters. It holds an optional property bag and exposes DeliveryMessage, whose
 * single object parameter matches thread-pool and timer callbacks; it unpacks a FireState into a
 * call to the overridable OnDeliveryMessage.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Collections.Specialized;

using MinoTia.WSEventing.Common;
using MinoTia.WSEventing.DAL;

namespace MinoTia.WSEventing.Adapters
{
    public abstract class PublisherBase
    {
        private HybridDictionary _properties;
        public HybridDictionary Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// With this constructor Properties is null.
        /// </summary>
        protected PublisherBase()
            : this(null)
        {
        }


        protected PublisherBase(HybridDictionary properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A state of any other type, or null, is ignored without error.
        /// </summary>
        public void DeliveryMessage(object state)
        {
            FireState fire = state as FireState;
            if (fire != null)
            {
                OnDeliveryMessage(fire.Message, fire.Subscription);
            }
            
        }

        public virtual void OnDeliveryMessage(Message message, Subscription subscription)
        {
        }
    }
}
