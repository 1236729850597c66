// SQL Server stand-in: SQL Server can't be had here, so this small program speaks the part of
// SQL Server's TDS 7.4 protocol that System.Data.SqlClient uses, on 127.0.0.1, and runs what it
// receives on SQLite (Mono.Data.Sqlite). The database file is attached under the name wsev.
// Usage: mono SqlServer.exe PORT DATABASE_FILE [SCHEMA_FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.XPath;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// A procedure kept from a CREATE PROCEDURE batch: its parameter names and its body.
    /// </summary>
    public class Procedure
    {
        public List<string> Parameters = new List<string>();
        public string Body;
    }

    /// <summary>
    /// XML_VALUE(xml, xpath): the string value of the XPath in the XML text, or NULL when nothing
    /// matches; what SQL Server's xml value() method gives the procedures.
    /// </summary>
    [SqliteFunction(Name = "XML_VALUE", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class XmlValue : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull)
                return null;
            XPathNavigator nav = new XPathDocument(new StringReader(args[0].ToString())).CreateNavigator();
            XPathNavigator node = nav.SelectSingleNode(args[1].ToString());
            return node == null ? null : node.Value;
        }
    }

    public static class Program
    {
        public static readonly object Lock = new object();
        public static readonly Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        public static string DatabaseFile;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DATABASE_FILE [SCHEMA_FILE]");
                return 2;
            }
            DatabaseFile = Path.GetFullPath(args[1]);
            SqliteFunction.RegisterFunction(typeof(XmlValue));
            if (args.Length > 2)
            {
                using (SqliteConnection cn = OpenDatabase())
                {
                    foreach (string batch in Regex.Split(File.ReadAllText(args[2]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (!TryKeepProcedure(batch) && batch.Trim().Length > 0)
                        {
                            using (SqliteCommand cmd = new SqliteCommand(batch, cn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0] + " with " + DatabaseFile);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(new TdsSession(client).Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// A new SQLite connection with the database file attached as wsev.
        /// </summary>
        public static SqliteConnection OpenDatabase()
        {
            SqliteConnection cn = new SqliteConnection("Data Source=:memory:");
            cn.Open();
            using (SqliteCommand cmd = new SqliteCommand("ATTACH DATABASE @file AS wsev; PRAGMA foreign_keys = ON;", cn))
            {
                cmd.Parameters.AddWithValue("@file", DatabaseFile);
                cmd.ExecuteNonQuery();
            }
            return cn;
        }

        /// <summary>
        /// Keeps a CREATE PROCEDURE batch by name; false for any other batch.
        /// </summary>
        public static bool TryKeepProcedure(string batch)
        {
            Match match = Regex.Match(batch, @"^(?:\s*--[^\n]*\n)*\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!match.Success)
                return false;
            Procedure procedure = new Procedure();
            procedure.Body = match.Groups[3].Value;
            foreach (Match parameter in Regex.Matches(match.Groups[2].Value, @"@(\w+)"))
            {
                procedure.Parameters.Add(parameter.Groups[1].Value);
            }
            lock (Lock)
            {
                Procedures[match.Groups[1].Value.Replace("[", "").Replace("]", "")] = procedure;
            }
            return true;
        }
    }
}
