/*
 * Defines the WCF message contracts for the WS-Eventing Subscribe exchange. The request adds a
 * SubscriptionTopic SOAP header, in its own namespace, to the standard Subscribe body. Both
 * classes present themselves as their own body, and setting Body copies the given values in.
 */
using System.Xml.Schema;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing
{
    [MessageContract]
    public class SubscribeRequest : Common.Subscribe
    {
        private string _subscriptionTopic;
        /// <summary>
        /// Subscribe copies this header onto both the resource descriptor and the stored
        /// subscription.
        /// </summary>
        [MessageHeader(Name = "SubscriptionTopic", Namespace = "http://www.MinoTia.net/schemas/sb/2004/08/servicebus")]
        public string SubscriptionTopic
        {
            get { return _subscriptionTopic; }
            set { _subscriptionTopic = value; }
        }

        [MessageBodyMember(Name="Subscribe", Namespace="http://schemas.xmlsoap.org/ws/2004/08/eventing", Order=0)]
        public Common.Subscribe Body
        {
            get { return this; }
            set { this.Copy(value); }
        }

        public SubscribeRequest()
        {
        }

        public SubscribeRequest(Common.Subscribe subscribe)
        {
            // Values are copied, not referenced, and SubscriptionTopic stays null until it is set
            // separately.
            this.Body = subscribe;
        }
    }

    [MessageContract]
    public class SubscribeResponse : Common.SubscribeResult
    {
        [MessageBodyMember(Name = "SubscribeResponse", Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing", Order = 0)]
        public Common.SubscribeResult Body
        {
            get { return this; }
            set { this.Copy(value); }
        }

        public SubscribeResponse()
        {
        }

        public SubscribeResponse(SubscribeResult result)
        {
            Body = result;
        }
    }
}
