namespace MinoTia.WSLib
{
    #region Namespace declarations
    using System;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Transactions;
    using System.Collections.Specialized;
    #endregion


    /// <summary>
    /// Implementation of an invoker that wraps an inner invoker and
    /// constructs an adapter, setting it on the WCF service class.
    /// </summary>
    /// <remarks>
    /// Minimum assembly loading.
    /// The invoker wraps the inner operation envoker like a "decorator" pattern would.
    /// </remarks>
    public class AdapterInvoker : System.ServiceModel.Dispatcher.IOperationInvoker
    {
        /// <summary>
        /// Name
        /// </summary>
        private string _name; 

        /// <summary>
        /// Type of the adapter being applied
        /// </summary>
        private Type _adapterType;

        /// <summary>
        /// Wrapped inner operation invoker which will perform the actual operation invocation.
        /// </summary>
        private IOperationInvoker innerOperationInvoker;

        /// <summary>
        /// This parameter contains the invocation parameters to the Dispatch adapter.
        /// </summary>
        private HybridDictionary _parameters;



        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
        }
        /// <summary>
        /// Type of the adapter being applied
        /// </summary>
        public Type AdapterType
        {
            get
            {
                return this._adapterType;
            }
        }
        /// <summary>
        /// This parameter contains the invocation parameters to the Dispatch adapter.
        /// </summary>
        public HybridDictionary  Parameters
        {
            get
            {
                return this._parameters;
            }
        }

        #region Construct AdapterInvoker

        /// <summary>
        /// _QuietDefaultConstructor
        /// not to use.
        /// </summary>
        public AdapterInvoker() {}

        /// <summary>
        /// _Construct AdapterInvoker
        /// </summary>
        /// <param name="name">name of the adapter.</param>
        /// <param name="type">type of the Adapter, if not null will be constructed and set on the "Adapter" property of the service class, so it can be accessed in service methods using this.Adapter</param>
        /// <param name="parameters">parameters to the invocation of the adapter dispatcher. could contain:name/adapter name and others.</param>
        /// <param name="innerOperationInvoker">Inner invoker delegate to be wrapped.</param>
        public AdapterInvoker(string name, Type type, HybridDictionary parameters, IOperationInvoker innerOperationInvoker)
        {
            // All three values are stored by reference, so they share the dictionary owned by the
            // AdapterAttribute.
            this._name = name;
            this._adapterType = type;
            this._parameters = parameters;

            this.innerOperationInvoker = innerOperationInvoker;

        }
        #endregion

        #region IOperationInvoker Members

        //
        // Summary:
        //     Returns an System.Array of System.Object that represents the method's parameters.
        //
        // Returns:
        //     A System.Array of System.Object that represents the method's parameters.
        object[] IOperationInvoker.AllocateInputs()
        {
            // Just calling the inner one.
            return this.innerOperationInvoker.AllocateInputs();
        }

        //
        // Summary:
        //     Returns an object and a set of output objects from an instance and set of input
        //     objects.
        object IOperationInvoker.Invoke(object instance, object[] inputs, out object[] outputs)
        {
            string actorname = (string)this._parameters["name"];
            
            
            //Construct the adapter object by using property 'Adapter' in the
            //service(has to be implemented as such)
            System.Reflection.PropertyInfo prop = instance.GetType().GetProperty("Adapter");
            // The service type must expose a public instance property named Adapter. Otherwise
            // GetProperty returns null and this call throws NullReferenceException.
            object adapter = prop.GetValue(instance,null);
            // An adapter is built only when the property is still null and a type is configured. A
            // service instance reused across calls keeps its first adapter.
            if (adapter == null && this.AdapterType != null)
            {
                // AdapterType needs a public constructor taking one HybridDictionary; Activator
                // throws MissingMethodException if none exists.
                prop.SetValue(instance,Activator.CreateInstance(this.AdapterType, new object[] { this.Parameters }),null);
            }

            // The adapter is set before the call so the service method can use it. Only this
            // synchronous path sets it; InvokeBegin passes straight through.
            return this.innerOperationInvoker.Invoke(instance, inputs, out outputs);
        }

        //
        // Summary:
        //     Returns a System.IAsyncResult that represents an asynchronous method from an instance,
        //     a set of input objects, a callback that executes after the operation returns,
        //     and the state of the operation.
        IAsyncResult IOperationInvoker.InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            //Just calling the inner one.
            return this.innerOperationInvoker.InvokeBegin(instance, inputs, callback, state);
        }

        //
        // Summary:
        //     Returns an object and a set of output objects from a specified System.IAsyncResult.
        object IOperationInvoker.InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            //Just calling the inner one.
            return this.innerOperationInvoker.InvokeEnd(instance, out outputs, result);
        }

        //
        // Summary:
        //     Gets a value that indicates whether the invocation should be performed synchronously.
        bool IOperationInvoker.IsSynchronous
        {
            // Reporting the inner invoker's mode makes WCF choose Invoke or InvokeBegin just as it
            // would without this wrapper.
            get { return this.innerOperationInvoker.IsSynchronous; }
        }

        #endregion
    }

}
