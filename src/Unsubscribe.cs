namespace MinoTia.WSEventing
{
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    using MinoTia.WSEventing.DTO;
    using MinoTia.WSEventing.Common;

    /// <summary>
    /// Unsubscribe carries no data: the message body is only an empty Unsubscribe element.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    [MessageContract]
    public class Unsubscribe : IXmlSerializable
    {
        public Unsubscribe()
        {
        }

        public Unsubscribe(Unsubscribe unsubscribe)
        {
            Copy(unsubscribe);
        }

        /// <summary>
        /// Nothing to copy, because this type has no fields.
        /// </summary>
        public void Copy(Unsubscribe unsubscribe)
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // The element must have nothing between its start and end tags; any child content
            // makes ReadEndElement throw. An empty element, as WriteXml writes it, has no end tag.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement(WSEventing.WSEvents.Unsubscribe.Element.Name, WSEventing.WSEvents.Unsubscribe.Element.NamespaceURI);
            if (!isEmpty)
                reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(WSEventing.XML_PREFIX, WSEventing.WSEvents.Unsubscribe.Element.Name, WSEventing.WSEvents.Unsubscribe.Element.NamespaceURI);
            writer.WriteEndElement();
        }
    }
}
