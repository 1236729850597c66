/*
 * Holds the settings for one filter dialect: the dialect name, a custom action with the assembly
 * it comes from, and a list of CustomFilter entries. Each CustomFilter pairs an id and an XPath
 * expression with a namespace and its alias. Both classes only store values. Nothing here
 * validates, resolves or evaluates them.
 */
using System.Security.Permissions;
using System.Collections.Generic;

namespace MinoTia.WSEventing.Common
{
    public class FilterDialect
    {
        #region Private Variables
        private string _filterDialect;
        private string _customActionAssembly;
        private string _customAction;
        #endregion

        #region Public Properties
        public string CustomAction
        {
            get { return _customAction; }
            set { _customAction = value; }
        }

        public string CustomActionAssembly
        {
            get { return _customActionAssembly; }
            set { _customActionAssembly = value; }
        }

        public string Dialect
        {
            get { return _filterDialect; }
            set { _filterDialect = value; }
        }

        /// <summary>
        /// Initialised when the object is built, so Filters is non-null on a fresh instance. The
        /// Filters setter can still replace it with null.
        /// </summary>
        private List<CustomFilter> _customfilters = new List<CustomFilter>();

        #endregion

        #region Constructor
        public FilterDialect()
        { }
        #endregion

        #region Custom Filter
        public List<CustomFilter> Filters
        {
            get { return _customfilters; }
            set { _customfilters = value; }
        }

        #endregion
    }

    public class CustomFilter
    {
        #region Constructors
        public CustomFilter()
        { }

        #endregion
        #region Public Properties

        /// <summary>
        /// Nothing here enforces that FilterId values are unique within a list.
        /// </summary>
        private int _filterId;

        public int FilterId
        {
            get { return _filterId; }
            set { _filterId = value; }
        }

        private string _filterXPath;

        public string FilterXPath
        {
            get { return _filterXPath; }
            set { _filterXPath = value; }
        }
        private string _filterNamespace;

        public string FilterNamespace
        {
            get { return _filterNamespace; }
            set { _filterNamespace = value; }
        }
        /// <summary>
        /// The namespace and its alias are stored separately, and nothing checks that both are set
        /// together.
        /// </summary>
        private string _filterNamespaceAlias;

        public string FilterNamespaceAlias
        {
            get { return _filterNamespaceAlias; }
            set { _filterNamespaceAlias = value; }
        }

        #endregion
    }
}
