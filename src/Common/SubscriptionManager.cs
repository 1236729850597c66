/*
 * Wraps the WS-Addressing 1.0 endpoint reference that a subscriber uses to reach its subscription
 * manager. The reference is read and written as a SubscriptionManager element in the 2004/08
 * eventing namespace. Identifier is rebuilt from the current address on every read, so it always
 * follows whatever address is set.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using MinoTia.WSEventing.Adapters;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// With IsAny set, the serializer treats the content as any element, so WriteXml writes the
    /// SubscriptionManager element itself instead of getting a wrapper.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    public class SubscriptionManager : IXmlSerializable
    {
        private EndpointAddress _epa;
        public EndpointAddress EndpointAddress
        {
            get { return _epa; }
            set { _epa = value; }
        }

        public Identifier Identifier
        {
            get { return new Identifier(EndpointAddress); }
        }

        public SubscriptionManager()
        {
        }

        public SubscriptionManager(Uri address, Identifier id)
        {
            // The identifier travels as the only reference header of the address.
            EndpointAddress = new EndpointAddress(address, new AddressHeader[] { id.AddressHeader });
        }

        public SubscriptionManager(Uri address, AddressHeader[] headers)
        {
            EndpointAddress = new EndpointAddress(address, headers);
        }

        public SubscriptionManager(XmlReader reader)
        {
            this.ReadXml(reader);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            EndpointAddress = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader, "SubscriptionManager", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
        }

        public void WriteXml(XmlWriter writer)
        {
            // A null address writes nothing at all, so no empty element appears.
            if (EndpointAddress != null)
            {
                EndpointAddress.WriteTo(AddressingVersion.WSAddressing10, writer, "SubscriptionManager", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            }
        }
    }
}
