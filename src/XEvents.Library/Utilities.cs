namespace XEvents.Library
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    public static class Utilities
    {
        /// <summary>
        /// Writes the object with XmlSerializer straight into a new XmlDocument.
        /// </summary>
        public static XmlDocument GetSerializedXml(Type type, object o)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            XmlDocument doc = new XmlDocument();
            using (XmlWriter writer = doc.CreateNavigator().AppendChild())
            {
                serializer.Serialize(writer, o);
            }
            return doc;
        }
    }
}
