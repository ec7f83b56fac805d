/*
 * Copies Extended Events catalog and metadata views into in-memory lists of small row classes.
 * Each view is read by one query when SessionData or MetaData is constructed. Sessions, events and
 * actions join on event_session_id, and object columns join to packages by matching
 * object_package_guid against a package's guid. fn_xe_file_target_read_file holds one row of the
 * event-file read as a parsed XML document.
 */
namespace XEvents.Library.DataModel
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.SqlServer.Management.Common;

    /// <summary>
    /// One row of sys.fn_xe_file_target_read_file, as SqlCommandStrings.FileTargetData gives it.
    /// </summary>
    public class fn_xe_file_target_read_file
    {
        internal XDocument event_data;

        public fn_xe_file_target_read_file(SqlDataReader dr)
        {
            // Parsing happens at construction, so a NULL event_data column or malformed XML throws
            // here rather than on later use.
            this.event_data = XDocument.Parse(dr.GetString(dr.GetOrdinal("event_data")));
        }
    }

    /// <summary>
    /// The rows of the session catalog views that the targets read.
    /// </summary>
    public class SessionData
    {
        internal List<server_event_session> server_event_sessions;
        internal List<server_event_session_event> server_event_session_events;
        internal List<server_event_session_action> server_event_session_actions;

        /// <summary>
        /// Runs three separate queries on the same connection. The direct casts throw
        /// InvalidCastException if a column comes back NULL.
        /// </summary>
        internal SessionData(ServerConnection connection)
        {
            this.server_event_sessions = (from DataRow r in Read(connection, "select event_session_id, name from sys.server_event_sessions")
                                          select new server_event_session { event_session_id = (int)r["event_session_id"], name = (string)r["name"] }).ToList();
            this.server_event_session_events = (from DataRow r in Read(connection, "select event_session_id, package, name from sys.server_event_session_events")
                                                select new server_event_session_event { event_session_id = (int)r["event_session_id"], package = (string)r["package"], name = (string)r["name"] }).ToList();
            this.server_event_session_actions = (from DataRow r in Read(connection, "select event_session_id, name from sys.server_event_session_actions")
                                                 select new server_event_session_action { event_session_id = (int)r["event_session_id"], name = (string)r["name"] }).ToList();
        }

        /// <summary>
        /// ExecuteWithResults returns a DataSet. Only the first table's rows are used, and any
        /// further result sets are ignored.
        /// </summary>
        internal static DataRowCollection Read(ServerConnection connection, string query)
        {
            return connection.ExecuteWithResults(query).Tables[0].Rows;
        }
    }

    /// <summary>
    /// The rows of the Extended Events metadata views that the targets read.
    /// </summary>
    public class MetaData
    {
        internal List<package> packages;
        internal List<object_column> object_columns;

        /// <summary>
        /// Reuses SessionData.Read. The Guid casts need those columns to arrive as Guid values, not
        /// as strings.
        /// </summary>
        internal MetaData(ServerConnection connection)
        {
            this.packages = (from DataRow r in SessionData.Read(connection, "select name, guid from sys.dm_xe_packages")
                             select new package { name = (string)r["name"], guid = (Guid)r["guid"] }).ToList();
            this.object_columns = (from DataRow r in SessionData.Read(connection, "select object_package_guid, object_name, column_type, name from sys.dm_xe_object_columns")
                                   select new object_column { object_package_guid = (Guid)r["object_package_guid"], object_name = (string)r["object_name"], column_type = (string)r["column_type"], name = (string)r["name"] }).ToList();
        }
    }

    /// <summary>
    /// Each of these classes holds one row of one of the queries above, with only the columns that
    /// query selects. They have no behaviour and are filled with object initializers.
    /// </summary>
    public class server_event_session
    {
        internal int event_session_id;
        internal string name;
    }

    public class server_event_session_event
    {
        internal int event_session_id;
        internal string package;
        internal string name;
    }

    public class server_event_session_action
    {
        internal int event_session_id;
        internal string name;
    }

    public class package
    {
        internal string name;
        internal Guid guid;
    }

    /// <summary>
    /// object_package_guid matches package.guid, and that match ties a column to its package name.
    /// </summary>
    public class object_column
    {
        internal Guid object_package_guid;
        internal string object_name;
        internal string column_type;
        internal string name;
    }
}
