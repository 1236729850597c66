/*
 * Holds a WS-Eventing subscribe request and converts it to and from its XML element, so it can
 * serve as a WCF message body. ReadXml walks the children of the Subscribe element, passes EndTo,
 * Delivery, Expires and Filter to their own readers, and skips anything else. WriteXml emits those
 * parts in that order and leaves out any that are null. FilterDialect chooses between two filter
 * forms: an XPathMessageFilter when there is no dialect or the dialect is XPath, and otherwise a
 * list of custom filter strings written under the stored dialect.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;

using MinoTia.WSEventing.DTO;

namespace MinoTia.WSEventing.Common
{
    [XmlSchemaProvider(null, IsAny = true)]
    [MessageContract]
    public class Subscribe : IXmlSerializable
    {
        EndpointAddress _endTo = null;
        Delivery _delivery = null;
        Expires _expires = null;

        XPathMessageFilter _filter = null;
        string _filterDialect = null;
        /// <summary>
        /// Only used when FilterDialect names a dialect other than XPath; each entry is the text of
        /// one custom filter element.
        /// </summary>
        List<string> _customFilters = null;

        private string _epName;

        public EndpointAddress EndTo
        {
            get { return _endTo; }
            set { _endTo = value; }
        }

        public Delivery Delivery
        {
            get { return _delivery; }
            set { _delivery = value; }
        }

        public Expires Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }

        public XPathMessageFilter Filter
        {
            get { return _filter; }
            set { _filter = value; }
        }

        public List<string> CustomFilters
        {
            // The getter creates an empty list on demand, so it never returns null, even after the
            // setter is given null; ReadXml and WriteXml rely on this when they add to or walk the
            // list.
            get { 
                if (_customFilters == null)
                {
                    _customFilters = new List<string>();
                }
                return _customFilters; 
            }
            set { _customFilters = value; }
        }

        public string FilterDialect
        {
            get { return _filterDialect; }
            set { _filterDialect = value; }
        }

        public string EndpointName
        {
            get { return _epName; }
            set { _epName = value; }
        }

        /// <summary>
        /// A new subscription starts with an empty Delivery and no EndTo address, so WriteXml emits
        /// no EndTo element for it.
        /// </summary>
        public Subscribe() : this(new Delivery(), null)
        {
        }

        public Subscribe(Delivery delivery, EndpointAddress endTo)
        {
            Delivery = delivery;
            EndTo = endTo;
        }

        public Subscribe(Subscribe subscribe)
        {
            Copy(subscribe);
        }

        public Subscribe(XmlReader reader)
        {
            ReadXml(reader);
        }

        /// <summary>
        /// Assigns the source's object references rather than cloning them, so both instances then
        /// share the same Delivery, Expires, filter and custom filter list; a null source leaves
        /// this instance unchanged. Reading subscribe.CustomFilters creates the source's list if it
        /// had none.
        /// </summary>
        public void Copy(Subscribe subscribe)
        {
            if (subscribe != null)
            {
                this.EndTo = subscribe.EndTo;
                this.Delivery = subscribe.Delivery;
                this.Expires = subscribe.Expires;
                this.Filter = subscribe.Filter;
                this.FilterDialect = subscribe.FilterDialect;
                this.CustomFilters = subscribe.CustomFilters;
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Consumes the Subscribe start tag, so each loop pass starts on a child node; the loop
            // ends at the closing Subscribe tag, which the last line consumes.
            reader.ReadStartElement(WSEventing.WSEvents.Subscribe.Element.Name, WSEventing.WSEvents.Subscribe.Element.NamespaceURI);
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.IsStartElement(WSEventing.WSEvents.EndTo.Element.Name,
                                          WSEventing.WSEvents.EndTo.Element.NamespaceURI))
                {
                    EndTo = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
                }
                else if (reader.IsStartElement(WSEventing.WSEvents.Delivery.Element.Name, 
                                               WSEventing.WSEvents.Delivery.Element.NamespaceURI))
                {
                    Delivery = new Delivery(reader);
                }
                else if (reader.IsStartElement(WSEventing.WSEvents.Expires.Element.Name,
                                               WSEventing.WSEvents.Expires.Element.NamespaceURI))
                {
                    Expires = new Expires(reader);
                }
                else if (reader.IsStartElement(WSEventing.WSEvents.Filter.Element.Name, 
                                               WSEventing.WSEvents.Filter.Element.NamespaceURI))
                {
                    // The attribute is read before the reader moves past the start tag; a Filter
                    // with no Dialect attribute is treated as XPath.
                    string dialect = reader.GetAttribute("Dialect");
                    // default to XPATH dialect if no dialect was defined
                    if (dialect == null || dialect == WSEventing.WSEvents.XPATH_FILTER_DIALECT)
                    {
                        _filterDialect = WSEventing.WSEvents.XPATH_FILTER_DIALECT;
                        Filter = new XPathMessageFilter(reader);
                    }
                    else 
                    {
                        // store filter dialect definition and read filters
                        _filterDialect = dialect;
                        // An empty Filter element has no end tag to read.
                        bool isEmpty = reader.IsEmptyElement;
                        reader.ReadStartElement(WSEventing.WSEvents.Filter.Element.Name, WSEventing.WSEvents.Filter.Element.NamespaceURI);
                        // Takes consecutive children named by CUSTOM_FILTER_NAME and appends their
                        // text to any filters already in the list; the loop stops at the first
                        // node with another name, and with two Filter elements the list holds the
                        // entries of both.
                        while (reader.IsStartElement(WSEventing.CUSTOM_FILTER_NAME))
                        {
                            CustomFilters.Add(reader.ReadElementString());
                        }
                        if (!isEmpty)
                            reader.ReadEndElement();
                    }
                }
                else
                {
                    // Any other element or text is skipped.
                    reader.Skip();
                }
                // Moves past whitespace and comments left after the child just read, so the loop
                // condition is checked on the next element or on the closing Subscribe tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(WSEventing.XML_PREFIX, WSEventing.WSEvents.Subscribe.Element.Name, WSEventing.WSEvents.Subscribe.Element.NamespaceURI);
            if (EndTo != null)
            {
                EndTo.WriteTo(AddressingVersion.WSAddressing10, writer, WSEventing.WSEvents.EndTo.Element.Name, WSEventing.WSEvents.EndTo.Element.NamespaceURI);
            }
            if (Delivery != null)
            {
                Delivery.WriteXml(writer);
            }
            if (Expires != null)
            {
                Expires.WriteXml(writer);
            }
            // With no dialect or an XPath dialect, only the XPathMessageFilter is written, and
            // nothing at all when Filter is null; custom filter strings are not written in that
            // case.
            if ((FilterDialect == null) || WSEventing.IsXPathDialect(FilterDialect))
            {
                if(Filter != null)
                {
                    Filter.WriteXPathTo(writer, WSEventing.XML_PREFIX, WSEventing.WSEvents.Filter.Element.Name, WSEventing.WSEvents.Filter.Element.NamespaceURI, true);
                }
            }
            else
            {
                // Written in the eventing namespace, as ReadXml expects it.
                writer.WriteStartElement(WSEventing.XML_PREFIX, WSEventing.WSEvents.Filter.Element.Name, WSEventing.WSEvents.Filter.Element.NamespaceURI);
                writer.WriteAttributeString(WSEventing.WSEvents.Filter.Element.Dialect.LocalName, this.FilterDialect);
                // Goes through the property, so an unset list yields a Filter element that carries
                // only the Dialect attribute.
                foreach (string customFilter in CustomFilters)
                {
                    writer.WriteElementString(WSEventing.CUSTOM_FILTER_NAME, customFilter);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }


    }
}
