/*
 * Models the body of the reply to a Renew request and serializes it by hand. The XML element is
 * RenewResponse, not the class name. ReadXml opens that element, has the Expires constructor read
 * the granted expiry from the same reader, and then closes it. WriteXml writes the element in
 * reverse order under the wse prefix.
 */
using System;
using System.ServiceModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Result of a Renew operation.
    /// </summary>
    [MessageContract]
    [XmlSchemaProvider(null, IsAny=true)]
    public class RenewResult : IXmlSerializable
    {
        private Expires _expires;

        public Expires Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }

        #region Constructors
        public RenewResult()
        {
        }

        public RenewResult(RenewResult result)
        {
            Copy(result);
        }

        public RenewResult(Expires expires)
        {
            Expires = expires;
        }
        #endregion

        public void Copy(RenewResult result)
        {
            // Passing null to Copy or to the copy constructor is ignored and keeps the current
            // Expires.
            if (result != null)
            {
                Expires = result.Expires;
            }
        }

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return (null);
        }

        public void ReadXml(XmlReader reader)
        {
            // The expected tag is RenewResponse in the eventing namespace, so a message whose body
            // holds any other element throws here.
            reader.ReadStartElement("RenewResponse", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            Expires = new Expires(reader);
            // This succeeds only if Expires has consumed its element completely and left the
            // reader on the RenewResponse end tag.
            reader.ReadEndElement();

        }

        public void WriteXml(XmlWriter writer)
        {
            // The throw happens before WriteStartElement, so the writer is left untouched when
            // Expires is unset.
            if (Expires == null)
            {
                throw (new NullReferenceException("Expires"));
            }
            writer.WriteStartElement("wse", "RenewResponse", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            Expires.WriteXml(writer);
            writer.WriteEndElement();
        }

        #endregion

    }
}
