namespace XEvents.Library
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// One event read from a target. The targets fill the fields; the read/write properties are
    /// what XmlSerializer writes.
    /// </summary>
    public class FiredEvent
    {
        internal string id;
        internal string name;
        internal string package;
        internal string version;
        internal string timestamp;
        internal EventPayloadItemCollection payloaddata = new EventPayloadItemCollection();

        public string Id { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Package { get { return package; } set { package = value; } }
        public string Version { get { return version; } set { version = value; } }
        public string Timestamp { get { return timestamp; } set { timestamp = value; } }
        public EventPayloadItemCollection EventPayloadItemCollection { get { return payloaddata; } }
    }

    public class FiredEventCollection : Collection<FiredEvent>
    {
        public FiredEventCollection()
        { }
        public FiredEventCollection(IEnumerable<FiredEvent> events) : base(events.ToList())
        { }
    }

    /// <summary>
    /// A data column ("Column") or an action ("Action") of an event, with its value and text.
    /// </summary>
    public class EventPayloadItem
    {
        internal SqlServer server;
        internal string payloaditemtype;
        internal string name;
        internal string package;
        internal string type_name;
        internal string type_package;
        internal string value;
        internal string text;

        /// <summary>
        /// For XmlSerializer only.
        /// </summary>
        public EventPayloadItem()
        { }
        public EventPayloadItem(SqlServer server)
        {
            this.server = server;
        }

        public string Name { get { return name; } set { name = value; } }
        public string Value { get { return value; } set { this.value = value; } }
        public string Text { get { return text; } set { text = value; } }
    }

    public class EventPayloadItemCollection : Collection<EventPayloadItem>
    {
        public EventPayloadItemCollection()
        { }
        public EventPayloadItemCollection(IEnumerable<EventPayloadItem> items) : base(items.ToList())
        { }

        /// <summary>
        /// The first item of that name, or null.
        /// </summary>
        public EventPayloadItem this[string name]
        {
            get { return this.FirstOrDefault(i => i.Name == name); }
        }
    }
}
