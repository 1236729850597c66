/*
 * Reads and writes the WS-Eventing Delivery element. The XmlReader constructor takes the Mode
 * attribute and then, in any order, a NotifyTo endpoint reference and a DeliveryTo string,
 * skipping any other child. WriteXml emits only the parts that are not null, so a Delivery built
 * by one round-trips through the other. Both sides use WS-Addressing 1.0 for NotifyTo.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// The Delivery element of a subscription: the Mode attribute, the NotifyTo endpoint
    /// reference for push delivery and the DeliveryTo name that pull clients ask for.
    /// </summary>
    public class Delivery
    {
        private string _deliveryMode;
        private EndpointAddress _notifyTo;
        private string _deliveryTo;

        public string DeliveryMode
        {
            get { return _deliveryMode; }
            set { _deliveryMode = value; }
        }

        public EndpointAddress NotifyTo
        {
            get { return _notifyTo; }
            set { _notifyTo = value; }
        }

        public string DeliveryTo
        {
            get { return _deliveryTo; }
            set { _deliveryTo = value; }
        }

        public Delivery()
        {
        }

        /// <summary>
        /// Leaves DeliveryTo null, so WriteXml writes no DeliveryTo child for an instance built
        /// this way.
        /// </summary>
        public Delivery(string mode, EndpointAddress notifyTo)
        {
            DeliveryMode = mode;
            NotifyTo = notifyTo;
        }

        /// <summary>
        /// Reads a Delivery element; its children may come in any order.
        /// </summary>
        public Delivery(XmlReader reader)
        {
            // The reader must already sit on the Delivery start element; a missing Mode attribute
            // gives null.
            DeliveryMode = reader.GetAttribute("Mode");
            // An empty <Delivery/> has no end tag, so ReadStartElement would leave the reader on
            // the next sibling and the loop below would eat siblings; instead Read steps past it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // Throws XmlException if the current element is not Delivery in the eventing
            // namespace.
            reader.ReadStartElement(WSEventing.WSEvents.Delivery.Element.Name, WSEventing.WSEvents.Delivery.Element.NamespaceURI);
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.IsStartElement("NotifyTo", WSEventing.WSEvents.Delivery.Element.NamespaceURI))
                {
                    // ReadFrom consumes the whole NotifyTo element; a second NotifyTo or
                    // DeliveryTo overwrites the first.
                    NotifyTo = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
                }
                else if (reader.IsStartElement("DeliveryTo", WSEventing.WSEvents.Delivery.Element.NamespaceURI))
                {
                    DeliveryTo = reader.ReadElementContentAsString();
                }
                else
                {
                    // Unknown children, with all their content, are skipped rather than rejected.
                    reader.Skip();
                }
                // Skips whitespace and comments so the loop test sees the closing tag instead of a
                // text node.
                reader.MoveToContent();
            }
            // Leaves the reader just after </Delivery>, ready for the caller's next sibling.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(WSEventing.XML_PREFIX, WSEventing.WSEvents.Delivery.Element.Name, WSEventing.WSEvents.Delivery.Element.NamespaceURI);
            if (DeliveryMode != null)
            {
                writer.WriteAttributeString("Mode", DeliveryMode);
            }
            if (NotifyTo != null)
            {
                NotifyTo.WriteTo(AddressingVersion.WSAddressing10, writer, "NotifyTo", WSEventing.WSEvents.Delivery.Element.NamespaceURI);
            }
            if (DeliveryTo != null)
            {
                writer.WriteElementString(WSEventing.XML_PREFIX, "DeliveryTo", WSEventing.WSEvents.Delivery.Element.NamespaceURI, DeliveryTo);
            }
            writer.WriteEndElement();
        }
    }
}
