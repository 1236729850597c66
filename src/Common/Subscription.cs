/*
 * Represents one eventing subscription and round-trips it through XML by hand via
 * IXmlSerializable. It is filled either from a Subscribe request together with its manager, or
 * from XML through ReadXml. ReadXml accepts the child elements of Subscription in any order and
 * skips unknown ones. WriteXml writes them in a fixed order and leaves out any that are unset. The
 * filter is held in one of two forms: an XPath filter, or a custom dialect name with a list of
 * filter strings. The chosen form depends on the dialect.
 */
namespace MinoTia.WSEventing.Common
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel;

    /// <summary>
    /// IsAny with no schema method makes XmlSerializer treat the type as an arbitrary element,
    /// which matches GetSchema returning null.
    /// </summary>
    [XmlSchemaProvider(null, IsAny=true)]
    public class Subscription : IXmlSerializable
    {
        private EndpointAddress _endTo;
        private Delivery _delivery;
        private DateTime _expires;
        private XPathMessageFilter _filter;
        private string _filterDialect;
        private List<string> _customFilters;
        private string _subscriptionTopic;
        private SubscriptionManager _manager;
        
        private bool _readonly = false;
        public bool IsReadOnly
        {
          get { return _readonly; }
          set { _readonly = value; }
        }

        public SubscriptionManager Manager
        {
            get { return _manager; }
            set { _manager = value; }
        }

        public string SubscriptionTopic
        {
            get { return _subscriptionTopic; }
            set { _subscriptionTopic = value; }
        }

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

        public DateTime Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }
        public XPathMessageFilter Filter
        {
            get { return _filter; }
            set { _filter = value; }
        }

        public string FilterDialect
        {
            get { return _filterDialect; }
            set { _filterDialect = value; }
        }
        /// <summary>
        /// The getter creates an empty list on first use, so callers and ReadXml can Add without a
        /// null check; assigning null only resets it until the next get.
        /// </summary>
        public List<string> CustomFilters
        {
            get
            {
                if (_customFilters == null)
                {
                    _customFilters = new List<string>();
                }
                return _customFilters;
            }
            set { _customFilters = value; }
        }

        public Subscription() { }

        public Subscription(Subscribe subscribe, SubscriptionManager manager)
        {
            this.Manager = manager;
            this.EndTo = subscribe.EndTo;
            this.Delivery = subscribe.Delivery;
            // The request must carry an expiry, because Value is read without a check.
            this.Expires = subscribe.Expires.Value;
            this.Filter = subscribe.Filter;
            this.FilterDialect = subscribe.FilterDialect;
            // The list reference is shared with the request, so later changes to either one show
            // in both.
            this.CustomFilters = subscribe.CustomFilters;
        }
        
        public Subscription(XmlReader reader)
        {
            ReadXml(reader);
        }

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Throws XmlException unless the reader is positioned on a Subscription element in the
            // eventing namespace.
            reader.ReadStartElement("Subscription", ProtocolHelper.Namespaces.WSE.NamespaceUri);
            // Each branch below reads past its whole child, and MoveToContent then skips
            // whitespace and comments, so the loop stops on Subscription's end tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.IsStartElement("SubscriptionManager", ProtocolHelper.Namespaces.WSE.NamespaceUri))
                {
                    this.Manager = new SubscriptionManager(reader);
                }
                else if (reader.IsStartElement("EndTo", ProtocolHelper.Namespaces.WSE.NamespaceUri))
                {
                    this.EndTo = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
                }
                else if (reader.IsStartElement("Delivery", ProtocolHelper.Namespaces.WSE.NamespaceUri))
                {
                    this.Delivery = new Delivery(reader);
                }
                else if (reader.IsStartElement("Expires", ProtocolHelper.Namespaces.WSE.NamespaceUri))
                {
                    this.Expires = reader.ReadElementContentAsDateTime();
                }
                else if (reader.IsStartElement("Filter", ProtocolHelper.Namespaces.WSE.NamespaceUri))
                {
                    // A missing Dialect counts as XPath; any other dialect carries CustomFilter
                    // children, as WriteXml writes them.
                    string dialect = reader.GetAttribute("Dialect");
                    if (dialect == null || WSEventing.IsXPathDialect(dialect))
                    {
                        this.Filter = new XPathMessageFilter(reader);
                    }
                    else
                    {
                        this.FilterDialect = dialect;
                        // IsEmptyElement must be read before ReadStartElement moves the reader off
                        // the element: an empty element such as <Filter Dialect="x"/> has no end
                        // tag, so ReadEndElement must not be called for it.
                        bool isEmpty = reader.IsEmptyElement;
                        reader.ReadStartElement();
                        // CustomFilter children carry no namespace, matching what WriteXml writes;
                        // each string is added to the existing list.
                        while (reader.IsStartElement("CustomFilter"))
                        {
                            this.CustomFilters.Add(reader.ReadElementString());
                        }
                        if (!isEmpty)
                            reader.ReadEndElement();
                    }
                }
                else if (reader.IsStartElement("SubscriptionTopic", ProtocolHelper.Namespaces.WSE.NamespaceUri))
                {

                    this.SubscriptionTopic = reader.ReadElementContentAsString();
                }
                else
                {
                    // Any other element or text is skipped.
                    reader.Skip();
                }
                
                reader.MoveToContent();
            }
            // Consumes the Subscription end tag so the reader is left after the whole element.
            reader.ReadEndElement();
        }
       
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("wse", "Subscription", ProtocolHelper.Namespaces.WSE.NamespaceUri);
            if (this.Manager != null)
            {
                this.Manager.WriteXml(writer);
            }

            if (this.EndTo != null)
            {
                this.EndTo.WriteTo(AddressingVersion.WSAddressing10, writer, "EndTo", ProtocolHelper.Namespaces.WSE.NamespaceUri);
            }

            if (this.Delivery != null)
            {
                this.Delivery.WriteXml(writer);
            }

            // DateTime.MinValue counts as "no expiry" and is not written; a missing Expires
            // element leaves the default MinValue on reading, so a round trip keeps the value
            // unchanged.
            if (this.Expires != DateTime.MinValue)
            {
                // Utc mode converts the value to UTC before formatting it.
                writer.WriteElementString("Expires", ProtocolHelper.Namespaces.WSE.NamespaceUri, XmlConvert.ToString(Expires, XmlDateTimeSerializationMode.Utc));
            }
            
            // With no dialect or an XPath dialect, a Filter element is written only when an XPath
            // filter is set; any other dialect always writes a Filter element.
            if (FilterDialect == null || WSEventing.IsXPathDialect(FilterDialect))
            {
                if (Filter != null)
                {
                    // Passing true writes the filter's namespace prefix bindings, so prefixes used
                    // in the XPath expression still resolve when XPathMessageFilter reads it back.
                    this.Filter.WriteXPathTo(writer, "wse", "Filter", ProtocolHelper.Namespaces.WSE.NamespaceUri, true);
                }
            }
            else // a custom filter specified
            {
                // Custom dialect: one Filter element carrying the Dialect attribute and one
                // CustomFilter child per string. An empty list gives an empty Filter element. It is
                // written in the eventing namespace, as ReadXml expects it.
                writer.WriteStartElement("wse", "Filter", ProtocolHelper.Namespaces.WSE.NamespaceUri);
                writer.WriteAttributeString("Dialect", this.FilterDialect);
                foreach (string s in this.CustomFilters)
                {
                    writer.WriteElementString("CustomFilter", s);
                }
                writer.WriteEndElement();

            }

            // Written last, but ReadXml does not rely on this order.
            if (this.SubscriptionTopic != null)
            {
                writer.WriteElementString("SubscriptionTopic", ProtocolHelper.Namespaces.WSE.NamespaceUri, this.SubscriptionTopic);
            }

            writer.WriteEndElement();
        }


        #endregion

    }
}
