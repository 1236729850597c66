namespace MinoTia.WSLib
{
    #region Namespace declarations
    using System;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Collections.ObjectModel;
    using System.ServiceModel.Channels;
    using System.Collections.Specialized;
    #endregion

    public class ConfiguredAddapter
    {

    }

    /// <summary>
    /// Defines an attribute that can be associated with any WCF service to set an adapter on the service instance.
    /// </summary>
    public class AdapterAttribute : Attribute, IOperationBehavior, IEndpointBehavior, IServiceBehavior
    {


        #region IAdaper
        /// <summary>
        /// Holds the named values (name, param1, param2), any extra settings from configuration and
        /// the transaction flags. The same instance is handed to AdapterInvoker and to the
        /// adapter's constructor.
        /// </summary>
        private HybridDictionary _parameters;

        /// <summary>
        /// Gets or sets the name of the adapter instance.
        /// </summary>
        /// <value>The name of the adapter.</value>
        public string Name
        {
            get
            {
                // Yields null when the key is missing or its value is not a string, such as an
                // element read from configuration.
                return this.Parameters["name"] as string;
            }
            set
            {
                // HybridDictionary.Add throws ArgumentException on an existing key, so each of
                // these properties can be set only once per attribute.
                this.Parameters.Add("name", value);
            }
        }


        private Type _adapterType;

        /// <summary>
        /// Gets or sets the Type of the adapter to construct.
        /// </summary>
        /// <value>The type of the adapter.</value>
        public Type AdapterType
        {
            get { return this._adapterType; }
            set { this._adapterType = value; }
        }

        public string Param1
        {
            get
            {
                return this.Parameters["param1"] as string;
            }
            set
            {
                this.Parameters.Add("param1", value);
            }
        }
        public string Param2
        {
            get
            {
                return this.Parameters["param2"] as string;
            }
            set
            {
                this.Parameters.Add("param2", value);
            }
        }

        /// <summary>
        /// Gets or sets the parameters to be passed to the adapter constructor.
        /// </summary>
        /// <value>The parameters.</value>
        public HybridDictionary Parameters
        {
            get { return this._parameters; }
            set { this._parameters = value; }
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="AdapterAttribute"/> class.
        /// </summary>
        public AdapterAttribute()
            : base()
        {
            this._parameters = new HybridDictionary();
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="AdapterAttribute"/> class.
        /// </summary>
        /// <param name="adapterType">Type of the adapter.</param>
        /// <param name="parameters">The parameters.</param>
        public AdapterAttribute(Type adapterType, HybridDictionary parameters)
            : base()
        {
            // The dictionary is kept by reference, not copied. Later changes by the caller are
            // seen by this attribute and by every invoker it creates.
            this._adapterType = adapterType;
            this._parameters = parameters;

        }

        #endregion



        #region IOperationBehavior Members

        /// <summary>
        /// Wraps the operation invoker with the adapter invoker.
        /// </summary>
        /// <param name="description">The operation description.</param>
        /// <param name="dispatch">The operation dispatches.</param>
        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            // The attribute can reach one operation through the service, endpoint and operation
            // paths. This keeps one AdapterInvoker per operation, and the transaction flags are
            // set only on the first pass.
            if (dispatch.Invoker is AdapterInvoker)
            {
                return;
            }
            dispatch.Invoker = new AdapterInvoker(this.Name,this.AdapterType,this.Parameters, dispatch.Invoker);

            // Flags come in as text such as "true". Convert.ToBoolean throws FormatException for
            // other text. TransactionAutoComplete is read only when TransactionScopeRequired is
            // present.
            string transactionScopeRequired = this.Parameters["TransactionScopeRequired"] as string;
            if (transactionScopeRequired != null)
            {
                string autoComplete = this.Parameters["TransactionAutoComplete"] as string;

                dispatch.TransactionRequired = Convert.ToBoolean(transactionScopeRequired);
                if (autoComplete != null)
                {
                    dispatch.TransactionAutoComplete = Convert.ToBoolean(autoComplete);
                }
            }
        }

        /// <summary>
        /// Implements the operation behaviour.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="parameters"></param>
        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters)
        { }


        /// <summary>
        /// Implements the client operation behavior.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="proxy"></param>
        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy)
        {
        }


        /// <summary>
        /// Implements the operation behaviour.
        /// </summary>
        /// <param name="description"></param>
        public void Validate(OperationDescription description)
        { }

        #endregion

        #region IServiceBehavior Members

        /// <summary>
        /// Applies the adapter to every endpoint of the service.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="serviceHostBase"></param>
        public void ApplyDispatchBehavior(ServiceDescription description, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            // Covers every endpoint of every channel dispatcher. The description is passed as null
            // because the endpoint overload never reads it.
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher ed in cd.Endpoints)
                {

                    this.ApplyDispatchBehavior(null, ed);

                }

            }
        }

        /// <summary>
        /// Implements the service behaviour.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="serviceHostBase"></param>
        /// <param name="endpoints"></param>
        /// <param name="parameters"></param>
        public void AddBindingParameters
            (ServiceDescription description, System.ServiceModel.ServiceHostBase serviceHostBase,
             System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        /// <summary>
        /// Implements the service behaviour.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="serviceHostBase"></param>
        public void Validate(ServiceDescription description, System.ServiceModel.ServiceHostBase serviceHostBase)
        { }

        #endregion

        #region IEndpointBehaviour Members

        /// <summary>
        /// Applies the adapter to every operation of the endpoint.
        /// </summary>
        /// <param name="serviceEndpoint">The service endpoint.</param>
        /// <param name="endpointDispatcher">The endpoint dispatcher.</param>
        public void ApplyDispatchBehavior(ServiceEndpoint serviceEndpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
        {
            // The description is passed as null because the operation overload uses only the
            // dispatch operation.
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                this.ApplyDispatchBehavior(null, operation);
            }
        }

        /// <summary>
        /// Implements the behaviour for the client applications.
        /// </summary>
        /// <param name="serviceEndpoint">The endpoint description.</param>
        /// <param name="behavior">The client runtime.</param>
        public void ApplyClientBehavior(ServiceEndpoint serviceEndpoint, System.ServiceModel.Dispatcher.ClientRuntime behavior)
        {
        }

        /// <summary>
        /// Implements the endpoint behaviour.
        /// </summary>
        /// <param name="serviceEndpoint"></param>
        public void Validate(ServiceEndpoint serviceEndpoint)
        { }

        public void AddBindingParameters(ServiceEndpoint serviceEndpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        { }
        #endregion
    }
}
