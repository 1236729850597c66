using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// The subscription Identifier: a reference parameter of the subscription manager's address,
    /// and a message header on GetStatus, Renew and Unsubscribe.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    public class Identifier : IXmlSerializable
    {
        private const string ElementName = "Identifier";

        private UniqueId _value;

        public UniqueId Value
        {
            get { return _value; }
        }

        /// <summary>
        /// The identifier as an address header of the subscription manager.
        /// </summary>
        public AddressHeader AddressHeader
        {
            get { return new IdentifierHeader(Value.ToString()); }
        }

        /// <summary>
        /// A new unique identifier.
        /// </summary>
        public Identifier()
        {
            _value = new UniqueId();
        }

        public Identifier(string id)
        {
            _value = new UniqueId(id);
        }

        /// <summary>
        /// Reads the Identifier header of the address; throws when it has none.
        /// </summary>
        public Identifier(EndpointAddress address)
        {
            HeaderCollection headers = new HeaderCollection();
            headers.AddRange(address.Headers);
            XmlDictionaryReader reader = headers.Find(ElementName, ProtocolHelper.Namespaces.WSE.NamespaceUri, true).GetAddressHeaderReader();
            reader.MoveToContent();
            _value = new UniqueId(reader.ReadElementContentAsString());
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the Identifier element, or only its content where the serializer has read the
        /// element itself.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            _value = new UniqueId(reader.NodeType == XmlNodeType.Element ? reader.ReadElementContentAsString() : reader.ReadContentAsString());
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString(WSEventing.XML_PREFIX, ElementName, ProtocolHelper.Namespaces.WSE.NamespaceUri, Value.ToString());
        }

        /// <summary>
        /// The Identifier address header, its value as the element's text.
        /// </summary>
        private class IdentifierHeader : AddressHeader
        {
            private string _id;

            public IdentifierHeader(string id)
            {
                _id = id;
            }

            public override string Name
            {
                get { return ElementName; }
            }

            public override string Namespace
            {
                get { return ProtocolHelper.Namespaces.WSE.NamespaceUri; }
            }

            protected override void OnWriteAddressHeaderContents(XmlDictionaryWriter writer)
            {
                writer.WriteString(_id);
            }
        }
    }
}
