/*
 * Holds one stored outbound message as plain state: the WCF Message and its text, the subscription
 * topic, the delivery target, a numeric id, a priority byte, and the times it was created and last
 * sent. Every member only reads or writes its own field, so any queueing or resend rules belong to
 * the code that fills these values.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing.Adapters
{
	[Serializable]
	public class MessageStorage
	{
		private Message messageField;

		private DateTime createdTimeField;

		private DateTime lastSendTimeField;

		private string deliveryToField;

		private int messageIdField;

		private string messageTextField;

		private string subscriptionTopicField;

        private byte priority;

		public string SubscriptionTopic
		{
			get
			{
				return this.subscriptionTopicField;
			}
			set
			{
				this.subscriptionTopicField = value;
			}
		}

		public string MessageText
		{
			get
			{
				return this.messageTextField;
			}
			set
			{
				this.messageTextField = value;
			}
		}

		public Message Message
		{
			get
			{
				return this.messageField;
			}
			set
			{
				this.messageField = value;
			}
		}

		public System.DateTime CreateTime
		{
			get
			{
				return this.createdTimeField;
			}
			set
			{
				this.createdTimeField = value;
			}
		}

		public System.DateTime LastSendTime
		{
			get
			{
				return this.lastSendTimeField;
			}
			set
			{
				this.lastSendTimeField = value;
			}
		}

		public string DeliveryTo
		{
			get
			{
				return this.deliveryToField;
			}
			set
			{
				this.deliveryToField = value;
			}
		}

		public int MessageId
		{
			get
			{
				return this.messageIdField;
			}
			set
			{
				this.messageIdField = value;
			}
		}

        /// <summary>
        /// Priority is a byte, so it ranges from 0 to 255 and starts at 0.
        /// </summary>
        public byte Priority { get => priority; set => priority = value; }

    }
}
