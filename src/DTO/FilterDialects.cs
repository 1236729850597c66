/*
 * Defines an in-memory DataSet of filter dialects and the filters that belong to each, joined on
 * the FILTER_DIALECT column. The relation created in the constructor turns that column into a
 * foreign key, so a filter row must name a dialect already loaded. GetFILTERSRows follows that
 * relation from a dialect to its filters.
 */
using System.Data;

namespace MinoTia.WSEventing.DTO
{
    /// <summary>
    /// The custom filter dialects (wsev.FILTER_DIALECT) and their filters (wsev.FILTERS).
    /// </summary>
    public class FilterDialects : DataSet
    {
        /// <summary>
        /// Shared by the constructor, which creates the relation, and GetFILTERSRows, which follows
        /// it, so the two must stay equal.
        /// </summary>
        private const string RelationName = "FILTER_DIALECT_FILTERS";

        public FilterDialects()
        {
            DataSetName = "FilterDialects";
            Tables.Add(new FILTER_DIALECTDataTable());
            Tables.Add(new FILTERSDataTable());
            // Both tables must be added before this line because the relation takes their columns.
            // Relations.Add also creates a foreign key on FILTERS, so with constraints enforced a
            // filter whose dialect has no FILTER_DIALECT row throws; load dialects before filters.
            Relations.Add(RelationName, FILTER_DIALECT.Columns["FILTER_DIALECT"], FILTERS.Columns["FILTER_DIALECT"]);
        }

        public FILTER_DIALECTDataTable FILTER_DIALECT
        {
            get { return (FILTER_DIALECTDataTable)Tables["FILTER_DIALECT"]; }
        }

        public FILTERSDataTable FILTERS
        {
            get { return (FILTERSDataTable)Tables["FILTERS"]; }
        }

        public class FILTER_DIALECTDataTable : TypedTable<FILTER_DIALECTRow>
        {
            public FILTER_DIALECTDataTable()
                : base("FILTER_DIALECT", b => new FILTER_DIALECTRow(b), "FILTER_DIALECT", "CUSTOM_ACTION_ASSEMBLY", "CUSTOM_ACTION")
            {
                // Keyed on the dialect name, so a second row for the same dialect throws
                // ConstraintException.
                SetKey("FILTER_DIALECT");
            }
        }

        public class FILTERSDataTable : TypedTable<FILTERSRow>
        {
            public FILTERSDataTable()
                : base("FILTERS", b => new FILTERSRow(b), "FILTER_ID:Int32", "FILTER_DIALECT", "FILTER_XPATH", "FILTER_NS", "FILTER_NS_ALIAS")
            {
                // Each filter id may appear only once, whatever its dialect.
                SetKey("FILTER_ID");
            }
        }

        public class FILTER_DIALECTRow : TypedRow
        {
            internal FILTER_DIALECTRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string FILTER_DIALECT { get { return Get<string>("FILTER_DIALECT"); } }

            public string CUSTOM_ACTION_ASSEMBLY { get { return Get<string>("CUSTOM_ACTION_ASSEMBLY"); } }

            public string CUSTOM_ACTION { get { return Get<string>("CUSTOM_ACTION"); } }

            public FILTERSRow[] GetFILTERSRows()
            {
                // Returns the filters whose FILTER_DIALECT equals this row's, or an empty array
                // when there are none.
                return (FILTERSRow[])GetChildRows(RelationName);
            }
        }

        public class FILTERSRow : TypedRow
        {
            internal FILTERSRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int FILTER_ID { get { return Get<int>("FILTER_ID"); } }

            public string FILTER_XPATH { get { return Get<string>("FILTER_XPATH"); } }

            public string FILTER_NS { get { return Get<string>("FILTER_NS"); } }

            public string FILTER_NS_ALIAS { get { return Get<string>("FILTER_NS_ALIAS"); } }
        }
    }
}
