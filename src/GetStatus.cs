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
    /// GetStatus carries no data: the message body is only an empty GetStatus element.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    [MessageContract]
    public class GetStatus : IXmlSerializable
    {
        public GetStatus()
        {
        }

        public GetStatus(GetStatus status)
        {
            Copy(status);
        }

        /// <summary>
        /// Nothing to copy, because this type has no fields.
        /// </summary>
        public void Copy(GetStatus status)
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
            reader.ReadStartElement(WSEventing.WSEvents.GetStatus.Element.Name, WSEventing.WSEvents.GetStatus.Element.NamespaceURI);
            if (!isEmpty)
                reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(WSEventing.XML_PREFIX, WSEventing.WSEvents.GetStatus.Element.Name, WSEventing.WSEvents.GetStatus.Element.NamespaceURI);
            writer.WriteEndElement();
        }
    }
}
