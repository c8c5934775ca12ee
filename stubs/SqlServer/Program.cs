// Stands in for SQL Server so that the Readiness report library can run here:
// dotnet run --project stubs/SqlServer -- <port> <folder>
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: SqlServer <port> <folder>");
                return;
            }

            using var server = new TdsServer(args[1], port);
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}; databases in {server.Folder}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
