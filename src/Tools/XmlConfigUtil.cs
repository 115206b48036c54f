using System.IO;
using System.Xml.Linq;

namespace PlatformNet.Tools
{
    /// <summary>
    /// Reads and fills an XML config file whose root element is config; a key path such as
    /// ("mqtt", "host") is the element config/mqtt/host.
    /// </summary>
    public class XmlConfigUtil
    {
        private readonly string path;

        public XmlConfigUtil(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The text of the element at the key path, or null when the file or the element is absent.
        /// </summary>
        public string Read(params string[] keys)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            XElement element = XDocument.Load(path).Root;
            foreach (string key in keys)
            {
                element = element?.Element(key);
            }
            return element?.Value;
        }

        /// <summary>
        /// Writes the value only where the element is absent, creating the file and its folder when
        /// missing; the file is saved only when something was added.
        /// </summary>
        public void WriteDefault(string value, params string[] keys)
        {
            XDocument doc = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("config"));
            XElement element = doc.Root;
            bool added = false;
            foreach (string key in keys)
            {
                XElement child = element.Element(key);
                if (child == null)
                {
                    child = new XElement(key);
                    element.Add(child);
                    added = true;
                }
                element = child;
            }
            if (!added)
            {
                return;
            }
            element.Value = value;
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            doc.Save(path);
        }
    }
}
