/*
 * Bundles the data for one delivery of a message to a subscription: the subscription, the SOAP
 * message and a property dictionary, all fixed at construction. It also carries IsFirstFire and
 * MessageId, which stay settable afterwards.
 */
namespace MinoTia.WSEventing
{
    using System.Collections.Specialized;
    using System.ServiceModel.Channels;
    using MinoTia.WSEventing.Common;

    public class FireState
    {
        HybridDictionary _properties;

        Message _message;

        public HybridDictionary Properties
        {
            get { return this._properties; }
        }

        public Message Message
        {
            get { return this._message; }
        }

        Subscription _subscription;
        bool _isFirstFire;
        int _messageId;

        public bool IsFirstFire
        {
            get { return _isFirstFire; }
            set { _isFirstFire = value; }
        }

        public int MessageId
        {
            get { return _messageId; }
            set { _messageId = value; }
        }
        public Subscription Subscription
        {
            get { return this._subscription; }
        }
        /// <summary>
        /// References are stored as passed with no checks; IsFirstFire starts false and MessageId
        /// zero until a caller sets them.
        /// </summary>
        public FireState(Subscription subscription, Message message, HybridDictionary properties)
        {
            _properties = properties;
            _subscription = subscription;
            _message = message;
        }
    }
}
