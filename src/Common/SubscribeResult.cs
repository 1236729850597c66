/*
 * Holds the reply to a subscribe request, a subscription manager and an expiry, and converts it to
 * and from the SubscribeResponse element for use as a WCF message body. ReadXml requires both
 * children in a fixed order, while WriteXml omits any that are null.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing.Common
{
    [MessageContract]
    [XmlSchemaProvider(null, IsAny = true)]
    public class SubscribeResult : IXmlSerializable
    {
        SubscriptionManager _manager = null;
        Expires _expires = null;

        public SubscriptionManager SubscriptionManager
        {
            get { return _manager; }
            set { _manager = value; }
        }
        
        public Expires Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }

        public SubscribeResult()
        {
        }

        public SubscribeResult(SubscribeResult result)
        {
            Copy(result);
        }

        public SubscribeResult(SubscriptionManager manager, Expires expires)
        {
            SubscriptionManager = manager;
            Expires = expires;
        }

        public SubscribeResult(XmlReader reader)
        {
            ReadXml(reader);
        }

        /// <summary>
        /// Shares the source's references instead of cloning them; a null source changes nothing.
        /// </summary>
        public void Copy(SubscribeResult result)
        {
            if (result != null)
            {
                SubscriptionManager = result.SubscriptionManager;
                Expires = result.Expires;
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The children are read in a fixed order with no check for which element comes next, so
        /// SubscriptionManager must come right after the start tag and Expires right after it.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement(WSEventing.WSEvents.SubscribeResponse.Element.Name, WSEventing.WSEvents.SubscribeResponse.Element.NamespaceURI);
            SubscriptionManager = new SubscriptionManager(reader);
            Expires = new Expires(reader);
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(WSEventing.XML_PREFIX, WSEventing.WSEvents.SubscribeResponse.Element.Name, WSEventing.WSEvents.SubscribeResponse.Element.NamespaceURI);
            // A null part is left out, so a result built with the default constructor writes an
            // empty SubscribeResponse element.
            if (SubscriptionManager != null)
            {
                SubscriptionManager.WriteXml(writer);
            }
            if (Expires != null)
            {
                Expires.WriteXml(writer);
            }
            writer.WriteEndElement();
        }
    }
}
