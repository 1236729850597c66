/*
 * Holds the WS-Eventing 2004/08 names the code reads and writes. Each element has a nested Element
 * class with Name and NamespaceURI, reached by a path such as WSEvents.Delivery.Element.Name, and
 * every one shares the eventing namespace from ProtocolHelper. IsXPathDialect is the one method:
 * it accepts two spellings of the XPath dialect.
 */
namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// Names of the WS-Eventing (2004/08) protocol elements and filter dialects.
    /// </summary>
    public static class WSEventing
    {
        /// <summary>
        /// Prefix used by WriteXml methods such as Delivery's, giving elements written like
        /// wse:Delivery.
        /// </summary>
        public const string XML_PREFIX = "wse";

        /// <summary>
        /// Element that carries one custom filter value inside a custom dialect Filter.
        /// </summary>
        public const string CUSTOM_FILTER_NAME = "CustomFilter";

        /// <summary>
        /// True for the XPath 1.0 dialect URI and for the short name SqlStorage stores it under.
        /// </summary>
        public static bool IsXPathDialect(string dialect)
        {
            // Exact, case-sensitive comparison: null or any other spelling, such as a differently
            // cased URI, gives false.
            return dialect == WSEvents.XPATH_FILTER_DIALECT || dialect == "XPathDialect";
        }

        public static class WSEvents
        {
            public const string XPATH_FILTER_DIALECT = "http://www.w3.org/TR/1999/REC-xpath-19991116";

            /// <summary>
            /// These constants are compile-time, so a change here takes effect only where the
            /// referring code is rebuilt.
            /// </summary>
            public static class Subscribe { public static class Element { public const string Name = "Subscribe", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class SubscribeResponse { public static class Element { public const string Name = "SubscribeResponse", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class EndTo { public static class Element { public const string Name = "EndTo", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class Delivery { public static class Element { public const string Name = "Delivery", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class Expires { public static class Element { public const string Name = "Expires", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class GetStatus { public static class Element { public const string Name = "GetStatus", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class Unsubscribe { public static class Element { public const string Name = "Unsubscribe", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri; } }

            public static class Filter
            {
                public static class Element
                {
                    public const string Name = "Filter", NamespaceURI = ProtocolHelper.Namespaces.WSE.NamespaceUri;

                    /// <summary>
                    /// The local name of the Filter element's Dialect attribute, which names the
                    /// filter dialect.
                    /// </summary>
                    public static class Dialect { public const string LocalName = "Dialect"; }
                }
            }
        }
    }

    /// <summary>
    /// Protocol namespaces and codes.
    /// </summary>
    public static class ProtocolHelper
    {
        public static class Namespaces
        {
            public static class WSE
            {
                public const string NamespaceUri = "http://schemas.xmlsoap.org/ws/2004/08/eventing";
                /// <summary>
                /// Derived by concatenation, giving the eventing namespace followed by
                /// /DeliveryFailure.
                /// </summary>
                public const string DeliveryFailure = NamespaceUri + "/DeliveryFailure";
            }
        }
    }
}
