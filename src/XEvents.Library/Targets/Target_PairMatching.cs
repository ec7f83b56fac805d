/*
 * Turns the XML text of a pair-matching target into an object holding the target's counters and
 * its list of fired events, then can flatten those events into a DataTable. GetTargetData is the
 * only way an instance is made, because the constructor is private. It fills the internal fields
 * directly, and the public properties only read them back. GetEventsAsDataTable reads the Events
 * collection that GetTargetData built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using XEvents.Library.Targets;
using System.Data;

namespace XEvents.Library.Targets
{
    public class Target_PairMatching : TargetData
    {


        //Constructs
        private Target_PairMatching(SqlServer server, EventSessionTarget parent) : base(server, parent) { }

        //Props by XML
        internal int truncated;
        /// <summary>
        /// The counters are filled once, from the root element's attributes, in GetTargetData, and
        /// nothing else in this class changes them.
        /// </summary>
        internal int orphancount;
        internal int matchedcount;
        internal int memorypressuredroppedcount;

        //Collection object
        internal FiredEventCollection events;



        //Data load methods
        protected override void LoadData() { }
        /// <summary>
        /// Both overrides do nothing, since all loading happens in GetTargetData.
        /// </summary>
        protected override void InitalizeTarget() { }

        //Properties that return objects

        public int Truncated { get { return truncated; } }
        public int OrphanCount { get { return orphancount; } }
        public int MatchedCount { get { return matchedcount; } }
        public int MemoryPressureDroppedCount { get { return memorypressuredroppedcount; } }
        public FiredEventCollection Events { get { return events; } }

        /// <summary>
        /// Parses the whole string as XML, so text that is not well-formed throws before any object
        /// is built.
        /// </summary>
        internal static TargetData GetTargetData(string data, SqlServer server, EventSessionTarget parent)
        {
            XDocument doc = XDocument.Parse(data);

            // doc.Elements() yields only the single root element, so ElementAt(0) returns the
            // object built from that root.
            return (from e in doc.Elements()
                    select new Target_PairMatching(server, parent)
                    {
                        // The explicit int conversion of an XAttribute throws if the attribute is
                        // missing or is not an integer, so all four counter attributes must be
                        // present.
                        truncated = (int)e.Attribute("truncated"),
                        orphancount = (int)e.Attribute("orphanCount"),
                        matchedcount = (int)e.Attribute("matchedCount"),
                        memorypressuredroppedcount = (int)e.Attribute("memoryPressureDroppedCount"),
                        events = new FiredEventCollection((from fe in e.Elements()
                                                           select new FiredEvent()
                                                           {



                                                               // Every child element of the root becomes one
                                                               // FiredEvent, and its string attributes come back
                                                               // null when absent. Payload items are the event's
                                                               // "data" descendants, marked Column, followed by its
                                                               // "action" descendants, marked Action. Each must
                                                               // have "type", "value" and "text" child elements, or
                                                               // reading them throws.
                                                               name = (string)fe.Attribute("name"),
                                                               package = (string)fe.Attribute("package"),
                                                               id = (string)fe.Attribute("id"),
                                                               version = (string)fe.Attribute("version"),
                                                               timestamp = (string)fe.Attribute("timestamp"),
                                                               payloaddata = new EventPayloadItemCollection
                                                               (fe.Descendants("data").Select(pc => new EventPayloadItem(server) {
                                                                   payloaditemtype = "Column",  
                                                                   name = (string)pc.Attribute("name"),
                                                                   package = (string)pc.Attribute("package"),
                                                                   type_name = (string)pc.Element("type").Attribute("name"),
                                                                   type_package = (string)pc.Element("type").Attribute("package"),
                                                                   value = pc.Element("value").Value,
                                                                   text = pc.Element("text").Value

                                                               }).Union(fe.Descendants("action").Select(pa => new EventPayloadItem(server) {
                                                                   payloaditemtype = "Action",
                                                                   name = (string)pa.Attribute("name"),
                                                                   package = (string)pa.Attribute("package"),
                                                                   type_name = (string)pa.Element("type").Attribute("name"),
                                                                   type_package = (string)pa.Element("type").Attribute("package"),
                                                                   value = pa.Element("value").Value,
                                                                   text = pa.Element("text").Value

                                                               })))

                                                           }))
                    }).ElementAt(0);
        }

        //XML convert to datatable, one column per payload item name
        public DataTable GetEventsAsDataTable()
        {
            // Gathers the distinct payload item names across all events. For example, if one event
            // has cpu and another has reads, both names become columns.
            IEnumerable<string> ColumnNames = Events.SelectMany(t => t.EventPayloadItemCollection, (t, e) => e.Name).Distinct();

            DataTable dt = new DataTable("EventInformation");
            dt.Columns.Add("Id");
            dt.Columns.Add("Name");
            dt.Columns.Add("Package");
            dt.Columns.Add("Version");
            dt.Columns.Add("TimeStamp");
            // These extra columns follow the five fixed ones in the order their names were first
            // met.
            foreach (string s in ColumnNames)
            {
                dt.Columns.Add(s);
            }

            foreach (FiredEvent ev in this.Events)
            {
                // Rows.Add() with no arguments appends an empty row that is already attached to
                // the table, and the assignments below then fill it.
                DataRow r = dt.Rows.Add();
                r["Id"] = ev.Id;
                r["Name"] = ev.Name;
                r["Package"] = ev.Package;
                r["Version"] = ev.Version;
                r["TimeStamp"] = ev.Timestamp;
                // A column whose name this event lacks keeps DBNull. If a name appears both as
                // data and as an action, the action's value is written last and wins.
                foreach (EventPayloadItem i in ev.EventPayloadItemCollection)
                {
                    r[i.Name] = i.Value;
                }
            }




            return dt;

        }

    }
}
