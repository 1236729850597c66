/*
 * Carries one stored message as a WCF data contract for the message administration service. Each
 * property is a [DataMember], so the wire names are the property names, not the underscored
 * fields, and all of them belong to the contract namespace given on the class. The class holds no
 * logic: values pass through unchanged both ways.
 */
using System;
using System.Runtime.Serialization;

namespace MinoTia.WSEventing.Adapters
{
    /// <summary>
    /// A stored message as the message administration service shows it.
    /// </summary>
    [DataContract(Namespace = "http://www.MinoTia.net/schemas/sb/2005/06/servicebus")]
    public class PersistedMessage
    {
        private int _messageId;
        private string _deliveryTo;
        private string _message;
        private DateTime _createTime;
        private DateTime _lastSendTime;

        [DataMember]
        public int MessageId
        {
            get { return _messageId; }
            set { _messageId = value; }
        }

        [DataMember]
        public string DeliveryTo
        {
            get { return _deliveryTo; }
            set { _deliveryTo = value; }
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public DateTime CreateTime
        {
            get { return _createTime; }
            set { _createTime = value; }
        }

        [DataMember]
        public DateTime LastSendTime
        {
            get { return _lastSendTime; }
            set { _lastSendTime = value; }
        }
    }
}
