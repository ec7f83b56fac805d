// Stand-in for SQL Server: starts the TDS listener on 127.0.0.1 over a state file.
namespace SqlServerStandIn
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <state.xml>");
                return 2;
            }
            TdsServer server = new TdsServer(new ServerState(args[1]));
            int port = server.Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
