/*
 * Shows an XML element as a Windows Forms tree node, storing the element in Tag and picking the
 * node's image key from the element's name. Only the name-and-XmlNode constructor assigns images,
 * and the other constructors leave them unset.
 */
using System.Windows.Forms;
using System.Xml;

namespace XEvents.Addin
{
    public class XEventTreeNode : TreeNode
    {
        public XEventTreeNode()
        { }
        public XEventTreeNode(string name)
        {
            this.Text = name;
            this.Name = name;
        }
        public XEventTreeNode(XmlNode xNode)
        {
            base.Tag = xNode;
        }
        public XEventTreeNode(string name,
            XmlNode xNode)
        {
            this.Name = name;
            this.Text = name;
            // Tag must be assigned before the image keys below, because getImageKey casts Tag and
            // reads its Name.
            this.Tag = xNode;
            base.SelectedImageKey = this.getImageKey;
            base.ImageKey = this.getImageKey;
        }

        public string getImageKey
        {
            get
            {
                XmlNode node = (XmlNode)this.Tag;
                switch (node.Name)
                {
                    case "EventSession":
                        // EventSession elements need a SessionState attribute, or Value is read on
                        // null; any value other than "Start" gives the stopped image.
                        if (node.Attributes["SessionState"].Value == "Start")
                        { return "startedSessionImage"; }
                        else
                        { return "stoppedSessionImage"; }
                    case "EventSessionEvent":
                        return "columnImage";
                    case "Action":
                        return "columnImage";
                    case "TargetOption":
                        return "columnImage";
                    case "ArrayOfEventSession":
                        return "SqlServerImage";
                    // Any element name not listed above falls back to the folder image.
                    default:
                        return "folderImage";
                } 
                
            }
        }
    }
}
