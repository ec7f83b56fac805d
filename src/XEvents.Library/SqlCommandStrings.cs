namespace XEvents.Library
{
    /// <summary>
    /// Statements that the targets fill with string.Format.
    /// </summary>
    internal static class SqlCommandStrings
    {
        /// <summary>
        /// {0}: the session name; {1}: the target name without its package. Gives the running
        /// target's target_data XML, or no row when the target isn't running.
        /// </summary>
        internal const string TargetData = @"select cast(t.target_data as nvarchar(max)) as target_data
from sys.dm_xe_sessions s
join sys.dm_xe_session_targets t on s.address = t.event_session_address
where s.name = N'{0}' and t.target_name = N'{1}'";

        /// <summary>
        /// {0}: the event file pattern; {1}: the metadata file pattern. Gives a row for each event
        /// in the files.
        /// </summary>
        internal const string FileTargetData = @"select module_guid, package_guid, object_name, cast(event_data as nvarchar(max)) as event_data, file_name, file_offset
from sys.fn_xe_file_target_read_file(N'{0}', N'{1}', null, null)";
    }
}
