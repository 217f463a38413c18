using System.Xml;

namespace Tools
{
    /// <summary>
    /// An XML element tree whose attributes are read and edited by path; the path "" is the root.
    /// </summary>
    public class XmlObject
    {
        private XmlDocument document = new XmlDocument();

        public XmlObject(string rootName)
        {
            document.AppendChild(document.CreateElement(rootName));
        }

        private XmlElement GetElement(string path)
        {
            return path.Equals("") ? document.DocumentElement : (XmlElement)document.DocumentElement.SelectSingleNode(path);
        }

        /// <summary>
        /// The attribute's value, or "" when the element or the attribute is absent.
        /// </summary>
        public string GetAttribute(string path, string name)
        {
            XmlElement element = GetElement(path);
            return element == null ? "" : element.GetAttribute(XmlConvert.EncodeLocalName(name));
        }

        /// <summary>
        /// Sets the attribute, adding it when absent; false when the element is absent.
        /// </summary>
        public bool EditAttribute(string path, string name, string value)
        {
            XmlElement element = GetElement(path);
            if (element == null) return false;
            element.SetAttribute(XmlConvert.EncodeLocalName(name), value);
            return true;
        }
    }
}
