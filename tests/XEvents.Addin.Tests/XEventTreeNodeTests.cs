/*
 * Checks that an XEventTreeNode built from an element of session XML takes its image key from the
 * element, with the EventSession key following its SessionState. It also checks that the same key
 * is used when the node is selected and that the element name becomes the node's text.
 */
namespace XEvents.Addin.Tests
{
    using System.Xml;
    using Xunit;

    public class XEventTreeNodeTests
    {
        [Fact]
        public void EachKindOfSessionTreeNodeShowsItsImage()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<ArrayOfEventSession><EventSession SessionState='Start'><EventSessionEvent /><Action />"
                + "<EventSessionTarget><TargetOption /></EventSessionTarget></EventSession><EventSession SessionState='Stop' /></ArrayOfEventSession>");
            string[] expected = { "SqlServerImage", "startedSessionImage", "columnImage", "columnImage", "folderImage", "columnImage", "stoppedSessionImage" };
            XmlNodeList elements = doc.SelectNodes("//*");
            for (int i = 0; i < expected.Length; i++)
            {
                XEventTreeNode node = new XEventTreeNode(elements[i].Name, elements[i]);
                Assert.Equal(expected[i], node.ImageKey);
                Assert.Equal(expected[i], node.SelectedImageKey);
                Assert.Equal(elements[i].Name, node.Text);
            }
        }
    }
}
