/*
 * Carries the filter dialect URIs that an event source accepts. It is used both to check incoming
 * subscribe requests and as fault detail telling the sender which dialects are allowed.
 * IsSupported decides whether a dialect is accepted and, when asked, throws a SOAP sender fault
 * that carries this object. ReadXml and WriteXml give it a hand-written wire form: a
 * SupportedDialect element holding Dialect children.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.ServiceModel;
using System.Xml.Serialization;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// IsAny with no schema method makes the serializer treat this type as arbitrary XML and use
    /// the custom ReadXml and WriteXml.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    public class SupportedDialect : IXmlSerializable
    {
        #region Private Properties

        private List<string> _dialects;

        #endregion


        #region Public Properties

        public List<string> Dialects
        {
            get { return this._dialects; }
            set { this._dialects = value; }
        }
        
        #endregion

        #region Constructors

        public SupportedDialect()
        {
            Dialects = new List<string>();
        }

        
        /// <summary>
        /// Stores the caller's list itself rather than a copy, so later changes to that list show
        /// up here.
        /// </summary>
        public SupportedDialect(List<string> dialects)
        {
            this.Dialects = dialects;
        }

        
        /// <summary>
        /// Chains to the parameterless constructor first, so Dialects exists before the arguments
        /// are added.
        /// </summary>
        public SupportedDialect(params string[] dialects)
            : this()
        {
            foreach (string dialect in dialects)
                Dialects.Add(dialect);
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// A null or empty dialect always counts as supported. Otherwise, an empty Dialects list
        /// gives FilteringNotSupported. If the list is not empty and the requested dialect is
        /// absent, the exact, case-sensitive Contains check fails and gives
        /// FilteringRequestedUnavailable. Either fault is thrown when throwex is true; otherwise
        /// the method returns false.
        /// </summary>
        public bool IsSupported(string dialect, bool throwex)
        {
            if (dialect == null || dialect == "") 
                return true;
            if (Dialects.Count == 0)//while this would be supported if its empty, this only helps ensure later we don't look for things.
            {
                if (throwex) throw new FaultException<SupportedDialect>(this, "Filtering is not supported.", FaultCode.CreateSenderFaultCode("FilteringNotSupported", "http://schemas.xmlsoap.org/ws/2004/08/eventing"));
                return false;
            }
            if (Dialects.Contains(dialect)) return true;

            if (throwex) throw new FaultException<SupportedDialect>(this, "The requested filter dialect is not supported.", FaultCode.CreateSenderFaultCode("FilteringRequestedUnavailable", "http://schemas.xmlsoap.org/ws/2004/08/eventing"));
            return false;
        }

        #endregion
        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // IsEmptyElement must be read before ReadStartElement moves past the start tag. An
            // empty element has no end tag to consume, hence the early return.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement("SupportedDialect", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            if (isEmpty)
                return;
            reader.MoveToContent();
            // The text of every child element is appended whatever that child's name, and entries
            // are added to the existing list rather than replacing it.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                this.Dialects.Add(reader.ReadElementContentAsString());
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("wse", "SupportedDialect", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            // A null or empty list still produces an empty SupportedDialect element.
            if (Dialects != null && Dialects.Count > 0)
            {
                foreach (string s in Dialects)
                {
                    writer.WriteElementString("Dialect", s);
                }
            }
            writer.WriteEndElement();
        }

        #endregion

    }

}
