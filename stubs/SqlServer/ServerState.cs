// Stand-in for SQL Server's Extended Events state: the catalog views, the running targets'
// target_data and the event files, read from a state file, and the statements that the library
// sends, answered from them. Anything else is an error that quotes the statement.
//
// Event files are the stand-in's plain form of an .xel file: <event> elements one after another,
// each in the XML that SQL Server gives for an event, with no XML declaration.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;

    public class ResultSet
    {
        public string[] Columns;
        public List<object[]> Rows = new List<object[]>();

        public ResultSet(params string[] columns)
        {
            this.Columns = columns;
        }
    }

    /// <summary>
    /// An error that goes back to the client as a TDS ERROR token.
    /// </summary>
    public class StatementException : Exception
    {
        public StatementException(string message) : base(message)
        { }
    }

    public class ServerState
    {
        private const string Quoted = @"N?'((?:[^']|'')*)'";
        private static readonly Regex readFile = new Regex(@"sys\.fn_xe_file_target_read_file\s*\(\s*" + Quoted + @"\s*,\s*" + Quoted + @"\s*,\s*null\s*,\s*null\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex sessionName = new Regex(@"\bs\.name\s*=\s*" + Quoted, RegexOptions.IgnoreCase);
        private static readonly Regex targetName = new Regex(@"\bt\.target_name\s*=\s*" + Quoted, RegexOptions.IgnoreCase);
        private static readonly Regex catalog = new Regex(@"^\s*select\s+(.+?)\s+from\s+(sys\.\w+)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private string folder;
        private Dictionary<string, ResultSet> views = new Dictionary<string, ResultSet>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> targetdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the state file: package elements (name, guid, module_guid), object elements
        /// (name, package) with their column elements (name, column_type), and session elements
        /// (name) with event elements holding action elements, and target elements holding field
        /// elements (name, value) and, for a running target, a target_data element around its XML.
        /// </summary>
        public ServerState(string stateFile)
        {
            this.folder = Path.GetDirectoryName(Path.GetFullPath(stateFile));
            XElement root = XElement.Load(stateFile);
            ResultSet packages = View("sys.dm_xe_packages", "name", "guid", "module_guid");
            ResultSet columns = View("sys.dm_xe_object_columns", "name", "object_name", "object_package_guid", "column_type");
            ResultSet sessions = View("sys.server_event_sessions", "event_session_id", "name");
            ResultSet events = View("sys.server_event_session_events", "event_session_id", "event_id", "package", "name");
            ResultSet actions = View("sys.server_event_session_actions", "event_session_id", "event_id", "package", "name");
            ResultSet targets = View("sys.server_event_session_targets", "event_session_id", "target_id", "package", "name");
            ResultSet fields = View("sys.server_event_session_fields", "event_session_id", "object_id", "name", "value");
            foreach (XElement p in root.Elements("package"))
            {
                packages.Rows.Add(new object[] { (string)p.Attribute("name"), Guid.Parse((string)p.Attribute("guid")), Guid.Parse((string)p.Attribute("module_guid")) });
            }
            foreach (XElement o in root.Elements("object"))
            {
                foreach (XElement c in o.Elements("column"))
                {
                    columns.Rows.Add(new object[] { (string)c.Attribute("name"), (string)o.Attribute("name"), Package((string)o.Attribute("package"))?[1], (string)c.Attribute("column_type") });
                }
            }
            int sessionId = 65536;
            foreach (XElement s in root.Elements("session"))
            {
                sessions.Rows.Add(new object[] { sessionId, (string)s.Attribute("name") });
                int objectId = 0;
                foreach (XElement e in s.Elements("event"))
                {
                    events.Rows.Add(new object[] { sessionId, ++objectId, (string)e.Attribute("package"), (string)e.Attribute("name") });
                    foreach (XElement a in e.Elements("action"))
                    {
                        actions.Rows.Add(new object[] { sessionId, objectId, (string)a.Attribute("package"), (string)a.Attribute("name") });
                    }
                }
                foreach (XElement t in s.Elements("target"))
                {
                    targets.Rows.Add(new object[] { sessionId, ++objectId, (string)t.Attribute("package"), (string)t.Attribute("name") });
                    foreach (XElement f in t.Elements("field"))
                    {
                        fields.Rows.Add(new object[] { sessionId, objectId, (string)f.Attribute("name"), (string)f.Attribute("value") });
                    }
                    XElement data = t.Element("target_data");
                    if (data != null)
                    {
                        this.targetdata[(string)s.Attribute("name") + "/" + (string)t.Attribute("name")] = data.Elements().Single().ToString(SaveOptions.DisableFormatting);
                    }
                }
                sessionId++;
            }
        }

        private ResultSet View(string name, params string[] columns)
        {
            return this.views[name] = new ResultSet(columns);
        }

        /// <summary>
        /// The package's row of sys.dm_xe_packages (name, guid, module_guid), or null.
        /// </summary>
        private object[] Package(string name)
        {
            return this.views["sys.dm_xe_packages"].Rows.FirstOrDefault(p => (string)p[0] == name);
        }

        /// <summary>
        /// Answers one statement; parameters hold sp_executesql's values by name, with their '@'.
        /// </summary>
        public ResultSet Execute(string sql, IDictionary<string, object> parameters)
        {
            Match m = readFile.Match(sql);
            if (m.Success)
            {
                return ReadEventFiles(Unquote(m.Groups[1].Value), Unquote(m.Groups[2].Value));
            }
            Match session = sessionName.Match(sql);
            Match target = targetName.Match(sql);
            if (sql.Contains("sys.dm_xe_session_targets", StringComparison.OrdinalIgnoreCase) && session.Success && target.Success)
            {
                ResultSet result = new ResultSet("target_data");
                string data;
                if (this.targetdata.TryGetValue(Unquote(session.Groups[1].Value) + "/" + Unquote(target.Groups[1].Value), out data))
                {
                    result.Rows.Add(new object[] { data });
                }
                return result;
            }
            object name;
            if (sql.Contains("xp_dirtree", StringComparison.OrdinalIgnoreCase) && parameters.TryGetValue("@session_name", out name))
            {
                return ListFiles((string)name);
            }
            ResultSet view;
            m = catalog.Match(sql);
            if (m.Success && this.views.TryGetValue(m.Groups[2].Value, out view))
            {
                return Select(view, m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray());
            }
            throw new StatementException("The SQL Server stand-in does not answer this statement: " + sql);
        }

        private static string Unquote(string s)
        {
            return s.Replace("''", "'");
        }

        private static ResultSet Select(ResultSet view, string[] columns)
        {
            if (columns.Length == 1 && columns[0] == "*")
            {
                columns = view.Columns;
            }
            int[] ordinals = columns.Select(c => Array.FindIndex(view.Columns, v => string.Equals(v, c, StringComparison.OrdinalIgnoreCase))).ToArray();
            int missing = Array.IndexOf(ordinals, -1);
            if (missing >= 0)
            {
                throw new StatementException("Invalid column name '" + columns[missing] + "'.");
            }
            ResultSet result = new ResultSet(columns);
            result.Rows.AddRange(view.Rows.Select(r => ordinals.Select(o => r[o]).ToArray()));
            return result;
        }

        /// <summary>
        /// A Windows path as the library gives it, on this machine: '\' becomes '/', and a
        /// relative path is taken from the state file's folder.
        /// </summary>
        private string Resolve(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'), this.folder);
        }

        /// <summary>
        /// The files whose names match the pattern's last part ('*': any run of characters, case
        /// ignored), in name order.
        /// </summary>
        private IEnumerable<string> MatchFiles(string pattern)
        {
            string path = Resolve(pattern);
            string directory = Path.GetDirectoryName(path);
            Regex name = new Regex("^" + Regex.Escape(Path.GetFileName(path)).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            if (!Directory.Exists(directory))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.GetFiles(directory).Where(f => name.IsMatch(Path.GetFileName(f))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// sys.fn_xe_file_target_read_file: a row for each event of every matching file, read at
        /// each call. file_offset is where the event starts in its file.
        /// </summary>
        private ResultSet ReadEventFiles(string path, string metadataPath)
        {
            if (!MatchFiles(metadataPath).Any())
            {
                throw new StatementException("The metadata file name '" + metadataPath + "' is invalid: no file matches it.");
            }
            ResultSet result = new ResultSet("module_guid", "package_guid", "object_name", "event_data", "file_name", "file_offset");
            foreach (string file in MatchFiles(path))
            {
                string text = File.ReadAllText(file);
                List<int> lineStarts = new List<int> { 0 };
                lineStarts.AddRange(Enumerable.Range(0, text.Length).Where(i => text[i] == '\n').Select(i => i + 1));
                XElement events = XElement.Parse("<file>\n" + text + "\n</file>", LoadOptions.SetLineInfo);
                foreach (XElement e in events.Elements("event"))
                {
                    IXmlLineInfo at = e;
                    object[] package = Package((string)e.Attribute("package"));
                    result.Rows.Add(new object[] { package?[2], package?[1], (string)e.Attribute("name"), e.ToString(SaveOptions.DisableFormatting), file, (long)(lineStarts[at.LineNumber - 2] + at.LinePosition - 2) });
                }
            }
            return result;
        }

        /// <summary>
        /// Target_File's file list: the entries one level below the folder of the session's
        /// filename field whose last three characters match the filename's, folders first, then
        /// by name, each as its full path.
        /// </summary>
        private ResultSet ListFiles(string session)
        {
            ResultSet result = new ResultSet("Name", "IsFile");
            object[] sessionRow = this.views["sys.server_event_sessions"].Rows.FirstOrDefault(s => (string)s[1] == session);
            object[] targetRow = this.views["sys.server_event_session_targets"].Rows.FirstOrDefault(t => sessionRow != null && t[0].Equals(sessionRow[0]) && (string)t[3] == "asynchronous_file_target");
            object[] field = this.views["sys.server_event_session_fields"].Rows.FirstOrDefault(f => targetRow != null && f[0].Equals(targetRow[0]) && f[1].Equals(targetRow[1]) && (string)f[2] == "filename");
            if (field == null)
            {
                return result;
            }
            string filename = (string)field[3];
            string directory = Resolve(filename.Substring(0, filename.LastIndexOf('\\') + 1));
            string ending = filename.Substring(Math.Max(0, filename.Length - 3));
            if (Directory.Exists(directory))
            {
                result.Rows.AddRange(from entry in Directory.GetFileSystemEntries(directory)
                                     where entry.EndsWith(ending, StringComparison.OrdinalIgnoreCase)
                                     let isFile = File.Exists(entry)
                                     orderby isFile, entry.ToLowerInvariant()
                                     select new object[] { entry, isFile });
            }
            return result;
        }
    }
}
