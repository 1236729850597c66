/*
 * Base for services that keep resources behind a storage adapter. It resolves a configuration,
 * loads the stored data for that configuration's file path from the database, and then builds a
 * memory storage adapter. That adapter is keyed by the same path and given a fixed property set.
 * The AdapterInterface type parameter only types the Adapter property.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using Minotia.Configuration;
using MinoTia.WSEventing;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSLib
{
    public class ServiceAdapterBase<ServiceAdapter, AdapterInterface> where ServiceAdapter : class
    {
        private HybridDictionary _properties = null;
        private AdapterInterface _adapter;

        public AdapterInterface Adapter
        {
            get { return _adapter; }
            set { _adapter = value; }
        }

        protected Configuration _configuration = null;
        protected string _repositoryPath = null;

        public HybridDictionary Properties
        {
            get { return _properties; }
        }

        public ServiceAdapterBase(Configuration configuration)
        {
            _configuration = configuration;
            if (_configuration == null)
            {
                // A null configuration falls back to the current service configuration, and the
                // repository path is read from whichever one results.
                _configuration = Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration();                
            }

            _repositoryPath = _configuration.FilePath;
            // A load failure is logged and rethrown with its stack trace kept, so the constructor
            // fails and no adapter is built.
            try
            {
                SqlStorage.GetStorageFromDatabase(_repositoryPath);    
            }
            catch (Exception e)
            {
                TraceUtil.LogException(e, "Exception on SqlStorage.GetStorageFromDatabase()");
                throw;
            }            
            _properties = new HybridDictionary();

            _properties.Add("name", _repositoryPath);
            // The property values are strings, and Int32.MaxValue sets no practical limit on
            // subscriptions.
            _properties.Add("maxsubscriptions", Int32.MaxValue.ToString());
            _properties.Add("topic", Topic.Value);

            Type type = typeof(MemoryStorageAdapter);
            // The adapter is always a MemoryStorageAdapter, built by the constructor taking
            // Properties and the path; if that type doesn't implement AdapterInterface, the cast
            // throws InvalidCastException.
            Adapter = (AdapterInterface)Activator.CreateInstance(type, Properties, _repositoryPath);
        }
    }
}
