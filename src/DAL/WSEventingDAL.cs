using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MinoTia.WSEventing.Adapters;

namespace MinoTia.WSEventing.DAL
{
    /// <summary>
    /// Reads and writes the typed DataSets of MinoTia.WSEventing.DTO in the database schema wsev.
    /// One instance serves each configuration; its connection string comes from that
    /// configuration's EventingConnectionID in DatasetPath/Connections.xml.
    /// </summary>
    public class WSEventingDAL
    {
        private static Dictionary<string, WSEventingDAL> _instances = new Dictionary<string, WSEventingDAL>();

        private string _connectionString;

        private WSEventingDAL(Configuration configuration)
        {
            _connectionString = MessageUtil.GetConnectionString(
                Path.GetDirectoryName(configuration.FilePath),
                ConfigUtil.GetSetting(configuration, "EventingConnectionID"),
                ConfigUtil.GetSetting(configuration, "DatasetPath", "DBRepository"));
        }

        /// <summary>
        /// The instance of the current service configuration.
        /// </summary>
        public static WSEventingDAL Instance()
        {
            return Instance(null);
        }

        /// <summary>
        /// The instance of the configuration file at the path; null means the current service
        /// configuration.
        /// </summary>
        public static WSEventingDAL Instance(string configurationPath)
        {
            lock (_instances)
            {
                string key = configurationPath ?? "";
                WSEventingDAL dal;
                if (!_instances.TryGetValue(key, out dal))
                {
                    Configuration configuration;
                    if (configurationPath == null)
                    {
                        configuration = Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration();
                    }
                    else
                    {
                        ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                        map.ExeConfigFilename = configurationPath;
                        configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                    }
                    dal = new WSEventingDAL(configuration);
                    _instances.Add(key, dal);
                }
                return dal;
            }
        }

        /// <summary>
        /// Fills each table of T from the table of the same name in schema wsev.
        /// </summary>
        public T GetData<T>() where T : DataSet, new()
        {
            T data = new T();
            using (SqlConnection cn = Open())
            {
                foreach (DataTable table in data.Tables)
                {
                    string columns = string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                    using (SqlCommand cmd = new SqlCommand("SELECT " + columns + " FROM wsev." + table.TableName, cn))
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        Fill(table, reader);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Runs the procedure wsev.[name of P] with the columns of P's first row as parameters, and
        /// fills the tables of T from its result sets in order.
        /// </summary>
        public T GetData<T, P>(P parameters) where T : DataSet, new() where P : DataSet
        {
            T data = new T();
            DataTable table = parameters.Tables[0];
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = new SqlCommand("wsev." + typeof(P).Name, cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                foreach (DataColumn column in table.Columns)
                {
                    cmd.Parameters.AddWithValue("@" + column.ColumnName, table.Rows[0][column]);
                }
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    int index = 0;
                    do
                    {
                        Fill(data.Tables[index++], reader);
                    }
                    while (index < data.Tables.Count && reader.NextResult());
                }
            }
            return data;
        }

        /// <summary>
        /// Writes the added rows (their non-null columns), the changed columns of the modified rows (found by their original
        /// key) and the deleted rows; tables are written parents first, deletes children first.
        /// A value the database gives to an auto increment column is written back into the row.
        /// </summary>
        public void UpdateData<T>(T data) where T : DataSet
        {
            using (SqlConnection cn = Open())
            {
                foreach (DataTable table in data.Tables)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        if (row.RowState == DataRowState.Added)
                            Insert(cn, table, row);
                        else if (row.RowState == DataRowState.Modified)
                            Update(cn, table, row);
                    }
                }
                foreach (DataTable table in data.Tables.Cast<DataTable>().Reverse())
                {
                    foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted))
                    {
                        using (SqlCommand cmd = new SqlCommand("", cn))
                        {
                            cmd.CommandText = "DELETE FROM wsev." + table.TableName + " WHERE " + KeyCondition(table, row, cmd);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            data.AcceptChanges();
        }

        private SqlConnection Open()
        {
            SqlConnection cn = new SqlConnection(_connectionString);
            cn.Open();
            return cn;
        }

        private static void Fill(DataTable table, SqlDataReader reader)
        {
            while (reader.Read())
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.GetValue(i);
                }
                table.Rows.Add(row);
            }
            table.AcceptChanges();
        }

        private static void Insert(SqlConnection cn, DataTable table, DataRow row)
        {
            List<DataColumn> columns = table.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement && row[c] != DBNull.Value).ToList();
            DataColumn identity = table.Columns.Cast<DataColumn>().FirstOrDefault(c => c.AutoIncrement);
            using (SqlCommand cmd = new SqlCommand("", cn))
            {
                cmd.CommandText = "INSERT INTO wsev." + table.TableName + " (" + string.Join(", ", columns.Select(c => c.ColumnName)) + ") VALUES ("
                    + string.Join(", ", columns.Select(c => AddParameter(cmd, row[c]))) + ")"
                    + (identity == null ? "" : "; SELECT SCOPE_IDENTITY()");
                object id = cmd.ExecuteScalar();
                if (identity != null)
                {
                    row[identity] = System.Convert.ToInt32(id);
                }
            }
        }

        private static void Update(SqlConnection cn, DataTable table, DataRow row)
        {
            List<DataColumn> changed = table.Columns.Cast<DataColumn>()
                .Where(c => !Equals(row[c, DataRowVersion.Original], row[c, DataRowVersion.Current])).ToList();
            if (changed.Count == 0)
                return;
            using (SqlCommand cmd = new SqlCommand("", cn))
            {
                cmd.CommandText = "UPDATE wsev." + table.TableName + " SET "
                    + string.Join(", ", changed.Select(c => c.ColumnName + " = " + AddParameter(cmd, row[c])))
                    + " WHERE " + KeyCondition(table, row, cmd);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The condition on the original values of the table's key columns.
        /// </summary>
        private static string KeyCondition(DataTable table, DataRow row, SqlCommand cmd)
        {
            return string.Join(" AND ", table.PrimaryKey.Select(c => c.ColumnName + " = " + AddParameter(cmd, row[c, DataRowVersion.Original])));
        }

        private static string AddParameter(SqlCommand cmd, object value)
        {
            string name = "@p" + cmd.Parameters.Count;
            cmd.Parameters.AddWithValue(name, value);
            return name;
        }
    }
}
