/*
 * Models the WS-Eventing Renew request body, which reads and writes its own XML as a message
 * contract. ReadXml consumes a Renew element in the 2004/08 eventing namespace and has the Expires
 * constructor parse the inner expiry from the same reader. WriteXml emits that element with the
 * wse prefix and lets Expires write its own content inside it.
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
    /// Represents a request to renew the subscription to an Eventing source.
    /// </summary>
    [MessageContract]
    [XmlSchemaProvider(null, IsAny = true)]
    public class Renew : IXmlSerializable
    {
        private Expires _expires;

        public Expires Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }

        #region Constructors
        public Renew()
        {
        }

        public Renew(Renew renew)
        {
            Copy(renew);
        }

        public Renew(Expires expires)
        {
            Expires = expires;
        }
        #endregion

        public void Copy(Renew renew)
        {
            // A null source changes nothing, so new Renew((Renew)null) ends with a null Expires.
            if (renew != null)
            {
                Expires = renew.Expires;
            }
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return (null);
        }

        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement("Renew", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            // The reader sits just past the Renew start tag here, and the Expires constructor
            // parses from that position.
            Expires = new Expires(reader);
            // ReadEndElement fails unless the reader now stands on the closing Renew tag, so
            // Expires must have read all of its element.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // The check runs before any output, so a missing Expires never leaves an open Renew
            // element in the writer.
            if (Expires == null)
            {
                throw (new NullReferenceException("Expires"));
            }
            writer.WriteStartElement("wse", "Renew", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            Expires.WriteXml(writer);
            writer.WriteEndElement();
        }
        #endregion

    }
}
