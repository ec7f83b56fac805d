/*
 * Loads the XML file named by the first argument and mirrors its element tree as XEventTreeNodes
 * in a fully expanded TreeView, shown in a window until it is closed. The whole tree is built, and
 * every line printed, before the window opens.
 */
namespace TreeNodeExample
{
    using System;
    using System.Windows.Forms;
    using System.Xml;
    using XEvents.Addin;

    /// <summary>
    /// Shows a session-tree XML file as a tree of XEventTreeNodes, and prints each node's text and
    /// image key, a line a node.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            TreeView tree = new TreeView();
            tree.Dock = DockStyle.Fill;
            tree.Nodes.Add(AddNode(doc.DocumentElement, 0));
            tree.ExpandAll();

            Form form = new Form();
            form.Text = "Session tree";
            form.Controls.Add(tree);
            Application.Run(form);
        }

        private static XEventTreeNode AddNode(XmlElement element, int depth)
        {
            string name = element.HasAttribute("Name") ? element.GetAttribute("Name") : element.Name;
            XEventTreeNode node = new XEventTreeNode(name, element);
            // Each line is printed as its node is created, so lines come out in document order
            // with two spaces per level; for example, depth 2 gives four spaces.
            Console.WriteLine("{0}{1}\t{2}", new string(' ', depth * 2), node.Text, node.ImageKey);
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                {
                    node.Nodes.Add(AddNode((XmlElement)child, depth + 1));
                }
            }
            return node;
        }
    }
}
