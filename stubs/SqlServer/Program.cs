// Starts the SQL Server stand-in: SqlServer.exe <port> <database file> <schema file>. A database
// file that does not exist yet is created from the schema file.
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
