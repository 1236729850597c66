/*
 * Bundles the three values of a subscription cancellation (an end-to endpoint address, a
 * SubscriptionEnd and a property dictionary), set once in the constructor and exposed through
 * read-only properties.
 */
namespace MinoTia.WSEventing
{
    using MinoTia.WSEventing.Common;
    using System.Collections.Specialized;
    using System.ServiceModel.Channels;
    using System.ServiceModel;

    public class CancelState
    {
        HybridDictionary _properties;

        SubscriptionEnd _subscriptionEnd;
        EndpointAddress _endTo;

        public HybridDictionary Properties
        {
            get { return this._properties; }
        }

        public SubscriptionEnd SubscriptionEnd
        {
            get { return _subscriptionEnd; }
        }
        public EndpointAddress EndTo
        {
            get { return _endTo; }
        }
        
        /// <summary>
        /// Stores the references exactly as given with no checks, so any of them may be null, and
        /// the dictionary is shared with the caller rather than copied.
        /// </summary>
        public CancelState(EndpointAddress endTo, SubscriptionEnd subscriptionEnd, HybridDictionary properties)
        {
            _properties = properties;
            _endTo = endTo;
            _subscriptionEnd = subscriptionEnd;
        }
    }
}
