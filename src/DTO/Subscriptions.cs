/*
 * Defines an in-memory DataSet of subscriptions and their filters, joined on IDENTIFIER. The
 * relation makes each filter row depend on a subscription row in the same set: it must be added
 * after its parent and is deleted with it. Filter rows are keyed on the pair (IDENTIFIER,
 * FILTER_ID). CustomSubscriptions keeps this schema for the rows that wsev.GetSubscription
 * returns.
 */
using System;
using System.Data;

namespace MinoTia.WSEventing.DTO
{
    /// <summary>
    /// The stored subscriptions (wsev.SUBSCRIPTIONS) and their filters (wsev.SUBSCRIPTION_FILTERS).
    /// </summary>
    public class Subscriptions : DataSet
    {
        /// <summary>
        /// Used by the constructor, by GetSUBSCRIPTION_FILTERSRows and by the SUBSCRIPTIONSRow
        /// property of a filter row, so all three must use the same name.
        /// </summary>
        private const string RelationName = "SUBSCRIPTIONS_SUBSCRIPTION_FILTERS";

        public Subscriptions()
        {
            DataSetName = "Subscriptions";
            Tables.Add(new SUBSCRIPTIONSDataTable());
            Tables.Add(new SUBSCRIPTION_FILTERSDataTable());
            // Relations.Add also creates a foreign key, whose default rules cascade deletes and
            // IDENTIFIER changes from a subscription to its filter rows, and rejects a filter
            // whose IDENTIFIER has no subscription.
            Relations.Add(RelationName, SUBSCRIPTIONS.Columns["IDENTIFIER"], SUBSCRIPTION_FILTERS.Columns["IDENTIFIER"]);
        }

        public SUBSCRIPTIONSDataTable SUBSCRIPTIONS
        {
            get { return (SUBSCRIPTIONSDataTable)Tables["SUBSCRIPTIONS"]; }
        }

        public SUBSCRIPTION_FILTERSDataTable SUBSCRIPTION_FILTERS
        {
            get { return (SUBSCRIPTION_FILTERSDataTable)Tables["SUBSCRIPTION_FILTERS"]; }
        }

        public class SUBSCRIPTIONSDataTable : TypedTable<SUBSCRIPTIONSRow>
        {
            public SUBSCRIPTIONSDataTable()
                : base("SUBSCRIPTIONS", b => new SUBSCRIPTIONSRow(b), "IDENTIFIER", "SUBSCRIPTION_MANAGER_ENDPOINT", "SUBSCRIPTION_TOPIC",
                      "DELIVERY_MODE", "DELIVERY_TO", "EXPIRES:DateTime", "END_TO", "FILTER_DIALECT")
            {
                // A second subscription with the same IDENTIFIER throws ConstraintException on
                // add.
                SetKey("IDENTIFIER");
            }

            public SUBSCRIPTIONSRow NewSUBSCRIPTIONSRow()
            {
                return NewTypedRow();
            }

            public void AddSUBSCRIPTIONSRow(SUBSCRIPTIONSRow row)
            {
                Rows.Add(row);
            }
        }

        /// <summary>
        /// FILTER_ID is -1 unless set: the id of an XPath filter.
        /// </summary>
        public class SUBSCRIPTION_FILTERSDataTable : TypedTable<SUBSCRIPTION_FILTERSRow>
        {
            public SUBSCRIPTION_FILTERSDataTable()
                : base("SUBSCRIPTION_FILTERS", b => new SUBSCRIPTION_FILTERSRow(b), "IDENTIFIER", "FILTER_XPATH", "FILTER_NS", "FILTER_NS_ALIAS",
                      "FILTER_VALUE", "FILTER_ID:Int32")
            {
                // The default is set before the key, so a filter added without an id gets -1 as
                // its key part.
                Columns["FILTER_ID"].DefaultValue = -1;
                // With FILTER_ID in the key, one subscription can hold many filters only if their
                // ids differ. For subscription A, XPath filters with ids 3 and 7 give keys (A,3)
                // and (A,7), but two rows left at -1 both give (A,-1) and the second add throws.
                SetKey("IDENTIFIER", "FILTER_ID");
            }

            public SUBSCRIPTION_FILTERSRow NewSUBSCRIPTION_FILTERSRow()
            {
                return NewTypedRow();
            }

            public void AddSUBSCRIPTION_FILTERSRow(SUBSCRIPTION_FILTERSRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// Builds, fills and adds a filter row in one call and returns it. The parent must be a
            /// SUBSCRIPTIONS row of this set; setting it copies the parent's IDENTIFIER into the
            /// row.
            /// </summary>
            public SUBSCRIPTION_FILTERSRow AddSUBSCRIPTION_FILTERSRow(SUBSCRIPTIONSRow parent, string xpath, string ns, string alias, string value, int filterId)
            {
                SUBSCRIPTION_FILTERSRow row = NewTypedRow();
                // Done before Rows.Add so that IDENTIFIER is filled when the key and foreign key
                // are checked.
                row.SUBSCRIPTIONSRow = parent;
                row.FILTER_XPATH = xpath;
                row.FILTER_NS = ns;
                row.FILTER_NS_ALIAS = alias;
                row.FILTER_VALUE = value;
                // Pass -1, the column default, for a filter that has no XPath id.
                row.FILTER_ID = filterId;
                Rows.Add(row);
                return row;
            }
        }

        public class SUBSCRIPTIONSRow : TypedRow
        {
            internal SUBSCRIPTIONSRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string IDENTIFIER { get { return Get<string>("IDENTIFIER"); } set { Set("IDENTIFIER", value); } }

            public string SUBSCRIPTION_MANAGER_ENDPOINT { get { return Get<string>("SUBSCRIPTION_MANAGER_ENDPOINT"); } set { Set("SUBSCRIPTION_MANAGER_ENDPOINT", value); } }

            public string SUBSCRIPTION_TOPIC { get { return Get<string>("SUBSCRIPTION_TOPIC"); } set { Set("SUBSCRIPTION_TOPIC", value); } }

            public string DELIVERY_MODE { get { return Get<string>("DELIVERY_MODE"); } set { Set("DELIVERY_MODE", value); } }

            public string DELIVERY_TO { get { return Get<string>("DELIVERY_TO"); } set { Set("DELIVERY_TO", value); } }

            /// <summary>
            /// EXPIRES is a DateTime column; reading an unset value through Get depends on
            /// TypedRow.
            /// </summary>
            public DateTime EXPIRES { get { return Get<DateTime>("EXPIRES"); } set { Set("EXPIRES", value); } }

            public string END_TO { get { return Get<string>("END_TO"); } set { Set("END_TO", value); } }

            public string FILTER_DIALECT { get { return Get<string>("FILTER_DIALECT"); } set { Set("FILTER_DIALECT", value); } }

            public SUBSCRIPTION_FILTERSRow[] GetSUBSCRIPTION_FILTERSRows()
            {
                // Returns this subscription's filter rows, or an empty array when it has none.
                return (SUBSCRIPTION_FILTERSRow[])GetChildRows(RelationName);
            }
        }

        public class SUBSCRIPTION_FILTERSRow : TypedRow
        {
            internal SUBSCRIPTION_FILTERSRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public SUBSCRIPTIONSRow SUBSCRIPTIONSRow
            {
                // Looks the subscription up through the relation by this row's IDENTIFIER; no
                // match gives null.
                get { return (SUBSCRIPTIONSRow)GetParentRow(RelationName); }
                set { SetParentRow(value, Table.ParentRelations[RelationName]); }
            }

            public string FILTER_XPATH { get { return Get<string>("FILTER_XPATH"); } set { Set("FILTER_XPATH", value); } }

            public string FILTER_NS { get { return Get<string>("FILTER_NS"); } set { Set("FILTER_NS", value); } }

            public string FILTER_NS_ALIAS { get { return Get<string>("FILTER_NS_ALIAS"); } set { Set("FILTER_NS_ALIAS", value); } }

            public string FILTER_VALUE { get { return Get<string>("FILTER_VALUE"); } set { Set("FILTER_VALUE", value); } }

            public int FILTER_ID { get { return Get<int>("FILTER_ID"); } set { Set("FILTER_ID", value); } }
        }
    }

    /// <summary>
    /// The subscriptions that the procedure wsev.GetSubscription finds for a custom dialect.
    /// </summary>
    public class CustomSubscriptions : Subscriptions
    {
        public CustomSubscriptions()
        {
            // Only the DataSet name differs from Subscriptions, which changes the root element
            // when the set is written as XML.
            DataSetName = "CustomSubscriptions";
        }
    }
}
