namespace XEvents.Library
{
    using System.Collections.ObjectModel;
    using XEvents.Library.Targets;

    /// <summary>
    /// An event session of the server's catalog, with its targets by name.
    /// </summary>
    public class EventSession
    {
        internal string name;
        internal SqlServer server;
        internal EventSessionTargetCollection targets = new EventSessionTargetCollection();

        public string Name { get { return name; } }
        public SqlServer Server { get { return server; } }
        public EventSessionTargetCollection Targets { get { return targets; } }
    }

    public class EventSessionCollection : KeyedCollection<string, EventSession>
    {
        protected override string GetKeyForItem(EventSession item)
        {
            return item.name;
        }
    }

    /// <summary>
    /// A target of a session. Name is "package.target", such as
    /// package0.asynchronous_file_target; the session's Targets are keyed by the target alone.
    /// </summary>
    public class EventSessionTarget
    {
        internal EventSession parent;
        internal string package;
        internal string name;
        internal TargetOptionCollection options = new TargetOptionCollection();

        public string Name { get { return package + "." + name; } }
        public EventSession Parent { get { return parent; } }
        public TargetOptionCollection Options { get { return options; } }

        /// <summary>
        /// Reads the target's data: a Target_File for an asynchronous_file_target, a
        /// Target_PairMatching for a pair_matching target, null for any other target.
        /// </summary>
        public TargetData GetTargetData()
        {
            switch (this.name)
            {
                case "asynchronous_file_target":
                    return Target_File.GetTargetData(this.parent.Server, this);
                case "pair_matching":
                    string queryStr = string.Format(SqlCommandStrings.TargetData, this.parent.Name, this.name);
                    string targetString = this.parent.Server.ServerConnection.ExecuteScalar(queryStr).ToString();
                    return Target_PairMatching.GetTargetData(targetString, this.parent.Server, this);
                default:
                    return null;
            }
        }
    }

    public class EventSessionTargetCollection : KeyedCollection<string, EventSessionTarget>
    {
        protected override string GetKeyForItem(EventSessionTarget item)
        {
            return item.name;
        }
    }

    /// <summary>
    /// A target field of the session, such as filename.
    /// </summary>
    public class TargetOption
    {
        internal string name;
        internal string value;

        public string Name { get { return name; } }
        public string Value { get { return value; } }
    }

    public class TargetOptionCollection : KeyedCollection<string, TargetOption>
    {
        protected override string GetKeyForItem(TargetOption item)
        {
            return item.name;
        }
    }
}
