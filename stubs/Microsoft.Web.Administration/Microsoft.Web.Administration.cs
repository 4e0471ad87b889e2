// Stand-in for Microsoft.Web.Administration, IIS 7's configuration API, which these machines lack
// with IIS itself. It keeps IIS's applicationHost.config as a plain XML file (see StateFile.cs):
// a section's attributes are stored per location path, under <location path="...">, or at the
// top for an empty path. An attribute of an enumeration (errorMode of system.webServer/httpErrors)
// is written by name and read back as its number; unset, it reads 0, its default.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        private Configuration m_appHostConfiguration;

        public Configuration GetApplicationHostConfiguration()
        {
            if (m_appHostConfiguration == null)
                m_appHostConfiguration = new Configuration(StateFile.Load(Configuration.FileName, Configuration.Seed));
            return m_appHostConfiguration;
        }

        /// <summary>Saves the changes made through this manager into applicationHost.config.</summary>
        public void CommitChanges()
        {
            if (m_appHostConfiguration != null)
                m_appHostConfiguration.commit();
        }
    }

    public class Configuration
    {
        internal const string FileName = "applicationHost.config";
        private XDocument m_document;
        private readonly List<Action<XDocument>> m_changes = new List<Action<XDocument>>();

        internal Configuration(XDocument document)
        {
            m_document = document;
        }

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            return new ConfigurationSection(this, sectionPath, locationPath);
        }

        internal static XDocument Seed()
        {
            return new XDocument(new XElement("configuration"));
        }

        /// <summary>The element of a section at a location; created when create is set, else null when missing.</summary>
        internal static XElement element(XDocument document, string sectionPath, string locationPath, bool create)
        {
            XElement current = document.Root;
            if (!string.IsNullOrEmpty(locationPath))
            {
                XElement location = current.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
                if (location == null && create)
                    current.Add(location = new XElement("location", new XAttribute("path", locationPath)));
                current = location;
            }
            foreach (string name in sectionPath.Split('/'))
            {
                if (current == null)
                    return null;
                XElement child = current.Element(name);
                if (child == null && create)
                    current.Add(child = new XElement(name));
                current = child;
            }
            return current;
        }

        internal string read(string sectionPath, string locationPath, string name)
        {
            XElement section = element(m_document, sectionPath, locationPath, false);
            return section == null ? null : (string)section.Attribute(name);
        }

        internal void write(string sectionPath, string locationPath, string name, string value)
        {
            Action<XDocument> change = d => element(d, sectionPath, locationPath, true).SetAttributeValue(name, value);
            change(m_document);
            m_changes.Add(change);
        }

        internal void commit()
        {
            m_document = StateFile.Update(FileName, Seed, d => m_changes.ForEach(change => change(d)));
            m_changes.Clear();
        }
    }

    public class ConfigurationSection
    {
        /// <summary>The enumerations of the schema that the callers use, by section and attribute.</summary>
        private static readonly Dictionary<string, string[]> s_enumerations = new Dictionary<string, string[]>
        {
            { "system.webServer/httpErrors/errorMode", new string[] { "DetailedLocalOnly", "Custom", "Detailed" } }
        };

        private readonly Configuration m_configuration;
        private readonly string m_sectionPath;
        private readonly string m_locationPath;

        internal ConfigurationSection(Configuration configuration, string sectionPath, string locationPath)
        {
            m_configuration = configuration;
            m_sectionPath = sectionPath;
            m_locationPath = locationPath;
        }

        public object GetAttributeValue(string attributeName)
        {
            string value = m_configuration.read(m_sectionPath, m_locationPath, attributeName);
            string[] names;
            if (!s_enumerations.TryGetValue(m_sectionPath + "/" + attributeName, out names))
                return value;
            return value == null ? 0 : Array.IndexOf(names, value);
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            m_configuration.write(m_sectionPath, m_locationPath, attributeName, Convert.ToString(value));
        }
    }
}
