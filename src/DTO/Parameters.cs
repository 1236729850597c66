/*
 * Defines two single-table DataSets that carry the parameters of the stored procedures
 * wsev.GetDelivery and wsev.GetSubscription. Callers fill one row: GetDelivery through
 * NewPARAMETERSRow, the DELIVERY_TO setter and AddPARAMETERSRow, and GetSubscription through
 * AddPARRow with both values at once. Neither table has a key, so nothing stops more than one row
 * being added.
 */
using System.Data;

namespace MinoTia.WSEventing.DTO
{
    /// <summary>
    /// Parameters of the procedure wsev.GetDelivery: the messages of a delivery address, or all
    /// messages for NULL.
    /// </summary>
    public class GetDelivery : DataSet
    {
        public GetDelivery()
        {
            DataSetName = "GetDelivery";
            Tables.Add(new PARAMETERSDataTable());
        }

        public PARAMETERSDataTable PARAMETERS
        {
            get { return (PARAMETERSDataTable)Tables["PARAMETERS"]; }
        }

        public class PARAMETERSDataTable : TypedTable<PARAMETERSRow>
        {
            public PARAMETERSDataTable()
                : base("PARAMETERS", b => new PARAMETERSRow(b), "DELIVERY_TO")
            {
            }

            /// <summary>
            /// The row is detached until AddPARAMETERSRow; leaving DELIVERY_TO unset keeps it
            /// DBNull.
            /// </summary>
            public PARAMETERSRow NewPARAMETERSRow()
            {
                return NewTypedRow();
            }

            public void AddPARAMETERSRow(PARAMETERSRow row)
            {
                Rows.Add(row);
            }
        }

        public class PARAMETERSRow : TypedRow
        {
            internal PARAMETERSRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string DELIVERY_TO { get { return Get<string>("DELIVERY_TO"); } set { Set("DELIVERY_TO", value); } }
        }
    }

    /// <summary>
    /// Parameters of the procedure wsev.GetSubscription: the subscriptions of a custom dialect
    /// whose filter values equal those in the FILTERS XML.
    /// </summary>
    public class GetSubscription : DataSet
    {
        public GetSubscription()
        {
            DataSetName = "GetSubscription";
            Tables.Add(new PARDataTable());
        }

        public PARDataTable PAR
        {
            get { return (PARDataTable)Tables["PAR"]; }
        }

        public class PARDataTable : TypedTable<PARRow>
        {
            public PARDataTable()
                : base("PAR", b => new PARRow(b), "FILTER_DIALECT", "FILTERS")
            {
            }

            /// <summary>
            /// Values go in column order, dialect first and then the FILTERS text, so swapping the
            /// arguments swaps the columns without any error.
            /// </summary>
            public void AddPARRow(string filterDialect, string filters)
            {
                Rows.Add(filterDialect, filters);
            }
        }

        /// <summary>
        /// Has no accessors: a PAR row is only written through AddPARRow.
        /// </summary>
        public class PARRow : TypedRow
        {
            internal PARRow(DataRowBuilder builder)
                : base(builder)
            {
            }
        }
    }
}
