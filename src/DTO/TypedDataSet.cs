using System;
using System.Data;

namespace MinoTia.WSEventing.DTO
{
    /// <summary>
    /// Row of the hand written typed DataSets: a string column reads null for DBNull, and null
    /// writes DBNull.
    /// </summary>
    public class TypedRow : DataRow
    {
        protected internal TypedRow(DataRowBuilder builder)
            : base(builder)
        {
        }

        protected TValue Get<TValue>(string column)
        {
            object value = this[column];
            return value == DBNull.Value ? default(TValue) : (TValue)value;
        }

        protected void Set(string column, object value)
        {
            this[column] = value ?? DBNull.Value;
        }
    }

    /// <summary>
    /// Table of the hand written typed DataSets, whose rows are of type TRow.
    /// </summary>
    public class TypedTable<TRow> : DataTable where TRow : TypedRow
    {
        private Func<DataRowBuilder, TRow> _newRow;

        public TypedTable(string name, Func<DataRowBuilder, TRow> newRow, params string[] columns)
            : base(name)
        {
            _newRow = newRow;
            foreach (string column in columns)
            {
                // "NAME:int" gives an int column, "NAME" a string column.
                string[] parts = column.Split(':');
                Columns.Add(parts[0], parts.Length == 1 ? typeof(string) : Type.GetType("System." + parts[1]));
            }
        }

        public TRow NewTypedRow()
        {
            return (TRow)NewRow();
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return _newRow(builder);
        }

        /// <summary>
        /// Sets the key columns that the DAL updates and deletes rows by.
        /// </summary>
        public void SetKey(params string[] columns)
        {
            PrimaryKey = Array.ConvertAll(columns, c => Columns[c]);
        }
    }
}
