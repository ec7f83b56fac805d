namespace XEvents.Library.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using XEvents.Library.Targets;
    using Xunit;

    public class FileTargetTests
    {
        /// <summary>
        /// The expected header is the five event columns followed by the payload names, which in
        /// this sample run alphabetically.
        /// </summary>
        private const string Columns = "Id|Name|Package|Version|TimeStamp|cpu|database_id|duration|mode|reads|resource_type|session_id|sql_text";
        /// <summary>
        /// These are kept in ascending order, because the loader test sorts what it reads before
        /// comparing.
        /// </summary>
        private static readonly string[] Timestamps = { "2026-11-02T09:15:01.123Z", "2026-11-02T09:15:02.500Z", "2026-11-02T09:16:10.004Z" };

        private static string Join(IEnumerable<object> values)
        {
            return string.Join("|", values);
        }

        /// <summary>
        /// This builds a change for StandIn.GetTarget that sets the value of the one field named
        /// metadatafile in the state XML. Single throws if the sample holds no such field or more
        /// than one.
        /// </summary>
        private static Action<XElement> SetMetadataFile(string value)
        {
            return state => state.Descendants("field").Single(f => (string)f.Attribute("name") == "metadatafile").SetAttributeValue("value", value);
        }

        [Fact]
        public void LoadTargetDataFillsTheCountsAndARowForEachEvent()
        {
            Target_File target = (Target_File)StandIn.GetTarget("asynchronous_file_target");
            List<LoadStatus> statuses = new List<LoadStatus>();
            bool hasData = false;
            // Each status is recorded as it is reported, so the test can check both the order and
            // the absence of any status in between.
            target.StatusChanged += (sender, e) => statuses.Add(target.Status);
            // This notes whether rows already existed when TargetInfoUpdated fired.
            target.TargetInfoUpdated += (sender, e) => hasData = target.TargetInfo.Rows.Count > 0;

            RunWorkerCompletedEventArgs end = StandIn.Load(target);

            Assert.Null(end.Error);
            // The order is Truncated, BuffersLogged, BuffersDropped.
            Assert.Equal(new[] { 0, 12, 3 }, new[] { target.Truncated, target.BuffersLogged, target.BuffersDropped });
            Assert.Equal(Columns, Join(from DataColumn c in target.TargetInfo.Columns select c.ColumnName));
            // In these rows the lock event's database_id is 2, and session_id and sql_text are
            // empty. The table from GetEventsAsDataTable below shows 5, 53 and the statement text
            // for the same events.
            Assert.Equal(new[]
            {
                "60|sql_statement_completed|sqlserver|1|2026-11-02T09:15:01.123Z|16||2104||40|||",
                "46|lock_acquired|sqlserver|1|2026-11-02T09:15:02.500Z||2||S||OBJECT||",
                "60|sql_statement_completed|sqlserver|1|2026-11-02T09:16:10.004Z|0||311||2|||"
            }, from DataRow r in target.TargetInfo.Rows select Join(r.ItemArray));
            Assert.Equal(new[] { LoadStatus.Requesting_Data, LoadStatus.Completed }, statuses);
            Assert.True(hasData);
        }

        [Fact]
        public void MetadataFileOptionIsUsedWhenPresentAndDerivedWhenAbsent()
        {
            // With the metadatafile field removed, the target must work out the metadata file
            // itself, and it still loads all three events.
            Target_File derived = (Target_File)StandIn.GetTarget("asynchronous_file_target",
                state => state.Descendants("field").Where(f => (string)f.Attribute("name") == "metadatafile").Remove());
            Assert.Null(StandIn.Load(derived).Error);
            Assert.Equal(3, derived.TargetInfo.Rows.Count);

            Target_File missing = (Target_File)StandIn.GetTarget("asynchronous_file_target", SetMetadataFile(@"xel\Missing.xem"));
            RunWorkerCompletedEventArgs end = StandIn.Load(missing);
            // The error names the file as a pattern with * before the extension, so the test
            // matches that form, not the option as set.
            Assert.Contains(@"xel\Missing*.xem", end.Error.Message);
            Assert.Empty(missing.TargetInfo.Rows);
        }

        [Fact]
        public void CancelStopsTheLoadBeforeItsFirstRow()
        {
            Target_File target = (Target_File)StandIn.GetTarget("asynchronous_file_target");
            // Cancelling from inside the handler, as soon as Requesting_Data is reported, must end
            // the load before any row is added. The status still reaches Completed.
            target.StatusChanged += (sender, e) =>
            {
                if (target.Status == LoadStatus.Requesting_Data)
                {
                    target.CancelLoad();
                }
            };
            RunWorkerCompletedEventArgs end = StandIn.Load(target);
            Assert.True(end.Cancelled);
            Assert.Empty(target.TargetInfo.Rows);
            Assert.Equal(LoadStatus.Completed, target.Status);
        }

        [Fact]
        public void LoadedEventsComeOutAsXmlAndAsATable()
        {
            Target_File target = (Target_File)StandIn.GetTarget("asynchronous_file_target");
            // This loader is called directly and the results are read right after, so the test
            // relies on it having filled the events by the time it returns.
            target.LoadTargetDataBulk_old();

            XmlDocument xml = target.GetEventXml();
            XmlNodeList events = xml.SelectNodes("/ArrayOfFiredEvent/FiredEvent");
            Assert.Equal(3, events.Count);
            XmlNode lockEvent = events[1];
            Assert.Equal("46|lock_acquired|sqlserver|1|2026-11-02T09:15:02.500Z",
                Join(new[] { "Id", "Name", "Package", "Version", "Timestamp" }.Select(n => lockEvent[n].InnerText)));
            // The lock event has two database_id items, 2 then 5. Text is filled only for
            // resource_type and mode, which carry a text beside their numeric value.
            Assert.Equal(new[] { "resource_type|5|OBJECT", "mode|3|S", "database_id|2|", "database_id|5|", "session_id|53|" },
                from XmlNode i in lockEvent.SelectNodes("EventPayloadItemCollection/EventPayloadItem") select Join(new[] { i["Name"].InnerText, i["Value"].InnerText, i["Text"].InnerText }));

            DataTable table = target.GetEventsAsDataTable();
            Assert.Equal(Columns, Join(from DataColumn c in table.Columns select c.ColumnName));
            Assert.Equal(new[]
            {
                "60|sql_statement_completed|sqlserver|1|2026-11-02T09:15:01.123Z|16||2104||40||53|SELECT name FROM sys.objects",
                "46|lock_acquired|sqlserver|1|2026-11-02T09:15:02.500Z||5||S||OBJECT|53|",
                "60|sql_statement_completed|sqlserver|1|2026-11-02T09:16:10.004Z|0||311||2||57|SELECT 1"
            }, from DataRow r in table.Rows select Join(r.ItemArray));
        }

        [Fact]
        public void OlderLoadersPutTheEventsWhereTheirCodeSays()
        {
            // Each entry gives a loader, whether it is expected to fill Events, and whether it is
            // expected to fill TargetInfo rows. LoadTargetDataAsync runs through Task.Run and
            // fails the test if it takes more than 60 seconds.
            var loaders = new (Action<Target_File> Load, bool Events, bool Rows)[]
            {
                (t => t.LoadTargetDataOld(), true, true),
                (t => t.LoadTargetData2(), false, true),
                (t => t.LoadTargetDataBulk_old(), true, true),
                (t => Assert.True(Task.Run(t.LoadTargetDataAsync).Wait(TimeSpan.FromSeconds(60))), true, true),
                (t => t.ProduceEvents(), true, false)
            };
            foreach (var loader in loaders)
            {
                Target_File target = (Target_File)StandIn.GetTarget("asynchronous_file_target");
                loader.Load(target);
                // Timestamps are sorted before comparing, so the order in which a loader adds
                // events does not matter.
                Assert.Equal(loader.Events ? Timestamps : new string[0], target.Events.Select(e => e.Timestamp).OrderBy(s => s));
                Assert.Equal(loader.Rows ? Timestamps : new string[0], (from DataRow r in target.TargetInfo.Rows select (string)r["TimeStamp"]).OrderBy(s => s));
                Assert.Equal(new[] { 12, 3 }, new[] { target.BuffersLogged, target.BuffersDropped });
                // No loader leaves the table in load mode, where its constraints go unchecked.
                target.TargetInfo.Columns["Id"].AllowDBNull = false;
                Assert.Throws<NoNullAllowedException>(() => target.TargetInfo.Rows.Add());
            }
        }
    }
}
