/*
 * Defines an in-memory DataSet of stored messages, with typed read-write row accessors and helpers
 * to create and add rows. MessageGetDeliveryTo reuses the same table and changes only the key,
 * from the message id to the delivery address. New rows are made with NewMESSAGESRow, filled
 * through the setters and only then added, since adding a row checks the key.
 */
using System;
using System.Data;

namespace MinoTia.WSEventing.DTO
{
    /// <summary>
    /// The stored messages (wsev.MESSAGES); PK_MESSAGE is given by the database.
    /// </summary>
    public class Message : DataSet
    {
        public Message()
        {
            DataSetName = "Message";
            Tables.Add(new MESSAGESDataTable());
        }

        public MESSAGESDataTable MESSAGES
        {
            get { return (MESSAGESDataTable)Tables["MESSAGES"]; }
        }

        public class MESSAGESDataTable : TypedTable<MESSAGESRow>
        {
            public MESSAGESDataTable()
                : base("MESSAGES", b => new MESSAGESRow(b), "PK_MESSAGE:Int32", "DELIVERY_TO", "DELIVERY_MODE", "PRIORITY:Byte",
                      "SUBSCRIPTION_TOPIC", "MESSAGE", "CREATED_TIME:DateTime", "LAST_SEND_TIME:DateTime")
            {
                // Rows created locally get a generated PK_MESSAGE from the default seed 0 and step
                // 1, so the first new row holds 0 and the next holds 1 until the stored values
                // replace them.
                Columns["PK_MESSAGE"].AutoIncrement = true;
                SetKey("PK_MESSAGE");
            }

            public MESSAGESRow NewMESSAGESRow()
            {
                // The returned row is detached: it is not in Rows and is not checked against the
                // key until AddMESSAGESRow.
                return NewTypedRow();
            }

            public void AddMESSAGESRow(MESSAGESRow row)
            {
                // A duplicate key value makes Rows.Add throw ConstraintException, and the row
                // stays out of the table.
                Rows.Add(row);
            }
        }

        public class MESSAGESRow : TypedRow
        {
            internal MESSAGESRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int PK_MESSAGE { get { return Get<int>("PK_MESSAGE"); } set { Set("PK_MESSAGE", value); } }

            public string DELIVERY_TO { get { return Get<string>("DELIVERY_TO"); } set { Set("DELIVERY_TO", value); } }

            public string DELIVERY_MODE { get { return Get<string>("DELIVERY_MODE"); } set { Set("DELIVERY_MODE", value); } }

            /// <summary>
            /// Byte column, so a priority must fit in 0 to 255.
            /// </summary>
            public byte PRIORITY { get { return Get<byte>("PRIORITY"); } set { Set("PRIORITY", value); } }

            public string SUBSCRIPTION_TOPIC { get { return Get<string>("SUBSCRIPTION_TOPIC"); } set { Set("SUBSCRIPTION_TOPIC", value); } }

            public string MESSAGE { get { return Get<string>("MESSAGE"); } set { Set("MESSAGE", value); } }

            /// <summary>
            /// Written as DateTime with whatever Kind the caller gives; no conversion is done here.
            /// </summary>
            public DateTime CREATED_TIME { get { return Get<DateTime>("CREATED_TIME"); } set { Set("CREATED_TIME", value); } }

            public DateTime LAST_SEND_TIME { get { return Get<DateTime>("LAST_SEND_TIME"); } set { Set("LAST_SEND_TIME", value); } }
        }
    }

    /// <summary>
    /// The stored messages keyed by their delivery address, so a deleted row removes every
    /// message of that address.
    /// </summary>
    public class MessageGetDeliveryTo : Message
    {
        public MessageGetDeliveryTo()
        {
            // DataSetName also becomes the root element name when the set is written as XML.
            DataSetName = "MessageGetDeliveryTo";
            // Runs after the base constructor has keyed MESSAGES on PK_MESSAGE. With DELIVERY_TO
            // as the key, two messages for the same address cannot sit in this table together.
            MESSAGES.SetKey("DELIVERY_TO");
        }
    }
}
