/*
 * Defines an in-memory DataSet with one ENDPOINTS table of two string columns, name and uri. Rows
 * are read through typed, read-only accessors; this class itself adds no rows.
 */
using System.Data;

namespace MinoTia.WSEventing.DTO
{
    /// <summary>
    /// The endpoints that messages are pushed to (wsev.ENDPOINTS): client endpoint name and address.
    /// </summary>
    public class Endpoints : DataSet
    {
        public Endpoints()
        {
            DataSetName = "Endpoints";
            Tables.Add(new ENDPOINTSDataTable());
        }

        public ENDPOINTSDataTable ENDPOINTS
        {
            // The cast cannot fail for a set built by this constructor, which always adds this
            // table.
            get { return (ENDPOINTSDataTable)Tables["ENDPOINTS"]; }
        }

        public class ENDPOINTSDataTable : TypedTable<ENDPOINTSRow>
        {
            public ENDPOINTSDataTable()
                : base("ENDPOINTS", b => new ENDPOINTSRow(b), "name", "uri")
            {
            }
        }

        public class ENDPOINTSRow : TypedRow
        {
            internal ENDPOINTSRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// No setters here: rows are read, not built, through this type.
            /// </summary>
            public string name { get { return Get<string>("name"); } }

            public string uri { get { return Get<string>("uri"); } }
        }
    }
}
