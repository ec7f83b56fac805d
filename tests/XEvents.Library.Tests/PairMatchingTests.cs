/*
 * Tests the pair matching target read from the sample session through StandIn. The first test
 * checks its counts, the two orphaned events with their payload items, and the table built from
 * them. The second edits the sample state before loading to show how columns are merged and filled
 * when events carry different items.
 */
namespace XEvents.Library.Tests
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Xml.Linq;
    using XEvents.Library.Targets;
    using Xunit;

    public class PairMatchingTests
    {
        [Fact]
        public void PairMatchingTargetGivesItsCountsAndOrphanedEvents()
        {
            Target_PairMatching target = (Target_PairMatching)StandIn.GetTarget("pair_matching");

            // The order is Truncated, OrphanCount, MatchedCount, MemoryPressureDroppedCount.
            Assert.Equal(new[] { 0, 2, 6, 1 }, new[] { target.Truncated, target.OrphanCount, target.MatchedCount, target.MemoryPressureDroppedCount });
            Assert.Equal(new[] { "2026-11-02T09:15:04.210Z", "2026-11-02T09:15:05.877Z" }, target.Events.Select(e => e.Timestamp));
            Assert.Equal(new[] { "resource_type=5/OBJECT", "mode=3/S", "database_id=2/", "database_id=5/", "session_id=53/" },
                target.Events[0].EventPayloadItemCollection.Select(i => i.Name + "=" + i.Value + "/" + i.Text));

            DataTable table = target.GetEventsAsDataTable();
            // Here the payload columns follow the order of the items, not the alphabet, and the
            // two database_id items share one column.
            Assert.Equal("Id|Name|Package|Version|TimeStamp|resource_type|mode|database_id|session_id", string.Join("|", from DataColumn c in table.Columns select c.ColumnName));
            // These rows hold each item's Value, so mode is 3, not S as in the file target's
            // table. database_id is 5, the value of the second item with that name.
            Assert.Equal(new[]
            {
                "46|lock_acquired|sqlserver|1|2026-11-02T09:15:04.210Z|5|3|5|53",
                "46|lock_acquired|sqlserver|1|2026-11-02T09:15:05.877Z|7|8|5|57"
            }, from DataRow r in table.Rows select string.Join("|", r.ItemArray));
        }

        [Fact]
        public void TableColumnsComeFromEveryEventsItems()
        {
            // The second event loses its data item database_id and its action session_id.
            Target_PairMatching target = (Target_PairMatching)StandIn.GetTarget("pair_matching", state =>
            {
                // The second event is picked from inside PairingTarget, which is where the
                // target's orphaned events are read.
                XElement second = state.Descendants("PairingTarget").Single().Elements("event").ElementAt(1);
                second.Elements("data").Single(d => (string)d.Attribute("name") == "database_id").Remove();
                second.Elements("action").Single(d => (string)d.Attribute("name") == "session_id").Remove();
            });
            DataTable table = target.GetEventsAsDataTable();

            // A data item and an action that share a name make one column, holding the action's value.
            Assert.Single(table.Columns.Cast<DataColumn>(), c => c.ColumnName == "database_id");
            // Row 0 has both database_id items and row 1 only the action, yet both show 5.
            Assert.Equal("5", table.Rows[0]["database_id"]);
            Assert.Equal("5", table.Rows[1]["database_id"]);
            // A column that an event has no item for stays empty.
            Assert.Equal(DBNull.Value, table.Rows[1]["session_id"]);
        }
    }
}
