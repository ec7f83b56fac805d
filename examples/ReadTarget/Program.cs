/*
 * Connects with the connection string in the first argument, finds the named session and target,
 * and prints the target's counts and then its events as a tab-separated table. A file target loads
 * on a background worker, so Main waits for that load to finish before it prints. A pair-matching
 * target's table is read directly. Exit code 2 means wrong arguments, 1 a failed load or a target
 * with no reader, and 0 success.
 */
namespace ReadTarget
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Threading;
    using Microsoft.SqlServer.Management.Common;
    using XEvents.Library;
    using XEvents.Library.Targets;

    /// <summary>
    /// Reads one target of a session and prints its counts and its events as a table.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ReadTarget <connection string> <session> <target>");
                return 2;
            }
            ServerConnection connection = new ServerConnection();
            connection.ConnectionString = args[0];
            SqlServer server = new SqlServer(connection);
            // Building SqlServer reads the whole catalog first. Both indexers are keyed
            // collections, so an unknown session or target name throws KeyNotFoundException. The
            // target key is the name without its package.
            TargetData data = server.EventSessions[args[1]].Targets[args[2]].GetTargetData();

            Target_File file = data as Target_File;
            if (file != null)
            {
                Exception error = null;
                ManualResetEventSlim done = new ManualResetEventSlim();
                // The handler is attached before LoadTargetData starts the worker, so the
                // completion cannot be missed. A console app has no synchronization context, so
                // the handler runs on a pool thread and done.Wait cannot deadlock.
                file.LoadCompleted += (sender, e) =>
                {
                    error = e.Error;
                    done.Set();
                };
                file.LoadTargetData();
                done.Wait();
                if (error != null)
                {
                    Console.Error.WriteLine("The load failed: " + error.Message);
                    return 1;
                }
                Console.WriteLine("Truncated: {0}", file.Truncated);
                Console.WriteLine("BuffersLogged: {0}", file.BuffersLogged);
                Console.WriteLine("BuffersDropped: {0}", file.BuffersDropped);
                Print(file.TargetInfo);
                return 0;
            }
            Target_PairMatching pairs = data as Target_PairMatching;
            if (pairs != null)
            {
                Console.WriteLine("Truncated: {0}", pairs.Truncated);
                Console.WriteLine("OrphanCount: {0}", pairs.OrphanCount);
                Console.WriteLine("MatchedCount: {0}", pairs.MatchedCount);
                Console.WriteLine("MemoryPressureDroppedCount: {0}", pairs.MemoryPressureDroppedCount);
                Print(pairs.GetEventsAsDataTable());
                return 0;
            }
            // This is also reached when GetTargetData returned null, because 'as' on null gives
            // null.
            Console.Error.WriteLine("No reader for the target " + args[2] + ".");
            return 1;
        }

        private static void Print(DataTable table)
        {
            Console.WriteLine(string.Join("\t", from DataColumn c in table.Columns select c.ColumnName));
            foreach (DataRow row in table.Rows)
            {
                // Each value is joined through its ToString, so a DBNull field prints as an empty
                // column.
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }
        }
    }
}
