using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in with the wsev schema on a port of this test run, on a new
    /// database file, and points DBRepository/Connections.xml at it.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        /// <summary>
        /// The port is 20000 plus the process id modulo 20000, so it lies between 20000 and 39999;
        /// for example, process id 45123 gives 25123.
        /// </summary>
        public static readonly int Port = 20000 + Process.GetCurrentProcess().Id % 20000;

        private Process _server;

        public DatabaseFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "DBRepository"));
            // The connection string turns off pooling and enlisting, so each connection is opened
            // fresh and is not enlisted in an ambient transaction.
            File.WriteAllText(Path.Combine(dir, "DBRepository", "Connections.xml"),
                "<MyConnections><MyConnection><ConnectionID>1</ConnectionID><ConnectionString>Data Source=127.0.0.1," + Port
                + ";Initial Catalog=WSEventing;User ID=sa;Password=sa;Enlist=false;Pooling=false</ConnectionString></MyConnection></MyConnections>");
            string database = Path.Combine(Path.GetTempPath(), "wsev-test-" + Port + ".db");
            // Deleting the file means each run starts from an empty database file; the server is
            // then given that file together with Sql/wsev.sql.
            File.Delete(database);
            _server = Process.Start(new ProcessStartInfo("mono", string.Join(" ", Path.Combine(dir, "SqlServer.exe"), Port, database, Path.Combine(dir, "Sql", "wsev.sql")))
            {
                UseShellExecute = false
            });
            // Tries up to 100 times, 100 ms apart, about ten seconds in all; the first successful
            // connection ends the constructor.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The SQL Server stand-in did not start");
        }

        public void Dispose()
        {
            // Kill ends the server at once; the database file stays in the temp folder until the
            // next run on the same port deletes it.
            _server.Kill();
        }
    }

    /// <summary>
    /// Test classes marked Collection("Database") share this one fixture, and xUnit runs the
    /// classes of one collection one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
