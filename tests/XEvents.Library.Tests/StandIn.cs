/*
 * GetTarget finds the sample folder by walking up from the test output directory. It copies the
 * sample into a new temporary folder, applies an optional change to the state XML, and starts a
 * TdsServer on a free port. It then connects through SMO's ServerConnection and returns the data
 * of the named target of SampleSession. Load starts the asynchronous load and blocks until
 * LoadCompleted is raised.
 */
namespace XEvents.Library.Tests
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.SqlServer.Management.Common;
    using SqlServerStandIn;
    using XEvents.Library.Targets;
    using Xunit;

    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port over a copy of the sample state.
    /// </summary>
    internal static class StandIn
    {
        internal static TargetData GetTarget(string target, Action<XElement> change = null)
        {
            string sample = AppContext.BaseDirectory;
            // This climbs parent folders until one holds a stubs folder, so the tests find the
            // sample from any output path under the repository.
            while (!Directory.Exists(Path.Combine(sample, "stubs")))
            {
                sample = Path.GetDirectoryName(sample);
            }
            sample = Path.Combine(sample, "stubs", "SqlServer", "sample");
            // Each call gets its own copy of the sample, so a change from one test never reaches
            // the sample files or another test.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "xel"));
            foreach (string file in Directory.GetFiles(Path.Combine(sample, "xel")))
            {
                File.Copy(file, Path.Combine(folder, "xel", Path.GetFileName(file)));
            }
            XElement state = XElement.Load(Path.Combine(sample, "state.xml"));
            change?.Invoke(state);
            state.Save(Path.Combine(folder, "state.xml"));

            // Port 0 lets the system pick a free port, which Start returns for the connection
            // string.
            int port = new TdsServer(new ServerState(Path.Combine(folder, "state.xml"))).Start(0);
            ServerConnection connection = new ServerConnection();
            connection.ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=x;Encrypt=False";
            return new SqlServer(connection).EventSessions["SampleSession"].Targets[target].GetTargetData();
        }

        /// <summary>
        /// Runs LoadTargetData and waits for its end.
        /// </summary>
        internal static RunWorkerCompletedEventArgs Load(TargetData data)
        {
            RunWorkerCompletedEventArgs end = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The handler is attached before LoadTargetData, so a completion raised at once is not
            // missed.
            data.LoadCompleted += (sender, e) =>
            {
                end = e;
                done.Set();
            };
            data.LoadTargetData();
            // The test fails if LoadCompleted has not been raised within 60 seconds; otherwise its
            // arguments are returned.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            return end;
        }
    }
}
