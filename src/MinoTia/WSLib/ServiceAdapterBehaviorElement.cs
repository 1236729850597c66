namespace MinoTia.WSLib
{
    #region Namespace declarations
    using System;
    using System.Resources;
    using System.ServiceModel.Configuration;
    using System.Xml;
    using System.Configuration;
    using System.Collections.Specialized;
    #endregion

    /// <summary>
    /// Configuration element for the Service Adapter behavior.
    /// </summary>
    public class ServiceAdapterBehaviorElement : BehaviorExtensionElement
    {
        /// <summary>
        /// Keys are case-insensitive, so "Name" and "name" name the same parameter; a repeat throws
        /// on Add.
        /// </summary>
        private HybridDictionary _unrecognizedAttributesOrElements = new HybridDictionary(true);

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceAdapterBehaviorElement"/> class.
        /// </summary>
        public ServiceAdapterBehaviorElement()
            : base()
        {
        }

        /// <summary>
        /// Gets or sets the adapter type.
        /// </summary>
        /// <value>The name of the type.</value>
        [ConfigurationProperty("type", IsRequired = true)]
        public string AdapterTypeName
        {
            get
            {
                return (string)base["type"];
            }
            set
            {
                base["type"] = value;
            }
        }



        /// <summary>
        /// Creates the behavior.
        /// </summary>
        /// <returns></returns>
        protected override object CreateBehavior()
        {
            string adapterTypeName = (string)base["type"];
            // A blank type name gives a null AdapterType, so no adapter is ever built.
            // Type.GetType returns null for a name it cannot resolve. A type outside this assembly
            // or mscorlib needs an assembly-qualified name.
            Type adapterType = (null != adapterTypeName && adapterTypeName.Trim().Length > 0) ?
                Type.GetType(adapterTypeName) : null;

            // The attribute receives this element's dictionary itself, not a copy.
            return new AdapterAttribute(adapterType, this._unrecognizedAttributesOrElements);
        }

        /// <summary>
        /// Copies the settings from another element.
        /// </summary>
        /// <param name="from"></param>
        public override void CopyFrom(ServiceModelExtensionElement from)
        {
            base.CopyFrom(from);
            ServiceAdapterBehaviorElement AdapterExtension = (ServiceAdapterBehaviorElement)from;

            this.AdapterTypeName = AdapterExtension.AdapterTypeName;

            //setting the attribute by sections variable, a copy of its own
            this._unrecognizedAttributesOrElements = new HybridDictionary(true);
            foreach (System.Collections.DictionaryEntry parameter in AdapterExtension._unrecognizedAttributesOrElements)
            {
                this._unrecognizedAttributesOrElements.Add(parameter.Key, parameter.Value);
            }
        }

        /// <summary>
        /// This is implemented by all WCF config elements to return a collection of settings.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();
                // Only "type" is declared, with "" as default. Every other attribute or child
                // element goes to the unrecognized hooks below.
                properties.Add(new ConfigurationProperty("type", typeof(string), ""));
                return properties;
            }
        }

        public override Type BehaviorType
        {
            get { return typeof(AdapterAttribute); }
        }



        /// <summary>
        /// Hoists unrecognized attributes into the adapter parameters.
        /// </summary>
        protected override bool OnDeserializeUnrecognizedAttribute(string name, string value)
        {
            // Returning true marks the attribute as handled so configuration does not reject it.
            // The value is stored as a string, e.g. TransactionScopeRequired="true".
            this._unrecognizedAttributesOrElements.Add(name, value);
            return true;
        }

        /// <summary>
        /// Hoists unrecognized elements into the adapter parameters.
        /// </summary>
        protected override bool OnDeserializeUnrecognizedElement(string elementName, XmlReader reader)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            // Child elements are stored as XmlElement, so the string reads in AdapterAttribute
            // return null for them.
            this._unrecognizedAttributesOrElements.Add(elementName, doc.DocumentElement);

            return true;
        }
    }//class
}
