/*
 * Reads the events a session's file target has written, using a query built from
 * SqlCommandStrings.FileTargetData with wildcard file patterns. Each returned row's event XML
 * becomes rows of the targetinfo table and, for some loaders, FiredEvent objects in Events.
 * InitalizeTarget builds the table's columns: five fixed ones, then the session's event columns
 * and actions. It also reads the truncated and buffer counts. LoadData fills the table on the
 * worker and reports progress, while LoadTargetDataAsync runs one producer thread filling a locked
 * queue and two consumers that stage rows in batches of 100 before copying them into targetinfo
 * under a lock.
 */
namespace XEvents.Library.Targets
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Instances come only through GetTargetData, since the constructor is private. All loaders
    /// share the targetinfo table, the Events collection and the three counts below.
    /// </summary>
    public class Target_File : TargetData
    {
        /// <summary>
        /// These counts are parsed from the target's XML by InitalizeTarget and by each LoadTarget
        /// method; they stay 0 until one of those runs.
        /// </summary>
        internal int truncated = 0;
        internal int bufferslogged = 0;
        internal int buffersdropped = 0;
        private DataTable stager;
        private string FileListCommand = @"
declare @filename varchar(1000)
select @filename = cast(f.value as varchar(1000))
from sys.server_event_sessions s
join sys.server_event_session_targets t on s.event_session_id = t.event_session_id
join sys.server_event_session_fields f on t.event_session_id = f.event_session_id 
	and t.target_id = f.object_id
where s.name = @session_name 
  and t.name = 'asynchronous_file_target'
  and f.name = 'filename'

declare @Path nvarchar(255)
declare @Name nvarchar(255)

select @Path = LEFT(@filename, LEN(@filename)-CHARINDEX('\',REVERSE(@filename))+1)
create table #filetmp (Name nvarchar(255) NOT NULL, depth int NOT NULL, IsFile bit NULL ) 
insert #filetmp EXECUTE master.dbo.xp_dirtree @Path, 1, 1 

SELECT
@Path+Name AS [Name],
IsFile AS [IsFile]
FROM
#filetmp
WHERE right(Name, 3) like RIGHT(@filename, 3)
ORDER BY
[IsFile] ASC,[Name] ASC
drop table #filetmp";
        /// <summary>
        /// Filled by ProduceEvents and LoadTargetDataOld, and replaced by LoadTargetDataBulk_old
        /// and ResetData; LoadData, LoadData_verygood and LoadTargetData2 write only to targetinfo.
        /// </summary>
        internal FiredEventCollection events = new FiredEventCollection();
        /// <summary>
        /// Carries events from ProduceEvents to ConsumeEvents; both sides lock on its SyncRoot,
        /// because Queue&lt;T&gt; is not thread-safe on its own.
        /// </summary>
        private Queue<FiredEvent> _queue = new Queue<FiredEvent>();
        /// <summary>
        /// Handles shared by the producer and both consumers, one set per instance; the
        /// manual-reset ones are never reset in this class.
        /// </summary>
        private SyncEvents _syncEvents = new SyncEvents();
        /// <summary>
        /// Guards adds to targetinfo in ProcessEvent and FlushStage, so the two consumer threads
        /// never write the table at the same time.
        /// </summary>
        private object locker = new object();

        private Target_File(SqlServer server, EventSessionTarget parent) : base(server, parent) { }

        /// <summary>
        /// The only way to create this type from outside, as the constructor is private.
        /// </summary>
        internal static TargetData GetTargetData(SqlServer server, EventSessionTarget parent)
        {
            return new Target_File(server, parent);
        }

        /// <summary>
        /// Rebuilds targetinfo and tablecols, then fetches the target's XML with
        /// SqlCommandStrings.TargetData. The query is formatted with the session name and the
        /// second dot-separated part of the target name: "a.b.c" gives "b", and a name without a
        /// dot makes ElementAt throw.
        /// </summary>
        protected override void InitalizeTarget()
        {
            targetinfo = InitializeTable();
            targetinfo.TableName = "EventInformation";
            string queryStr = string.Format(SqlCommandStrings.TargetData, Parent.parent.Name, Parent.Name.Split('.').ElementAt(1));
            string targetString = Parent.Parent.Server.ServerConnection.ExecuteScalar(queryStr).ToString();

            XDocument targetxml = XDocument.Parse(targetString);

            // The XML needs a FileTarget root with a truncated attribute and a Buffers child
            // carrying dropped and logged; the explicit int casts throw if an attribute is missing
            // or not an integer.
            truncated = (int)targetxml.Element("FileTarget").Attribute("truncated");
            buffersdropped = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("dropped");
            bufferslogged = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("logged");
        }

        /// <summary>
        /// Lays out Id, Name, Package, Version and TimeStamp first, then the DataColumns names in
        /// order, and maps each column name to its ordinal in tablecols, which ProcessRow uses to
        /// place values. Columns.Add throws if a DataColumns name exactly repeats one of the five
        /// fixed names.
        /// </summary>
        private DataTable InitializeTable()
        {
            tablecols = new Dictionary<string, int>();
            DataTable table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("Name");
            table.Columns.Add("Package");
            table.Columns.Add("Version");
            table.Columns.Add("TimeStamp");
            foreach (string dc in DataColumns)
            {
                table.Columns.Add(dc);
            }
            foreach (DataColumn dc in table.Columns)
            {
                tablecols.Add(dc.ColumnName, dc.Ordinal);
            }
            return table;
        }

        /// <summary>
        /// Streams rows from the file read query straight into targetinfo, one LoadDataRow per
        /// reader row, with BeginLoadData holding back notifications until the end. A cancel
        /// request on bw stops the read, but the status is still set to Completed.
        /// </summary>
        protected override void LoadData()
        {
            ChangeStatus(LoadStatus.Requesting_Data);
            string s = string.Format(SqlCommandStrings.FileTargetData, FileName, MetaFileName);
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(s, dbConn);
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();
                int ctr = 0;
                targetinfo.BeginLoadData();
                while (dr.Read())
                {
                    if (bw.CancellationPending)
                    {
                        break;
                    }
                    ProcessRow(dr);
                    // Raised only after the first row: ctr is reset to 1, never to 0, so this
                    // branch is not taken again.
                    if (ctr == 0)
                    {
                        TargetInfoChanged();
                    }
                    ctr++;
                    // Progress is measured against a window of 1000 rows, not the total. At ctr 50
                    // it reports 5 and at ctr 1000 it reports 100; then ctr restarts at 1, and the
                    // next report is 5 again at ctr 50.
                    if (ctr % 50 == 0)
                    {
                        bw.ReportProgress((int)(ctr / 1000f * 100f));
                    }
                    if (ctr % 1000 == 0)
                    {
                        ctr = 1;
                    }
                }
                // Also runs after a cancel, so rows read before the break stay in the table.
                targetinfo.EndLoadData();
                dbConn.Close();
                ChangeStatus(LoadStatus.Completed);
            }
        }

        /// <summary>
        /// Builds the value array for one reader row. Each tablecols entry is left-joined to the
        /// event's name/value pairs by lower-cased name, so the attribute timestamp fills the
        /// column TimeStamp. Results are ordered by ordinal, and a column with no match gets an
        /// empty string; names with no column are dropped. InitializeTable sets no primary key, so
        /// LoadDataRow adds a new row each call, and true accepts it at once.
        /// </summary>
        private void ProcessRow(System.Data.SqlClient.SqlDataReader dr)
        {
            
            targetinfo.LoadDataRow(
                (from dc in tablecols
                 join r in GetEventData(new DataModel.fn_xe_file_target_read_file(dr))
                 on dc.Key.ToLower() equals r.Key.ToLower()
                 into data 
                 from a in data.DefaultIfEmpty()
                 select new { dc, a }).OrderBy(c=> c.dc.Value)
                .Select(c => (c.a.Value != null) ? c.a.Value : string.Empty).ToArray(), true);
         }

        /// <summary>
        /// Flattens the row's event elements into name/value pairs: every attribute of each
        /// element, plus each descendant data element's name with its text child, or its value
        /// child when the text is empty. Action elements are not read here. Union drops exact
        /// duplicate pairs, but ToDictionary throws when one name comes with two different values.
        /// A data element without a text child, or without a value child when the text is empty,
        /// throws on .Value.
        /// </summary>
        private Dictionary<string, string> GetEventData(DataModel.fn_xe_file_target_read_file data)
        {
            return (from fe in data.event_data.Elements()
                    from a in fe.Attributes()
                    select new { Name = a.Name.LocalName, Value = a.Value })
                       .Union(from fe in data.event_data.Elements()
                              from pc in fe.Descendants("data")
                              select new
                              {
                                  Name = (string)pc.Attribute("name"),
                                  Value = pc.Element("text").Value == string.Empty ? pc.Element("value").Value : pc.Element("text").Value
                              }).ToDictionary(a => a.Name, a => a.Value);
        }

        /// <summary>
        /// Puts a * before the last dot of the filename option, so C:\x\trace.xel becomes
        /// C:\x\trace*.xel for SqlCommandStrings.FileTargetData; a value without a dot makes
        /// Substring(0, -1) throw.
        /// </summary>
        private string FileName
        {
            get
            {
                string s = Parent.Options["filename"].Value;
                return s.Substring(0, s.LastIndexOf(".")) + "*" + s.Substring(s.LastIndexOf("."));
            }
        }

        private string MetaFileName
        {
            get
            {
                string s;
                if (Parent.Options.Where(p => p.Name == "metadatafile").Count() > 0)
                {
                    s = Parent.Options["metadatafile"].Value;
                }
                else
                {
                    // Starts from FileName, which already holds the '*'. So "C:\x\trace.xel" gives
                    // "C:\x\trace*.XEM" here, and the return below makes it "C:\x\trace**.XEM".
                    s = FileName.Substring(0, FileName.LastIndexOf(".")) + ".XEM";
                }
                // Whichever path was chosen, a * goes before its last dot, so an explicit
                // metadatafile of C:\x\trace.xem becomes C:\x\trace*.xem.
                return s.Substring(0, s.LastIndexOf(".")) + "*" + s.Substring(s.LastIndexOf("."));
            }
        }

        /// <summary>
        /// Collects every non-readonly column of each event in this session, matching the event's
        /// package by name and then its guid with the event name. It adds every action name of the
        /// session, removes duplicates and sorts. The list is rebuilt from Server.sessiondata and
        /// Server.MetaData on each access; InitializeTable and ConsumeEvents must see the same
        /// list, because FlushStage copies rows between their tables by position.
        /// </summary>
        private List<string> DataColumns
        {
            get
            {
                return (from name in (from s in this.Server.sessiondata.server_event_sessions
                                      from e in this.Server.sessiondata.server_event_session_events
                                      from p in this.Server.MetaData.packages
                                      from c in this.Server.MetaData.object_columns
                                      where s.name == this.Parent.Parent.name && e.event_session_id == s.event_session_id && p.name == e.package && c.object_package_guid == p.guid && c.object_name == e.name && c.column_type != "readonly"
                                      select c.name)
                                     .Union(from s in this.Server.sessiondata.server_event_sessions
                                            from a in this.Server.sessiondata.server_event_session_actions
                                            where s.name == this.Parent.Parent.name && a.event_session_id == s.event_session_id
                                            select a.name).Distinct()
                        orderby name
                        select name).ToList();
            }
        }

        /// <summary>
        /// Runs FileListCommand for this session and returns the paths in the query's order, or an
        /// empty list when nothing in the folder matches.
        /// </summary>
        private List<string> GetFileList()
        {
            List<string> filelist = new List<string>();
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(FileListCommand, dbConn) { Parameters = { new System.Data.SqlClient.SqlParameter { ParameterName = "@session_name", Value = Parent.Parent.Name } } };
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();
                while (dr.Read())
                {
                    filelist.Add(dr.GetString(0));
                }
            }
            return filelist;
        }

        #region PublicProperties
        public int Truncated 
        {
            get
            {
                return truncated;
            }
        }
        public int BuffersLogged
        {
            get
            {
                return bufferslogged;
            }
        }
        public int BuffersDropped
        {
            get
            {
                return buffersdropped;
            }
        }
        /// <summary>
        /// Returns the live collection, not a copy; LoadTargetDataBulk_old and ResetData swap in a
        /// new instance, so a reference taken earlier keeps the old contents.
        /// </summary>
        public FiredEventCollection Events
        {
            get
            {
                return events;
            }
        }
        #endregion

        #region PublicMethods
        /// <summary>
        /// Serializes whatever Events holds at the time of the call; after LoadData, which does not
        /// touch Events, that is an earlier load or an empty collection.
        /// </summary>
        public XmlDocument GetEventXml()
        {
            return Utilities.GetSerializedXml(typeof(FiredEventCollection), Events);
        }

        #endregion

        /// <summary>
        /// Copies a FiredEvent into a new targetinfo row: the five header fields, then each payload
        /// item into the column of the same name, using Text when it is non-empty and Value
        /// otherwise. A payload name with no column makes the indexer throw. The add is done under
        /// locker, and AcceptChanges then marks every row in the table unchanged, not just this
        /// one.
        /// </summary>
        private void ProcessEvent(object o)
        {
            DataRow dr = targetinfo.NewRow();
            FiredEvent e = (FiredEvent)o;
            dr["Id"] = e.Id;
            dr["Name"] = e.Name;
            dr["Package"] = e.Package;
            dr["Version"] = e.Version;
            dr["TimeStamp"] = e.Timestamp;
            foreach (EventPayloadItem itm in e.EventPayloadItemCollection)
            {
                if (itm.Text == string.Empty)
                {
                    dr[itm.Name] = itm.Value;
                }
                else
                {
                    dr[itm.Name] = itm.Text;
                }
            }
            lock (locker)
            {
                targetinfo.Rows.Add(dr);
            }

            targetinfo.AcceptChanges();
        }

        /// <summary>
        /// Maps only the first event element of a reader row; a row with none makes ElementAt(0)
        /// throw. Attributes give the header fields, each descendant data element becomes a Column
        /// item, and each action element becomes an Action item. Value and text come from child
        /// elements, and a missing child throws. Union drops items that EventPayloadItem's own
        /// equality counts as equal.
        /// </summary>
        private FiredEvent GetFiredEvent(DataModel.fn_xe_file_target_read_file eventinfo)
        {
            return eventinfo.event_data.Elements().Select(fe => new FiredEvent
            {
                name = (string)fe.Attribute("name"),
                package = (string)fe.Attribute("package"),
                id = (string)fe.Attribute("id"),
                version = (string)fe.Attribute("version"),
                timestamp = (string)fe.Attribute("timestamp"),
                payloaddata = new EventPayloadItemCollection((from pc in fe.Descendants("data")
                                                              select new EventPayloadItem(Server)
                                                              {
                                                                  payloaditemtype = "Column",
                                                                  name = (string)pc.Attribute("name"),
                                                                  package = (string)pc.Attribute("package"),
                                                                  value = pc.Element("value").Value,
                                                                  text = pc.Element("text").Value
                                                              }).Union(from pa in fe.Descendants("action")
                                                                       select new EventPayloadItem(Server)
                                                                       {
                                                                           payloaditemtype = "Action",
                                                                           name = (string)pa.Attribute("name"),
                                                                           package = (string)pa.Attribute("package"),
                                                                           value = pa.Element("value").Value,
                                                                           text = pa.Element("text").Value
                                                                       })
                                                             )
            }).ElementAt(0);
        }

        /// <summary>
        /// Starts over with an empty Events collection and a table rebuilt from the current
        /// DataColumns, so the columns match the session's present events and actions.
        /// </summary>
        protected void ResetData()
        {
            events = new FiredEventCollection();
            targetinfo = InitializeTable();
        }

        /// <summary>
        /// Works in two phases. First it buffers every reader row in rawdata and closes the
        /// connection; then it sets Processing_Data, maps every event element of every row to a
        /// FiredEvent, and adds each to targetinfo through ProcessEvent. Events is not filled.
        /// Progress here is a share of the total: 150 of 600 events reports 25.
        /// </summary>
        protected void LoadData_verygood()
        {
            // Clear removes the rows but keeps the columns, so the layout from InitializeTable
            // stays.
            targetinfo.Clear();

            ChangeStatus(LoadStatus.Requesting_Data);
            string s = string.Format(SqlCommandStrings.FileTargetData, FileName, MetaFileName);
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(s, dbConn);
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();
                List<DataModel.fn_xe_file_target_read_file> rawdata = new List<DataModel.fn_xe_file_target_read_file>();

                int ctr = 0;
                while (dr.Read())
                {
                    // A cancel here only ends the read: the buffered rows are still mapped, but
                    // the processing loop checks the flag again and adds no rows.
                    if (bw.CancellationPending)
                    {
                        break;
                    }
                    rawdata.Add(new DataModel.fn_xe_file_target_read_file(dr));
                    ctr++;

                    if (ctr % 1000 == 0)
                    {
                        ctr = 0;
                    }
                }
                dr.Close();
                dbConn.Close();

                ChangeStatus(LoadStatus.Processing_Data);

                // SelectMany keeps every event element of a row, unlike GetFiredEvent, which takes
                // only the first.
                List<FiredEvent> fragments = rawdata.SelectMany(r => r.event_data.Elements(), (r, fe) => new FiredEvent
                {
                    name = (string)fe.Attribute("name"),
                    package = (string)fe.Attribute("package"),
                    id = (string)fe.Attribute("id"),
                    version = (string)fe.Attribute("version"),
                    timestamp = (string)fe.Attribute("timestamp"),
                    payloaddata = new EventPayloadItemCollection((from pc in fe.Descendants("data")
                                                                  select new EventPayloadItem(Server)
                                                                  {
                                                                      payloaditemtype = "Column",
                                                                      name = (string)pc.Attribute("name"),
                                                                      package = (string)pc.Attribute("package"),
                                                                      value = pc.Element("value").Value,
                                                                      text = pc.Element("text").Value
                                                                  }).Union(from pa in fe.Descendants("action")
                                                                           select new EventPayloadItem(Server)
                                                                           {
                                                                               payloaditemtype = "Action",
                                                                               name = (string)pa.Attribute("name"),
                                                                               package = (string)pa.Attribute("package"),
                                                                               value = pa.Element("value").Value,
                                                                               text = pa.Element("text").Value
                                                                           })
                                                                 )
                }).ToList();

                // Drops the raw rows once mapped, so only fragments is held from here on.
                rawdata = null;
                ctr = 0;
                while (!bw.CancellationPending && ctr < fragments.Count)
                {
                    // The first five events are added with normal notifications, and BeginLoadData
                    // takes effect from the sixth; EndLoadData below runs whatever the count,
                    // including when fewer than six events were read.
                    if (ctr == 5) targetinfo.BeginLoadData();
                    ProcessEvent(fragments[ctr]);
                    ctr++;

                    if (ctr % 50 == 0)
                    {
                        bw.ReportProgress((int)((float)ctr / fragments.Count * 100f));
                    }
                    if (ctr >= fragments.Count)
                    {
                        break;
                    }
                }
                targetinfo.EndLoadData();
                ChangeStatus(LoadStatus.Completed);
            }
        }

        /// <summary>
        /// For each table column, takes the payload item named like the column, using its Text
        /// unless that is empty, and its Value otherwise.
        /// </summary>
        private object[] GetColumnData(FiredEvent fe)
        {
            object[] o = new string[DataColumns.Count];
            foreach (DataColumn col in targetinfo.Columns)
            {
                o[col.Ordinal] = fe.EventPayloadItemCollection[col.ColumnName].Text == string.Empty ? fe.EventPayloadItemCollection[col.ColumnName].Value : fe.EventPayloadItemCollection[col.ColumnName].Text;
            }
            return o;
        }

        /// <summary>
        /// Bundles the wait handles the producer and consumers share. NewItemEvent is auto-reset,
        /// so each Set releases one waiter; ExitThreadEvent and ProducerCompleteEvent are
        /// manual-reset, so once set they stay set and every waiter sees them.
        /// </summary>
        class SyncEvents
        {
            private EventWaitHandle _newItemEvent;
            private EventWaitHandle _exitThreadEvent;
            private EventWaitHandle _producerCompleteEvent;
            private WaitHandle[] _eventArray;

            public SyncEvents()
            {
                _producerCompleteEvent = new ManualResetEvent(false);
                _newItemEvent = new AutoResetEvent(false);
                _exitThreadEvent = new ManualResetEvent(false);
                // The order matters: WaitAny returns the array index of the handle that fired, and
                // ConsumeEvents treats 0 as a new item and 1 as exit.
                _eventArray = new WaitHandle[2];
                _eventArray[0] = _newItemEvent;
                _eventArray[1] = _exitThreadEvent;
            }

            public EventWaitHandle ProducerCompleteEvent
            {
                get { return _producerCompleteEvent; }
            }

            public EventWaitHandle ExitThreadEvent
            {
                get { return _exitThreadEvent; }
            }
            public EventWaitHandle NewItemEvent
            {
                get { return _newItemEvent; }
            }

            public WaitHandle[] EventArray
            {
                get { return _eventArray; }
            }
        }

        /// <summary>
        /// Body of a consumer thread: takes events off _queue and writes each into a private
        /// staging table. It pushes staged rows into targetinfo through FlushStage every 100 rows
        /// and once more at the end. Each consumer owns its own stager, so only the copy into
        /// targetinfo needs locker.
        /// </summary>
        private void ConsumeEvents()
        {
            // This local table hides the stager field. Its columns follow InitializeTable's order,
            // which FlushStage relies on when it copies ItemArray by position.
            DataTable stager = new DataTable("Staging");
            stager.Columns.Add("Id");
            stager.Columns.Add("Name");
            stager.Columns.Add("Package");
            stager.Columns.Add("Version");
            stager.Columns.Add("TimeStamp");
            foreach (string dc in DataColumns)
            {
                stager.Columns.Add(dc);
            }

            int eventCounter = 0;
            // WaitAny returns 1 only when the exit event is set; the loop then goes on until the
            // queue is empty. The new-item event is auto-reset, so each Set releases one waiting
            // consumer, and Sets that come before a consumer waits again leave items queued.
            while (WaitHandle.WaitAny(_syncEvents.EventArray) != 1 || _queue.Count > 0)
            {
                // WaitAny returns index into array of wait
                // handles, indicating which event was signaled
                DataRow dr;
                FiredEvent fe;
                lock (((ICollection)_queue).SyncRoot)
                {
                    // The other consumer may already have taken the item this wake-up was for;
                    // continue goes back to the loop condition and WaitAny, rather than treating
                    // an empty queue as the end.
                    if (!_queue.TryDequeue(out fe))
                    {
                        continue;
                    }
                }

                // Rows.Add() attaches an empty row first and the fields are set afterwards;
                // columns with no payload item stay DBNull.
                dr = stager.Rows.Add();
                dr["Id"] = fe.Id;
                dr["Name"] = fe.Name;
                dr["Package"] = fe.Package;
                dr["Version"] = fe.Version;
                dr["TimeStamp"] = fe.Timestamp;
                foreach (EventPayloadItem itm in fe.EventPayloadItemCollection)
                {
                    // Text wins over Value when it is non-empty, as in ProcessEvent; a payload
                    // name with no column throws here on the consumer thread.
                    if (itm.Text == string.Empty)
                    {
                        dr[itm.Name] = itm.Value;
                    }
                    else
                    {
                        dr[itm.Name] = itm.Text;
                    }
                }

                eventCounter++;
                // If one consumer takes 250 events, it flushes at 100 and 200, and the final
                // FlushStage after the loop moves the last 50.
                if (stager.Rows.Count == 100)
                {
                    FlushStage(stager);
                }
            }
            // Rows still staged when the queue runs dry go in as well.
            FlushStage(stager);
            Console.WriteLine("Consumer Thread: consumed {0} items", eventCounter);
        }

        /// <summary>
        /// Copies each staged row into targetinfo by position under locker, leaving it Added
        /// because fAcceptChanges is false. It then empties the stager outside the lock, which
        /// needs no lock because the stager belongs to one thread.
        /// </summary>
        private void FlushStage(DataTable stager)
        {
            lock (locker)
            {
                foreach (DataRow d in stager.Rows)
                {
                    targetinfo.LoadDataRow(d.ItemArray, false);
                }

            }
            stager.Clear();
        }

        /// <summary>
        /// Body of the producer thread: runs the file read query and maps the first event element
        /// of each row to a FiredEvent. Under the queue's SyncRoot it adds the event to both Events
        /// and _queue, then signals NewItemEvent. Its patterns are built inline, so for a filename
        /// of C:\x\trace.xel the default metadata pattern here is C:\x\trace*.XEM, with one *.
        /// </summary>
        public void ProduceEvents()
        {
            string filepath = Parent.Options["filename"].Value;
            string metapath;

            if (Parent.Options.Where(p => p.Name == "metadatafile").Count() > 0)
            {
                metapath = Parent.Options["metadatafile"].Value;
            }
            else
            {
                metapath = filepath.Substring(0, filepath.LastIndexOf(".")) + ".XEM";
            }
            string fileName = filepath.Substring(0, filepath.LastIndexOf(".")) + "*" + filepath.Substring(filepath.LastIndexOf("."));
            string metaFileName = metapath.Substring(0, metapath.LastIndexOf(".")) + "*" + metapath.Substring(metapath.LastIndexOf("."));

            string s = string.Format(SqlCommandStrings.FileTargetData, fileName, metaFileName);
            int eventCounter = 0;
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(s, dbConn);
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();

                // The outer loop makes one pass: the inner loop drains the reader, then
                // ProducerCompleteEvent is set and the check fails. If either handle is already
                // set, the read is skipped; neither is reset here, so a second call on the same
                // instance reads nothing.
                while (!_syncEvents.ProducerCompleteEvent.WaitOne(0, false) && !_syncEvents.ExitThreadEvent.WaitOne(0, false))
                {
                    while (dr.Read())
                    {
                        DataModel.fn_xe_file_target_read_file data = new DataModel.fn_xe_file_target_read_file(dr);
                        FiredEvent fe = data.event_data.Elements().Select(el => new FiredEvent
                        {
                            name = (string)el.Attribute("name"),
                            package = (string)el.Attribute("package"),
                            id = (string)el.Attribute("id"),
                            version = (string)el.Attribute("version"),
                            timestamp = (string)el.Attribute("timestamp"),
                            payloaddata = new EventPayloadItemCollection((from pc in el.Descendants("data")
                                                                          select new EventPayloadItem(Server)
                                                                          {
                                                                              payloaditemtype = "Column",
                                                                              name = (string)pc.Attribute("name"),
                                                                              package = (string)pc.Attribute("package"),
                                                                              value = pc.Element("value").Value,
                                                                              text = pc.Element("text").Value
                                                                          }).Union(from pa in el.Descendants("action")
                                                                                   select new EventPayloadItem(Server)
                                                                                   {
                                                                                       payloaditemtype = "Action",
                                                                                       name = (string)pa.Attribute("name"),
                                                                                       package = (string)pa.Attribute("package"),
                                                                                       value = pa.Element("value").Value,
                                                                                       text = pa.Element("text").Value
                                                                                   })
                                                                 )
                        }).ElementAt(0);

                        // This is the lock ConsumeEvents takes around TryDequeue, so an enqueue
                        // and a dequeue never overlap.
                        lock (((ICollection)_queue).SyncRoot)
                        {
                            events.Add(fe);
                            _queue.Enqueue(fe);
                            _syncEvents.NewItemEvent.Set();
                            eventCounter++;
                        }

                        // Pauses half a second after every 100th event, so reading 1,000 events
                        // adds five seconds of sleep, during which consumers can drain the queue.
                        if (eventCounter % 100 == 0)
                        {
                            Thread.Sleep(500);
                        }
                    }

                    _syncEvents.ProducerCompleteEvent.Set();
                }
            }
            Console.WriteLine("Producer thread: produced {0} items", eventCounter);
        }

        /// <summary>
        /// Refreshes the counts as InitalizeTarget does but does not rebuild targetinfo, so the
        /// table must already have its InitializeTable columns for FlushStage to load into it. It
        /// starts both consumers before the producer, so both are running before any item is
        /// queued, and blocks until all three threads end.
        /// </summary>
        public void LoadTargetDataAsync()
        {
            string queryStr = string.Format(SqlCommandStrings.TargetData, Parent.parent.Name, Parent.Name.Split('.').ElementAt(1));
            string targetString = Parent.Parent.Server.ServerConnection.ExecuteScalar(queryStr).ToString();

            XDocument targetxml = XDocument.Parse(targetString);

            truncated = (int)targetxml.Element("FileTarget").Attribute("truncated");
            buffersdropped = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("dropped");
            bufferslogged = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("logged");

            // Background threads do not keep the process alive on their own; the producer runs
            // below normal priority and the consumers above it.
            Thread pp = new Thread(new ThreadStart(ProduceEvents));
            pp.IsBackground = true;
            pp.Priority = ThreadPriority.BelowNormal;

            Thread pc1 = new Thread(new ThreadStart(ConsumeEvents));
            pc1.IsBackground = true;
            pc1.Priority = ThreadPriority.AboveNormal;
            Thread pc2 = new Thread(new ThreadStart(ConsumeEvents));
            pc2.IsBackground = true;
            pc2.Priority = ThreadPriority.AboveNormal;

            pc1.Start();
            pc2.Start();

            pp.Start();

            // Wait for threads to finish
            pp.Join();
            // Set only after the producer has finished, so a consumer that finds the queue empty
            // cannot leave while events are still coming.
            _syncEvents.ExitThreadEvent.Set();
            // Each consumer returns only when the exit event is set and the queue is empty.
            pc1.Join();
            pc2.Join();
        }

        /// <summary>
        /// A single-threaded read that adds each row's first event both to targetinfo and to
        /// Events, without BeginLoadData and without taking locker. Its file patterns are built the
        /// same way as in ProduceEvents.
        /// </summary>
        public void LoadTargetDataOld()
        {
            List<string> filelist = GetFileList();
            string queryStr = string.Format(SqlCommandStrings.TargetData, Parent.parent.Name, Parent.Name.Split('.').ElementAt(1));
            string targetString = Parent.Parent.Server.ServerConnection.ExecuteScalar(queryStr).ToString();

            XDocument targetxml = XDocument.Parse(targetString);

            truncated = (int)targetxml.Element("FileTarget").Attribute("truncated");
            buffersdropped = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("dropped");
            bufferslogged = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("logged");


            string filepath = Parent.Options["filename"].Value;
            string metapath;

            if (Parent.Options.Where(p => p.Name == "metadatafile").Count() > 0)
            {
                metapath = Parent.Options["metadatafile"].Value;
            }
            else
            {
                metapath = filepath.Substring(0, filepath.LastIndexOf(".")) + ".XEM";
            }
            string fileName = filepath.Substring(0, filepath.LastIndexOf(".")) + "*" + filepath.Substring(filepath.LastIndexOf("."));
            string metaFileName = metapath.Substring(0, metapath.LastIndexOf(".")) + "*" + metapath.Substring(metapath.LastIndexOf("."));

            string s = string.Format(SqlCommandStrings.FileTargetData, fileName, metaFileName);
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(s, dbConn);
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();
                while (dr.Read())
                {
                    DataModel.fn_xe_file_target_read_file data = new DataModel.fn_xe_file_target_read_file(dr);

                    FiredEvent fe = data.event_data.Elements().Select(el => new FiredEvent
                    {
                        name = (string)el.Attribute("name"),
                        package = (string)el.Attribute("package"),
                        id = (string)el.Attribute("id"),
                        version = (string)el.Attribute("version"),
                        timestamp = (string)el.Attribute("timestamp"),
                        payloaddata = new EventPayloadItemCollection((from pc in el.Descendants("data")
                                                                      select new EventPayloadItem(Server)
                                                                      {
                                                                          payloaditemtype = "Column",
                                                                          name = (string)pc.Attribute("name"),
                                                                          package = (string)pc.Attribute("package"),
                                                                          value = pc.Element("value").Value,
                                                                          text = pc.Element("text").Value
                                                                      }).Union(from pa in el.Descendants("action")
                                                                               select new EventPayloadItem(Server)
                                                                               {
                                                                                   payloaditemtype = "Action",
                                                                                   name = (string)pa.Attribute("name"),
                                                                                   package = (string)pa.Attribute("package"),
                                                                                   value = pa.Element("value").Value,
                                                                                   text = pa.Element("text").Value
                                                                               })
                                                             )
                    }).ElementAt(0);

                    // Rows.Add() leaves the row Added; unlike ProcessEvent, nothing here calls
                    // AcceptChanges.
                    DataRow row = targetinfo.Rows.Add();
                    row["Id"] = fe.Id;
                    row["Name"] = fe.Name;
                    row["Package"] = fe.Package;
                    row["Version"] = fe.Version;
                    row["TimeStamp"] = fe.Timestamp;
                    foreach (EventPayloadItem itm in fe.EventPayloadItemCollection)
                    {
                        if (itm.Text == string.Empty)
                        {
                            row[itm.Name] = itm.Value;
                        }
                        else
                        {
                            row[itm.Name] = itm.Text;
                        }
                    }
                    events.Add(fe);
                }
                dr.Close();
                dbConn.Close();
            }
        }

        /// <summary>
        /// Same read as LoadTargetDataOld, but each row goes through GetFiredEvent and ProcessEvent
        /// inside one BeginLoadData/EndLoadData pair; Events is not touched, and ProcessEvent's
        /// AcceptChanges leaves every row unchanged.
        /// </summary>
        public void LoadTargetData2()
        {
            List<string> filelist = GetFileList();

            string queryStr = string.Format(SqlCommandStrings.TargetData, Parent.parent.Name, Parent.Name.Split('.').ElementAt(1));
            string targetString = Parent.Parent.Server.ServerConnection.ExecuteScalar(queryStr).ToString();

            XDocument targetxml = XDocument.Parse(targetString);

            truncated = (int)targetxml.Element("FileTarget").Attribute("truncated");
            buffersdropped = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("dropped");
            bufferslogged = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("logged");


            string filepath = Parent.Options["filename"].Value;
            string metapath;

            if (Parent.Options.Where(p => p.Name == "metadatafile").Count() > 0)
            {
                metapath = Parent.Options["metadatafile"].Value;
            }
            else
            {
                metapath = filepath.Substring(0, filepath.LastIndexOf(".")) + ".XEM";
            }
            string fileName = filepath.Substring(0, filepath.LastIndexOf(".")) + "*" + filepath.Substring(filepath.LastIndexOf("."));
            string metaFileName = metapath.Substring(0, metapath.LastIndexOf(".")) + "*" + metapath.Substring(metapath.LastIndexOf("."));

            string s = string.Format(SqlCommandStrings.FileTargetData, fileName, metaFileName);
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(s, dbConn);
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();
                targetinfo.BeginLoadData();
                while (dr.Read())
                {
                    DataModel.fn_xe_file_target_read_file data = new DataModel.fn_xe_file_target_read_file(dr);
                    ProcessEvent(GetFiredEvent(data));
                }
                targetinfo.EndLoadData();
            }
        }

        /// <summary>
        /// Buffers all rows and closes the connection, then turns every event element of every row
        /// into a FiredEvent. It replaces Events with them and writes each into targetinfo through
        /// ProcessEvent.
        /// </summary>
        public void LoadTargetDataBulk_old()
        {
            List<string> filelist = GetFileList();

            string queryStr = string.Format(SqlCommandStrings.TargetData, Parent.parent.Name, Parent.Name.Split('.').ElementAt(1));
            string targetString = Parent.Parent.Server.ServerConnection.ExecuteScalar(queryStr).ToString();

            XDocument targetxml = XDocument.Parse(targetString);

            truncated = (int)targetxml.Element("FileTarget").Attribute("truncated");
            buffersdropped = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("dropped");
            bufferslogged = (int)targetxml.Element("FileTarget").Element("Buffers").Attribute("logged");


            string filepath = Parent.Options["filename"].Value;
            string metapath;

            if (Parent.Options.Where(p => p.Name == "metadatafile").Count() > 0)
            {
                metapath = Parent.Options["metadatafile"].Value;
            }
            else
            {
                metapath = filepath.Substring(0, filepath.LastIndexOf(".")) + ".XEM";
            }
            string fileName = filepath.Substring(0, filepath.LastIndexOf(".")) + "*" + filepath.Substring(filepath.LastIndexOf("."));
            string metaFileName = metapath.Substring(0, metapath.LastIndexOf(".")) + "*" + metapath.Substring(metapath.LastIndexOf("."));

            string s = string.Format(SqlCommandStrings.FileTargetData, fileName, metaFileName);
            using (System.Data.SqlClient.SqlConnection dbConn = new System.Data.SqlClient.SqlConnection(Server.ServerConnection.ConnectionString))
            {
                dbConn.Open();
                System.Data.SqlClient.SqlCommand dbComm = new System.Data.SqlClient.SqlCommand(s, dbConn);
                System.Data.SqlClient.SqlDataReader dr = dbComm.ExecuteReader();

                List<DataModel.fn_xe_file_target_read_file> rawdata = new List<DataModel.fn_xe_file_target_read_file>();
                
                while (dr.Read())
                {
                    rawdata.Add(new DataModel.fn_xe_file_target_read_file(dr));
                }
                dr.Close();
                dbConn.Close();

                // A new collection replaces events, so anything loaded earlier is dropped, and
                // callers still holding the old Events reference keep the old contents.
                events = new FiredEventCollection(rawdata.SelectMany(e => e.event_data.Elements(), (e, fe) => new FiredEvent
                           {
                               name = (string)fe.Attribute("name"),
                               package = (string)fe.Attribute("package"),
                               id = (string)fe.Attribute("id"),
                               version = (string)fe.Attribute("version"),
                               timestamp = (string)fe.Attribute("timestamp"),
                               payloaddata = new EventPayloadItemCollection((from pc in fe.Descendants("data")
                                                                             select new EventPayloadItem(Server)
                                                                             {
                                                                                 payloaditemtype = "Column",
                                                                                 name = (string)pc.Attribute("name"),
                                                                                 package = (string)pc.Attribute("package"),
                                                                                 value = pc.Element("value").Value,
                                                                                 text = pc.Element("text").Value
                                                                             }).Union(from pa in fe.Descendants("action")
                                                                                      select new EventPayloadItem(Server)
                                                                                      {
                                                                                          payloaditemtype = "Action",
                                                                                          name = (string)pa.Attribute("name"),
                                                                                          package = (string)pa.Attribute("package"),
                                                                                          value = pa.Element("value").Value,
                                                                                          text = pa.Element("text").Value
                                                                                      })
                                                            )
                           }));

                int ctr = 0;
                foreach (FiredEvent fe in events)
                {
                    // BeginLoadData starts from the second event of each batch. Every 1000 events
                    // EndLoadData closes the batch and the counter restarts, so the next batch
                    // opens again. The last, shorter batch is closed after the loop.
                    if (ctr == 1) targetinfo.BeginLoadData();
                    ProcessEvent(fe);
                    ctr++;
                    if (ctr % 1000 == 0)
                    {
                        targetinfo.EndLoadData();
                        ctr = 0;
                    }
                }
                targetinfo.EndLoadData();
            }
        }

        /// <summary>
        /// Builds a new, detached table from Events rather than copying targetinfo, with
        /// InitializeTable's column order; it holds nothing from LoadData, LoadData_verygood or
        /// LoadTargetData2, which fill only targetinfo.
        /// </summary>
        public DataTable GetEventsAsDataTable()
        {
            DataTable dt = new DataTable("EventInformation");
            dt.Columns.Add("Id");
            dt.Columns.Add("Name");
            dt.Columns.Add("Package");
            dt.Columns.Add("Version");
            dt.Columns.Add("TimeStamp");

            foreach (string dc in DataColumns)
            {
                dt.Columns.Add(dc);
            }

            foreach (FiredEvent fireEvent in Events)
            {
                DataRow dr = dt.Rows.Add();
                dr["Id"] = fireEvent.Id;
                dr["Name"] = fireEvent.Name;
                dr["Package"] = fireEvent.Package;
                dr["Version"] = fireEvent.Version;
                dr["TimeStamp"] = fireEvent.Timestamp;

                foreach (EventPayloadItem itm in fireEvent.EventPayloadItemCollection)
                {
                    // Text is preferred to Value, as in ProcessEvent; a payload name missing from
                    // DataColumns makes the indexer throw.
                    if (itm.Text == string.Empty)
                    {
                        dr[itm.Name] = itm.Value;
                    }
                    else
                    {
                        dr[itm.Name] = itm.Text;
                    }
                }
            }
            return dt;
        }
    }
}
