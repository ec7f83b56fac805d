/*
 * Builds the in-memory model of a server's event sessions when constructed. SessionData and
 * MetaData load their views first, then target and field rows are attached to each session.
 * Nothing is reloaded later, so sessions changed on the server afterwards are not seen.
 */
namespace XEvents.Library
{
    using System.Data;
    using System.Linq;
    using Microsoft.SqlServer.Management.Common;

    /// <summary>
    /// A server's Extended Events catalog, read once through its ServerConnection: the sessions
    /// with their targets and target fields, and the package metadata.
    /// </summary>
    public class SqlServer
    {
        private ServerConnection serverconnection;
        internal DataModel.SessionData sessiondata;
        private DataModel.MetaData metadata;
        private EventSessionCollection eventsessions = new EventSessionCollection();

        public SqlServer(ServerConnection serverConnection)
        {
            this.serverconnection = serverConnection;
            this.sessiondata = new DataModel.SessionData(serverConnection);
            this.metadata = new DataModel.MetaData(serverConnection);

            // Both tables are read whole once and then filtered in memory for every session and
            // target. The work therefore grows with sessions times targets plus targets times
            // fields.
            DataRowCollection targets = DataModel.SessionData.Read(serverConnection, "select event_session_id, target_id, package, name from sys.server_event_session_targets");
            DataRowCollection fields = DataModel.SessionData.Read(serverConnection, "select event_session_id, object_id, name, value from sys.server_event_session_fields");
            foreach (DataModel.server_event_session s in this.sessiondata.server_event_sessions)
            {
                EventSession session = new EventSession { name = s.name, server = this };
                foreach (DataRow t in from DataRow r in targets where (int)r["event_session_id"] == s.event_session_id select r)
                {
                    EventSessionTarget target = new EventSessionTarget { parent = session, package = (string)t["package"], name = (string)t["name"] };
                    foreach (DataRow f in from DataRow r in fields where (int)r["event_session_id"] == s.event_session_id && (int)r["object_id"] == (int)t["target_id"] select r)
                    {
                        // value goes through ToString, so a NULL becomes an empty string instead
                        // of failing a cast. A repeated field name makes the keyed Add throw.
                        target.options.Add(new TargetOption { name = (string)f["name"], value = f["value"].ToString() });
                    }
                    // Targets are keyed by name without their package, so two same-named targets
                    // in one session throw ArgumentException here.
                    session.targets.Add(target);
                }
                this.eventsessions.Add(session);
            }
        }

        public ServerConnection ServerConnection { get { return serverconnection; } }
        public DataModel.MetaData MetaData { get { return metadata; } }
        public EventSessionCollection EventSessions { get { return eventsessions; } }
    }
}
