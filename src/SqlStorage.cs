/*
 * Converts WS-Eventing subscriptions and filter dialects between typed DataSet rows and in-memory
 * objects. The rows are read and written through WSEventingDAL.Instance(repositoryPath), and the
 * objects are kept in MemoryStorageAdapter instances. GetStorageFromDatabase copies each
 * repository into memory once per path. StoreToDatabase, ModifyInDatabase and DeleteFromDatabase
 * each build a fresh DataSet whose row states (added, modified or deleted) tell UpdateData what to
 * do. A custom-dialect subscription can only be stored after that load has run for the same path.
 * Database errors reach callers as FaultException carrying just the message text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using MinoTia.WSEventing.DAL;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.Diagnostics;
using MinoTia.WSEventing.DTO;
using System.Xml.XPath;
using System.IO;

namespace MinoTia.WSEventing
{
    public class SqlStorage
    {
        /// <summary>
        /// Repository paths already loaded by GetStorageFromDatabase, shared across the process;
        /// the list itself is the lock object for both the checks and the final Add.
        /// </summary>
        private static List<string> _loadedStorage = new List<string>();

        #region Subscriptions

        /// <summary>
        /// Rebuilds a Subscription from a stored row. For Pull rows DELIVERY_TO stays a plain
        /// string in DeliveryTo. For any other mode it becomes the NotifyTo endpoint address.
        /// END_TO, when set, becomes the EndTo endpoint address.
        /// </summary>
        private static Subscription CreateSubscriptionFromDTO(DTO.Subscriptions.SUBSCRIPTIONSRow row)
        {
            Identifier identifier = new Identifier(row.IDENTIFIER);
            SubscriptionManager subManager = new SubscriptionManager(new Uri(row.SUBSCRIPTION_MANAGER_ENDPOINT), identifier);

            Subscribe subscribe = new Subscribe();

            // A null mode counts as Push, the same default StoreToDatabase writes, so only an
            // explicit Pull keeps DELIVERY_TO as a string; every other mode needs it to parse as
            // an absolute URI.
            subscribe.Delivery.DeliveryMode = row.DELIVERY_MODE ?? "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";

            if (subscribe.Delivery.DeliveryMode != "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull")
                subscribe.Delivery.NotifyTo = new EndpointAddress(new Uri(row.DELIVERY_TO));
            else
                subscribe.Delivery.DeliveryTo = row.DELIVERY_TO;

            if (row.END_TO != null)
                subscribe.EndTo = new EndpointAddress(new Uri(row.END_TO));

            // Any value IsXPathDialect accepts is replaced by the full XPath URI; other dialect
            // strings pass through unchanged.
            subscribe.FilterDialect = Common.WSEventing.IsXPathDialect(row.FILTER_DIALECT) ? "http://www.w3.org/TR/1999/REC-xpath-19991116" : row.FILTER_DIALECT;
            subscribe.Expires = new Expires(row.EXPIRES);

            if (Common.WSEventing.IsXPathDialect(row.FILTER_DIALECT))
            {
                // Each row with an XPath overwrites subscribe.Filter, so with several such rows
                // the last in row order wins. The prefix comes from FILTER_NS_ALIAS, so the XPath
                // must use that same prefix.
                foreach (DTO.Subscriptions.SUBSCRIPTION_FILTERSRow filterRow in row.GetSUBSCRIPTION_FILTERSRows())
                {
                    if (filterRow.FILTER_XPATH != null)
                    {
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(new XmlDocument().NameTable);
                        nsmgr.AddNamespace(filterRow.FILTER_NS_ALIAS, filterRow.FILTER_NS ?? "");

                        subscribe.Filter =
                            new XPathMessageFilter(filterRow.FILTER_XPATH, nsmgr);
                    }
                }
            }
            return new Subscription(subscribe, subManager) { SubscriptionTopic = row.SUBSCRIPTION_TOPIC };
        }
        /// <summary>
        /// Builds the XML passed as a query parameter, with one FILTER element per entry. For
        /// example, {3:"a"} gives
        /// &lt;ROOT&gt;&lt;FILTER&gt;&lt;FILTER_ID&gt;3&lt;/FILTER_ID&gt;&lt;FILTER_VALUE&gt;a&lt;/FILTER_VALUE&gt;&lt;/FILTER&gt;&lt;/ROOT&gt;.
        /// An empty dictionary gives &lt;ROOT&gt;&lt;/ROOT&gt;. Values are escaped as XML text.
        /// </summary>
        private static String BuildXmlParameter(Dictionary<Int32, String> filterValues)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("<ROOT>");
            foreach (Int32 key in filterValues.Keys)
            {
                builder.Append("<FILTER><FILTER_ID>" + key + "</FILTER_ID><FILTER_VALUE>" + System.Security.SecurityElement.Escape(filterValues[key]) + "</FILTER_VALUE></FILTER>");
            }
            builder.Append("</ROOT>");
            return builder.ToString();
        }
        /// <summary>
        /// Sends the dialect and the filter values, as the XML from BuildXmlParameter, in one PAR
        /// row to the data layer, which chooses the matching rows. Each returned SUBSCRIPTIONS row
        /// is rebuilt with CreateSubscriptionFromDTO, and an empty result gives an empty list.
        /// </summary>
        public static IList<Subscription> GetCustomFilterSubscriptions(String filterDialect, Dictionary<Int32, String> filterValues, String configuration)
        {

            GetSubscription dto = new GetSubscription();
            dto.PAR.AddPARRow(filterDialect, BuildXmlParameter(filterValues));

            CustomSubscriptions data = WSEventingDAL.Instance(configuration).GetData<CustomSubscriptions, GetSubscription>(dto);

            IList<Subscription> subscriptions = new List<Subscription>(data.SUBSCRIPTIONS.Rows.Count);

            foreach (DTO.Subscriptions.SUBSCRIPTIONSRow subRow in data.SUBSCRIPTIONS.Rows)
            {
                subscriptions.Add(CreateSubscriptionFromDTO(subRow));
            }

            return subscriptions;
        }

        #endregion

        #region FilterDialect

        /// <summary>
        /// Empty CUSTOM_ACTION_ASSEMBLY and CUSTOM_ACTION values become null, so an empty column
        /// and an absent one look alike. Filters keep the order of GetFILTERSRows; StoreToDatabase
        /// pairs subscription values with them by that index.
        /// </summary>
        private static FilterDialect CreateFilterDialectFromDTO(FilterDialects.FILTER_DIALECTRow row)
        {
            FilterDialect dialect = new FilterDialect();
            dialect.Dialect = row.FILTER_DIALECT;
            dialect.CustomActionAssembly = row.CUSTOM_ACTION_ASSEMBLY == "" ? null : row.CUSTOM_ACTION_ASSEMBLY;
            dialect.CustomAction = row.CUSTOM_ACTION == "" ? null : row.CUSTOM_ACTION;
            foreach (FilterDialects.FILTERSRow filterRow in row.GetFILTERSRows())
            {
                CustomFilter filter = new CustomFilter();
                filter.FilterId = filterRow.FILTER_ID;
                filter.FilterXPath = filterRow.FILTER_XPATH;
                filter.FilterNamespace = filterRow.FILTER_NS;
                filter.FilterNamespaceAlias = filterRow.FILTER_NS_ALIAS;
                dialect.Filters.Add(filter);
            }
            return dialect;
        }
        #endregion

        #region SQL Loading
        /// <summary>
        /// Loads one repository's filter dialects and XPath-dialect subscriptions into memory
        /// adapters. The first check skips work cheaply. It is repeated under the lock because
        /// another thread may have finished loading while the database was being read.
        /// </summary>
        public static void GetStorageFromDatabase(string repositoryPath)
        {
            lock (_loadedStorage)
            {
                if (_loadedStorage.Contains(repositoryPath))
                    return;
            }

            // filter dialects
            FilterDialects filterDialects;
            try
            {
                // This read runs outside the lock, so two callers for the same path may both read;
                // only one gets past the recheck below.
                filterDialects = WSEventingDAL.Instance(repositoryPath).GetData<FilterDialects>();
            }
            catch (Exception exc)
            {
                TraceUtil.LogException(exc, "WSEventingDAL.GetData<DTO.FilterDialects>();");
                throw new FaultException(exc.Message);
            }

            lock (_loadedStorage)
            {
                if (_loadedStorage.Contains(repositoryPath))
                    return;

            foreach (FilterDialects.FILTER_DIALECTRow row in filterDialects.FILTER_DIALECT.Rows)
            {
                HybridDictionary dictionary = new HybridDictionary();
                // The name is FilterDialects followed by the path, e.g. FilterDialectsrepo1 for
                // repo1, since + is applied before ??. StoreToDatabase builds the same name, topic
                // and path to read these dialects back.
                dictionary.Add("name", "FilterDialects" + repositoryPath ?? "");
                dictionary.Add("maxsubscriptions", int.MaxValue.ToString());
                dictionary.Add("topic", "FilterDialects");
                MemoryStorageAdapter adapter = new MemoryStorageAdapter(dictionary, repositoryPath);

                FilterDialect dialect = CreateFilterDialectFromDTO(row);


                // Each dialect is keyed by a UniqueId built from its dialect string, with
                // DateTime.MaxValue as its expiry.
                adapter.Create<FilterDialect>(
                        new ResourceDescriptor(new UniqueId(row.FILTER_DIALECT), DateTime.MaxValue),
                        dialect);

            }


            // subscriptions
            DTO.Subscriptions subDTO = new DTO.Subscriptions();
            try
            {
                // Unlike the dialect read, this query runs while the lock is held, so other
                // loading callers wait on it.
                subDTO = WSEventingDAL.Instance(repositoryPath).GetData<DTO.Subscriptions>();
            }
            catch (Exception exc)
            {
                throw new FaultException(exc.Message);
            }

            foreach (DTO.Subscriptions.SUBSCRIPTIONSRow subRow in subDTO.SUBSCRIPTIONS.Rows)
            {
                // Only XPath-dialect subscriptions go into memory; rows with custom dialects stay
                // in the database and are reached through GetCustomFilterSubscriptions.
                if (Common.WSEventing.IsXPathDialect(subRow.FILTER_DIALECT))
                {

                    Identifier identifier = new Identifier(subRow.IDENTIFIER);

                    Expires expires = new Expires(subRow.EXPIRES);

                    ResourceDescriptor rd = new ResourceDescriptor(identifier.Value, expires.Value);

                    Subscription subscription = CreateSubscriptionFromDTO(subRow);

                    HybridDictionary dictionary = new HybridDictionary();
                    // Subscriptions use the bare repository path as name and Topic.Value as topic,
                    // unlike the FilterDialects store above.
                    dictionary.Add("name", repositoryPath);
                    dictionary.Add("maxsubscriptions", int.MaxValue.ToString());
                    dictionary.Add("topic", Topic.Value);
                    MemoryStorageAdapter adapter = new MemoryStorageAdapter(dictionary, repositoryPath);

                    adapter.Create<Subscription>(rd, subscription);
                }

            }
            // The path is marked as loaded once every row is copied. If a step above throws, a
            // later call loads it again.
            _loadedStorage.Add(repositoryPath);
        }
        }
        #endregion

        #region StoreToDatabase
        /// <summary>
        /// Inserts one new subscription: a SUBSCRIPTIONS row plus its filter rows, all still in the
        /// Added state when handed to UpdateData. Identifier and topic come from rd; expiry and
        /// everything else come from the subscription.
        /// </summary>
        public static void StoreToDatabase(ResourceDescriptor rd, Subscription subscription, string repositoryPath)
        {
            DTO.Subscriptions dto = new DTO.Subscriptions();

            DTO.Subscriptions.SUBSCRIPTIONSRow subscriptionsRow = dto.SUBSCRIPTIONS.NewSUBSCRIPTIONSRow();

            subscriptionsRow.IDENTIFIER = rd.Id.ToString();
            subscriptionsRow.SUBSCRIPTION_MANAGER_ENDPOINT = subscription.Manager.EndpointAddress.Uri.ToString();
            subscriptionsRow.SUBSCRIPTION_TOPIC = rd.Topic;
            subscriptionsRow.DELIVERY_MODE = subscription.Delivery.DeliveryMode ?? "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";
            // The test uses the raw mode, so a null mode (saved as Push above) takes the NotifyTo
            // branch, and NotifyTo must then be set.
            subscriptionsRow.DELIVERY_TO =
                subscription.Delivery.DeliveryMode == "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull" ? subscription.Delivery.DeliveryTo :
                    subscription.Delivery.NotifyTo.Uri.ToString();

            subscriptionsRow.EXPIRES = subscription.Expires;

            if (subscription.EndTo != null)
                subscriptionsRow.END_TO = subscription.EndTo.Uri.ToString();

            // A null or empty dialect defaults to the XPath URI. Any XPath dialect is then stored
            // under the short name XPathDialect.
            subscriptionsRow.FILTER_DIALECT = (subscription.FilterDialect ?? "") == "" ? "http://www.w3.org/TR/1999/REC-xpath-19991116" : subscription.FilterDialect;
            if (Common.WSEventing.IsXPathDialect(subscriptionsRow.FILTER_DIALECT))
            {
                subscriptionsRow.FILTER_DIALECT = "XPathDialect";
            }

            dto.SUBSCRIPTIONS.AddSUBSCRIPTIONSRow(subscriptionsRow);

            if (Common.WSEventing.IsXPathDialect(subscriptionsRow.FILTER_DIALECT))
            {
                if (subscription.Filter != null)
                {
                    // One row holds the XPath and the namespace bound to prefix nsmgr in the
                    // filter's own namespace manager, with a null value and id -1. If nsmgr is
                    // unbound, LookupNamespace returns null and null is stored.
                    dto.SUBSCRIPTION_FILTERS.AddSUBSCRIPTION_FILTERSRow(
                        subscriptionsRow,
                        subscription.Filter.XPath,
                        subscription.Filter.Namespaces.LookupNamespace("nsmgr"),
                        "nsmgr",
                        null,
                        -1);
                }
            }
            else
            {
                // The dialect's filter list comes from the in-memory copy made by
                // GetStorageFromDatabase for this path, matched by exact, case-sensitive string
                // equality.
                FilterDialect dialect = null;

                HybridDictionary dictionary = new HybridDictionary();
                dictionary.Add("name", "FilterDialects" + repositoryPath ?? "");
                dictionary.Add("maxsubscriptions", int.MaxValue.ToString());
                dictionary.Add("topic", "FilterDialects");

                MemoryStorageAdapter adapter = new MemoryStorageAdapter(dictionary, repositoryPath);
                IList<FilterDialect> dialects = adapter.Get<FilterDialect>("FilterDialects");
                foreach (FilterDialect d in dialects)
                {
                    if (d.Dialect == subscription.FilterDialect)
                    {
                        dialect = d;
                        break;
                    }
                }

                // For a dialect with filters 3 and 7, the values a, b, c fail this check and throw
                // before anything reaches the database.
                if (dialect.Filters.Count != subscription.CustomFilters.Count)
                {
                    throw new ArgumentOutOfRangeException("CustomFilters",
                            "invalid custom filters count: " +
                            subscription.CustomFilters.Count + " ( expected : " +
                            dialect.Filters.Count + " ) ");
                }

                // Values pair with filters by position: values a, b against filter ids 3, 7 give
                // rows (3, a) and (7, b), with XPath, namespace and alias left null.
                for (int i = 0; i < dialect.Filters.Count; i++)
                {
                    dto.SUBSCRIPTION_FILTERS.AddSUBSCRIPTION_FILTERSRow(
                        subscriptionsRow,
                        null,
                        null,
                        null,
                        subscription.CustomFilters[i],
                        dialect.Filters[i].FilterId
                    );
                }
            }

            try
            {
                WSEventingDAL.Instance(repositoryPath).UpdateData<DTO.Subscriptions>(dto);
            }
            catch (Exception exc)
            {
                // The log file lands in the current directory under a fresh Guid name. A failure
                // while writing it is swallowed, so the FaultException below is still the one
                // thrown.
                try
                {
                    File.WriteAllText("log" + Guid.NewGuid() + ".txt",
                        DateTime.Now + "    UpdateData  catch (Exception exc) " + exc.GetType() + " " + exc.Message + " " + exc.StackTrace);
                }
                catch
                {
                }
                throw new FaultException(exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Deletes by identifier alone. AcceptChanges first makes the row Unchanged, so Delete
        /// marks it Deleted and keeps it. Deleting a row still in the Added state would just drop
        /// it, leaving UpdateData nothing to send.
        /// </summary>
        public static void DeleteFromDatabase(string identifier, string repositoryPath)
        {
            DTO.Subscriptions dto = new DTO.Subscriptions();
            DTO.Subscriptions.SUBSCRIPTIONSRow row = dto.SUBSCRIPTIONS.NewSUBSCRIPTIONSRow();
            row.IDENTIFIER = identifier;

            dto.SUBSCRIPTIONS.AddSUBSCRIPTIONSRow(row);
            dto.AcceptChanges();
            row.Delete();

            try
            {
                WSEventingDAL.Instance(repositoryPath).UpdateData<DTO.Subscriptions>(dto);
            }
            catch (Exception exc)
            {
                throw new FaultException(exc.Message);
            }
        }

        #region ModifyInDatabase
        /// <summary>
        /// After AcceptChanges the row holds only IDENTIFIER as its original value. Every
        /// assignment that follows marks it Modified, so UpdateData receives an update rather than
        /// an insert.
        /// </summary>
        public static void ModifyInDatabase(ResourceDescriptor rd, Subscription subscription, string repositoryPath)
        {
            DTO.Subscriptions dto = new DTO.Subscriptions();
            DTO.Subscriptions.SUBSCRIPTIONSRow row = dto.SUBSCRIPTIONS.NewSUBSCRIPTIONSRow();
            row.IDENTIFIER = rd.Id.ToString();
            dto.SUBSCRIPTIONS.AddSUBSCRIPTIONSRow(row);
            dto.AcceptChanges();

            row.EXPIRES = rd.Expires;
            row.DELIVERY_MODE = subscription.Delivery.DeliveryMode ?? "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";
            // DeliveryTo is used whenever it is set, whatever the mode; only when it is null is
            // the NotifyTo URI stored, and NotifyTo must then be set.
            row.DELIVERY_TO = subscription.Delivery.DeliveryTo ?? subscription.Delivery.NotifyTo.Uri.ToString();
            row.SUBSCRIPTION_MANAGER_ENDPOINT = subscription.Manager.EndpointAddress.Uri.ToString();
            row.SUBSCRIPTION_TOPIC = rd.Topic;

            if (subscription.EndTo != null) row.END_TO = subscription.EndTo.Uri.ToString();

            // The filter row is likewise added, accepted and then filled, so it also goes as a
            // modified row. It carries the same nsmgr alias, null value and -1 id that
            // StoreToDatabase writes for XPath.
            if (subscription.Filter != null)
            {
                DTO.Subscriptions.SUBSCRIPTION_FILTERSRow filter = dto.SUBSCRIPTION_FILTERS.NewSUBSCRIPTION_FILTERSRow();
                filter.SUBSCRIPTIONSRow = row;

                dto.SUBSCRIPTION_FILTERS.AddSUBSCRIPTION_FILTERSRow(filter);
                filter.AcceptChanges();

                filter.FILTER_XPATH = subscription.Filter.XPath;
                filter.FILTER_NS_ALIAS = "nsmgr";
                filter.FILTER_NS = subscription.Filter.Namespaces.LookupNamespace("nsmgr");
                filter.FILTER_VALUE = null;
                filter.FILTER_ID = -1;
            }

            try
            {
                WSEventingDAL.Instance(repositoryPath).UpdateData<DTO.Subscriptions>(dto);
            }
            catch (Exception exc)
            {
                throw new FaultException(exc.Message);
            }
        }
        #endregion

    }
}
