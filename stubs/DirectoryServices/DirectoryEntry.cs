// Stand-in for System.DirectoryServices as this program uses it: IIS's metabase
// (IIS://localhost/...) and the local account database (WinNT://<machine>/...), which these
// machines lack with IIS and Windows (Mono's own assembly speaks LDAP only). Both are kept as one
// tree in MetaBase.xml (see StateFile.cs), which starts from Seed.xml when it is missing. Names and
// class names match without regard to case; an entry that lacks a property reads its nearest
// ancestor's value, as IIS's metabase inherits, and a write makes the value the entry's own.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>The tree in MetaBase.xml: entries with a name and a class, holding properties and entries.</summary>
    internal static class Metabase
    {
        private const string FileName = "MetaBase.xml";

        private static XDocument seed()
        {
            XDocument document;
            using (Stream stream = typeof(Metabase).Assembly.GetManifestResourceStream("Seed.xml"))
                document = XDocument.Load(stream);
            child(document.Root, "WinNT").Element("entry").SetAttributeValue("name", Environment.MachineName);
            return document;
        }

        internal static XDocument load()
        {
            return StateFile.Load(FileName, seed);
        }

        internal static void update(Action<XDocument> change)
        {
            StateFile.Update(FileName, seed, change);
        }

        /// <summary>"IIS://localhost/W3SVC/1" gives IIS, localhost, W3SVC and 1.</summary>
        internal static string[] segments(string path)
        {
            return path.Replace("://", "/").Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static XElement find(XDocument document, string[] segments, int count)
        {
            XElement current = document.Root;
            for (int i = 0; i < count && current != null; i++)
                current = child(current, segments[i]);
            return current;
        }

        internal static XElement child(XElement parent, string name)
        {
            return parent.Elements("entry").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static XElement own(XElement entry, string name)
        {
            return entry.Elements("property").FirstOrDefault(p => string.Equals((string)p.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The entry's own values of a property, else those of its nearest ancestor that has it.</summary>
        internal static List<object> values(XElement entry, string name)
        {
            for (XElement e = entry; e != null; e = e.Parent)
            {
                XElement property = own(e, name);
                if (property != null)
                    return property.Elements("value").Select(read).ToList();
            }
            return new List<object>();
        }

        private static object read(XElement value)
        {
            string type = (string)value.Attribute("type");
            if (type == null)
                return value.Value;
            return Convert.ChangeType(value.Value, (TypeCode)Enum.Parse(typeof(TypeCode), type), CultureInfo.InvariantCulture);
        }

        /// <summary>Makes the values the entry's own, each with its type; no values removes the entry's own.</summary>
        internal static void write(XElement entry, string name, List<object> values)
        {
            XElement old = own(entry, name);
            if (old != null)
                old.Remove();
            if (values.Count == 0)
                return;
            XElement property = new XElement("property", new XAttribute("name", name));
            foreach (object v in values)
            {
                TypeCode code = Convert.GetTypeCode(v);
                XElement value = new XElement("value", Convert.ToString(Convert.ChangeType(v, code), CultureInfo.InvariantCulture));
                if (code != TypeCode.String)
                    value.SetAttributeValue("type", code);
                property.Add(value);
            }
            entry.Add(property);
        }

        internal static COMException notFound(string path)
        {
            return new COMException("The system cannot find the path specified: " + path, unchecked((int)0x80070003));
        }

        internal static COMException exists(string path)
        {
            return new COMException("Cannot create a file when that file already exists: " + path, unchecked((int)0x800700B7));
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private readonly string m_path;
        private string m_className;
        /// <summary>Made by Children.Add and not yet saved by CommitChanges.</summary>
        private bool m_isNew;
        private PropertyCollection m_properties;

        public DirectoryEntry(string path)
        {
            m_path = path;
        }

        internal DirectoryEntry(string path, string className, bool isNew)
        {
            m_path = path;
            m_className = className;
            m_isNew = isNew;
        }

        public string Path
        {
            get { return m_path; }
        }

        public string Name
        {
            get { return Metabase.segments(m_path).Last(); }
        }

        public string SchemaClassName
        {
            get
            {
                if (m_className == null)
                    m_className = (string)existing(Metabase.load()).Attribute("class");
                return m_className;
            }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public PropertyCollection Properties
        {
            get
            {
                if (m_properties == null)
                    m_properties = new PropertyCollection(this);
                return m_properties;
            }
        }

        /// <summary>The entry's element in the tree; a path that isn't there throws.</summary>
        internal XElement existing(XDocument document)
        {
            string[] segments = Metabase.segments(m_path);
            XElement found = Metabase.find(document, segments, segments.Length);
            if (found == null || m_isNew)
                throw Metabase.notFound(m_path);
            return found;
        }

        /// <summary>The element that the entry's values are read from: its own, or its parent's while it is new.</summary>
        private XElement source(XDocument document)
        {
            if (!m_isNew)
                return existing(document);
            string[] segments = Metabase.segments(m_path);
            XElement parent = Metabase.find(document, segments, segments.Length - 1);
            if (parent == null)
                throw Metabase.notFound(m_path);
            return parent;
        }

        internal List<object> read(string name)
        {
            XElement source = this.source(Metabase.load());
            if (name.Equals("KeyType", StringComparison.OrdinalIgnoreCase))
                return new List<object> { SchemaClassName };
            if (name.Equals("Name", StringComparison.OrdinalIgnoreCase) && Metabase.segments(m_path)[0].Equals("WinNT", StringComparison.OrdinalIgnoreCase))
                return new List<object> { Name };
            return Metabase.values(source, name);
        }

        /// <summary>Saves the entry (when it is new) and the properties changed through it.</summary>
        public void CommitChanges()
        {
            List<PropertyValueCollection> changes = Properties.changed();
            if (changes.Any(c => c.PropertyName.Equals("AppPoolState", StringComparison.OrdinalIgnoreCase)))
                throw new COMException("The property AppPoolState is read-only: " + m_path, unchecked((int)0x80070005));
            Metabase.update(document =>
            {
                XElement target = source(document);
                if (m_isNew)
                {
                    if (Metabase.child(target, Name) != null)
                        throw Metabase.exists(m_path);
                    XElement created = new XElement("entry", new XAttribute("name", Name), new XAttribute("class", m_className));
                    target.Add(created);
                    target = created;
                }
                foreach (PropertyValueCollection changed in changes)
                    Metabase.write(target, changed.PropertyName, changed.Values);
            });
            m_isNew = false;
            foreach (PropertyValueCollection changed in changes)
                changed.Changed = false;
        }

        /// <summary>
        /// An empty body here, where the library's Close releases the ADSI object behind the entry.
        /// This stub holds nothing open between calls, because every read loads MetaBase.xml and
        /// every write updates it.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Removes the entry and all that lies under it, at once.</summary>
        public void DeleteTree()
        {
            Metabase.update(document => existing(document).Remove());
        }

        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName.ToLowerInvariant())
            {
                case "put":
                    Properties[(string)args[0]].Value = args[1];
                    return null;
                case "setpassword":
                    // SetPassword only stores a SHA-256 hash of the text as the entry's
                    // PasswordHash property, where the WinNT provider changes the account's real
                    // password.
                    byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes((string)args[0]));
                    Properties["PasswordHash"].Value = BitConverter.ToString(hash).Replace("-", "");
                    return null;
                case "add":
                    Properties["Members"].Add(args[0]);
                    return null;
                case "appcreate":
                    Properties["AppRoot"].Value = "/LM/" + string.Join("/", Metabase.segments(m_path).Skip(2));
                    return null;
                case "appdelete":
                    Properties["AppRoot"].Value = null;
                    return null;
                // Recycle only checks that the entry exists (a missing path throws), where IIS
                // recycles the pool's worker processes.
                case "recycle":
                    existing(Metabase.load());
                    return null;
                // Start and Stop only record a value for AppPoolState in MetaBase.xml, where IIS
                // starts or stops the application pool itself.
                case "start":
                case "stop":
                    // an application pool's state, which only these methods change
                    Metabase.update(tree => Metabase.write(existing(tree), "AppPoolState", new List<object> { methodName.Equals("start", StringComparison.OrdinalIgnoreCase) ? 2 : 4 }));
                    return null;
                case "enumappsinpool":
                    XDocument document = Metabase.load();
                    existing(document);
                    return Metabase.find(document, Metabase.segments("IIS://localhost/W3SVC"), 3).Descendants("entry")
                        .Where(e => Metabase.own(e, "AppRoot") != null && string.Equals(Convert.ToString(Metabase.values(e, "AppPoolId").FirstOrDefault()), Name, StringComparison.OrdinalIgnoreCase))
                        .Select(e => Metabase.values(e, "AppRoot")[0]).ToArray();
                default:
                    throw new COMException("Unknown name: " + methodName, unchecked((int)0x80020006));
            }
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry m_parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            m_parent = parent;
        }

        /// <summary>A new entry, saved by its CommitChanges; a name that is there throws.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            if (Metabase.child(m_parent.existing(Metabase.load()), name) != null)
                throw Metabase.exists(pathOf(name));
            return new DirectoryEntry(pathOf(name), schemaClassName, true);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            XElement found = Metabase.child(m_parent.existing(Metabase.load()), name);
            if (found == null || (schemaClassName != null && !string.Equals((string)found.Attribute("class"), schemaClassName, StringComparison.OrdinalIgnoreCase)))
                throw Metabase.notFound(pathOf(name));
            return entry(found);
        }

        /// <summary>Removes the entry and all that lies under it, at once.</summary>
        public void Remove(DirectoryEntry entry)
        {
            Metabase.update(document =>
            {
                XElement found = Metabase.child(m_parent.existing(document), entry.Name);
                if (found == null)
                    throw Metabase.notFound(entry.Path);
                found.Remove();
            });
        }

        public IEnumerator GetEnumerator()
        {
            return m_parent.existing(Metabase.load()).Elements("entry").Select(entry).ToList().GetEnumerator();
        }

        private DirectoryEntry entry(XElement element)
        {
            return new DirectoryEntry(pathOf((string)element.Attribute("name")), (string)element.Attribute("class"), false);
        }

        private string pathOf(string name)
        {
            return m_parent.Path.TrimEnd('/') + "/" + name;
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry m_entry;
        private readonly Dictionary<string, PropertyValueCollection> m_values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryEntry entry)
        {
            m_entry = entry;
        }

        /// <summary>One live collection per property, read when it is first asked for.</summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!m_values.TryGetValue(propertyName, out values))
                    m_values[propertyName] = values = new PropertyValueCollection(propertyName, m_entry.read(propertyName));
                return values;
            }
        }

        public bool Contains(string propertyName)
        {
            return this[propertyName].Count > 0;
        }

        internal List<PropertyValueCollection> changed()
        {
            return m_values.Values.Where(v => v.Changed).ToList();
        }
    }

    public class PropertyValueCollection
    {
        internal readonly string PropertyName;
        internal readonly List<object> Values;
        internal bool Changed;

        internal PropertyValueCollection(string propertyName, List<object> values)
        {
            PropertyName = propertyName;
            Values = values;
        }

        public int Count
        {
            get { return Values.Count; }
        }

        /// <summary>Setting index 0 of an empty collection adds the value.</summary>
        public object this[int index]
        {
            get { return Values[index]; }
            set
            {
                // Any index on an empty collection adds the value here, where the library's
                // PropertyValueCollection throws ArgumentOutOfRangeException for an index past its
                // end.
                if (Values.Count == 0)
                    Values.Add(value);
                else
                    Values[index] = value;
                Changed = true;
            }
        }

        public int Add(object value)
        {
            Values.Add(value);
            Changed = true;
            return Values.Count - 1;
        }

        public void RemoveAt(int index)
        {
            Values.RemoveAt(index);
            Changed = true;
        }

        public object Value
        {
            get { return Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray(); }
            set
            {
                Values.Clear();
                if (value != null)
                    Values.Add(value);
                Changed = true;
            }
        }
    }
}
