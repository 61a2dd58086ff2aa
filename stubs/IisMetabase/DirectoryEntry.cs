// Stand-in for System.DirectoryServices with the IIS:// (ADSI) provider, i.e. the IIS metabase,
// which these machines lack: Mono's System.DirectoryServices speaks LDAP only. Only the members the
// IIS management code calls. The metabase is one XML file named by the environment variable
// IIS_METABASE_FILE (when unset: metabase.xml in the AppDomain's base directory); its seed is
// metabase-seed.xml beside this file. Paths read IIS://<host>/<key>/<key>..., the host naming this
// machine. Key names and schema classes compare ignoring case. An entry reads its key on first use
// and writes what was changed on CommitChanges; a new child exists once it is committed.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    internal static class Metabase
    {
        private const string Prefix = "IIS://";

        // Properties a key without its own value takes from its nearest ancestor that has one.
        private static readonly string[] Inherited = { "AppPoolId" };

        private static string FileName
        {
            get
            {
                var file = Environment.GetEnvironmentVariable("IIS_METABASE_FILE");
                return string.IsNullOrEmpty(file) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metabase.xml") : file;
            }
        }

        internal static XDocument Load()
        {
            if (!File.Exists(FileName))
            {
                throw new COMException("Unknown error (0x80005000): no IIS metabase", unchecked((int)0x80005000));
            }
            return XDocument.Load(FileName);
        }

        internal static void Save(XDocument doc)
        {
            doc.Save(FileName);
        }

        internal static COMException NotFound(string path)
        {
            return new COMException("The system cannot find the path specified: " + path, unchecked((int)0x80070003));
        }

        /// <summary>The key a path names, or null when it is missing.</summary>
        internal static XElement Find(XDocument doc, string path)
        {
            if (path == null || !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Unknown error (0x80005000): " + path, unchecked((int)0x80005000));
            }
            var parts = path.Substring(Prefix.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var host = parts.Length > 0 ? parts[0] : string.Empty;
            // Any host other than this machine's own names fails as unreachable, whereas the IIS
            // provider would contact that server over RPC.
            if (!new[] { "localhost", "127.0.0.1", Environment.MachineName, Dns.GetHostName() }.Any(n => string.Equals(n, host, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException("The RPC server is unavailable: " + host, unchecked((int)0x800706BA));
            }
            var node = doc.Root;
            for (int i = 1; i < parts.Length && node != null; i++)
            {
                node = Child(node, parts[i]);
            }
            return node;
        }

        internal static XElement Child(XElement node, string name)
        {
            return node.Elements("Node").FirstOrDefault(e => string.Equals((string)e.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static string NameOf(XElement node, string path)
        {
            return (string)node.Attribute("Name") ?? path.Substring(path.LastIndexOf('/') + 1);
        }

        internal static string ClassOf(XElement node)
        {
            return (string)node.Attribute("Class");
        }

        internal static bool IsClass(XElement node, string schemaClassName)
        {
            return string.Equals(ClassOf(node), schemaClassName, StringComparison.OrdinalIgnoreCase);
        }

        internal static List<object> Values(XElement node, string name)
        {
            return node.Elements("Property")
                .Where(p => string.Equals((string)p.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Attribute("Type") == null ? p.Value : Convert.ChangeType(p.Value, Type.GetType((string)p.Attribute("Type")), CultureInfo.InvariantCulture))
                .ToList();
        }

        internal static PropertyCollection ReadProperties(XElement node)
        {
            var result = new PropertyCollection();
            if (node == null)
            {
                return result;
            }
            var names = node.Elements("Property").Select(p => (string)p.Attribute("Name")).Concat(Inherited);
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var values = Values(node, name);
                // Only the names in Inherited look upward; the IIS metabase inherits many more
                // properties, such as AccessFlags, and those read empty here on a key that has no
                // value of its own.
                for (var up = node.Parent; values.Count == 0 && up != null && Inherited.Contains(name); up = up.Parent)
                {
                    values = Values(up, name);
                }
                result[name].Load(values);
            }
            return result;
        }

        internal static void WriteProperties(XElement node, PropertyCollection properties)
        {
            foreach (var property in properties.Changed())
            {
                node.Elements("Property").Where(p => string.Equals((string)p.Attribute("Name"), property.PropertyName, StringComparison.OrdinalIgnoreCase)).Remove();
                var elements = property.Cast<object>().Select(v => new XElement("Property", new XAttribute("Name", property.PropertyName),
                    v is string ? null : new XAttribute("Type", v.GetType().FullName), Convert.ToString(v, CultureInfo.InvariantCulture))).ToList();
                var firstChild = node.Element("Node");
                if (firstChild != null)
                {
                    firstChild.AddBeforeSelf(elements);
                }
                else
                {
                    node.Add(elements);
                }
            }
        }
    }

    /// <summary>One metabase key. Constructing it does not bind; a missing key throws on first use.</summary>
    public class DirectoryEntry : IDisposable
    {
        private string _name;
        private string _schemaClassName;
        private PropertyCollection _properties;
        private bool _bound;
        private bool _isNew;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        internal DirectoryEntry(string path, XElement node)
        {
            Path = path;
            Fill(node);
        }

        /// <summary>A child made by DirectoryEntries.Add: it enters the metabase when committed.</summary>
        internal DirectoryEntry(string path, string name, string schemaClassName)
        {
            Path = path;
            _name = name;
            _schemaClassName = schemaClassName;
            _bound = true;
            _isNew = true;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { Bind(); return _name; }
        }

        public string SchemaClassName
        {
            get { Bind(); return _schemaClassName; }
        }

        public PropertyCollection Properties
        {
            get
            {
                Bind();
                if (_properties == null)
                {
                    _properties = Metabase.ReadProperties(Metabase.Find(Metabase.Load(), Path));
                }
                return _properties;
            }
        }

        /// <summary>The entry of the key above; null for the machine itself.</summary>
        public DirectoryEntry Parent
        {
            get
            {
                var slash = Path.TrimEnd('/').LastIndexOf('/');
                return slash <= "IIS://".Length - 1 ? null : new DirectoryEntry(Path.Substring(0, slash));
            }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public static bool Exists(string path)
        {
            return Metabase.Find(Metabase.Load(), path) != null;
        }

        public void CommitChanges()
        {
            Bind();
            var doc = Metabase.Load();
            var node = Metabase.Find(doc, Path);
            if (node == null && _isNew)
            {
                var parentPath = Path.Substring(0, Path.LastIndexOf('/'));
                var parentNode = Metabase.Find(doc, parentPath);
                if (parentNode == null)
                {
                    throw Metabase.NotFound(parentPath);
                }
                node = new XElement("Node", new XAttribute("Name", _name), new XAttribute("Class", _schemaClassName));
                parentNode.Add(node);
            }
            if (node == null)
            {
                throw Metabase.NotFound(Path);
            }
            if (_properties != null)
            {
                Metabase.WriteProperties(node, _properties);
                _properties.ClearChanged();
            }
            Metabase.Save(doc);
            _isNew = false;
        }

        /// <summary>ADSI methods of an IIS key: Put (name, value) and AppCreate (in process).</summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (string.Equals(methodName, "Put", StringComparison.OrdinalIgnoreCase))
            {
                Properties[(string)args[0]].Value = args[1];
                return null;
            }
            if (string.Equals(methodName, "AppCreate", StringComparison.OrdinalIgnoreCase))
            {
                // Makes the key an application: its root is its own metabase path.
                var keyPath = Path.Substring(Path.IndexOf('/', "IIS://".Length));
                Properties["AppRoot"].Value = "/LM" + keyPath;
                Properties["AppIsolated"].Value = Convert.ToBoolean(args[0]) ? 0 : 1;
                return null;
            }
            // Any other method name throws, including methods the IIS provider offers on keys,
            // such as AppDelete or AppCreate2.
            throw new COMException("Unknown name: " + methodName, unchecked((int)0x80020006));
        }

        public void InvokeSet(string propertyName, params object[] args)
        {
            Properties[propertyName].Value = args.Length == 1 ? args[0] : args;
        }

        public void Dispose()
        {
            // The entry holds no handle: every read and write opens the metabase file anew.
        }

        private void Bind()
        {
            if (!_bound)
            {
                var node = Metabase.Find(Metabase.Load(), Path);
                if (node == null)
                {
                    throw Metabase.NotFound(Path);
                }
                Fill(node);
            }
        }

        private void Fill(XElement node)
        {
            _name = Metabase.NameOf(node, Path);
            _schemaClassName = Metabase.ClassOf(node);
            _properties = Metabase.ReadProperties(node);
            _bound = true;
        }
    }

    /// <summary>The child keys of an entry, read from the metabase when enumerated.</summary>
    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry _container;

        internal DirectoryEntries(DirectoryEntry container)
        {
            _container = container;
        }

        /// <summary>A new child; it is written to the metabase by its own CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            if (Metabase.Child(ContainerNode(Metabase.Load()), name) != null)
            {
                throw new COMException("Cannot create a file when that file already exists: " + name, unchecked((int)0x800700B7));
            }
            return new DirectoryEntry(_container.Path + "/" + name, name, schemaClassName);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            var child = Metabase.Child(ContainerNode(Metabase.Load()), name);
            if (child == null || !Metabase.IsClass(child, schemaClassName))
            {
                throw Metabase.NotFound(_container.Path + "/" + name);
            }
            return new DirectoryEntry(_container.Path + "/" + name, child);
        }

        /// <summary>Deletes the child key with all its subkeys at once.</summary>
        public void Remove(DirectoryEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }
            var doc = Metabase.Load();
            var child = Metabase.Child(ContainerNode(doc), entry.Name);
            if (child == null)
            {
                throw Metabase.NotFound(entry.Path);
            }
            child.Remove();
            Metabase.Save(doc);
        }

        public IEnumerator GetEnumerator()
        {
            var children = ContainerNode(Metabase.Load()).Elements("Node").ToList();
            foreach (var child in children)
            {
                yield return new DirectoryEntry(_container.Path + "/" + Metabase.NameOf(child, null), child);
            }
        }

        private XElement ContainerNode(XDocument doc)
        {
            var node = Metabase.Find(doc, _container.Path);
            if (node == null)
            {
                throw Metabase.NotFound(_container.Path);
            }
            return node;
        }
    }

    /// <summary>The property cache of an entry; an unset name gives an empty collection.</summary>
    public class PropertyCollection : IEnumerable
    {
        private readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection()
        {
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection result;
                if (!_values.TryGetValue(propertyName, out result))
                {
                    result = new PropertyValueCollection(propertyName);
                    _values.Add(propertyName, result);
                }
                return result;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _values.Values.Where(v => v.Count > 0).ToList().GetEnumerator();
        }

        internal IEnumerable<PropertyValueCollection> Changed()
        {
            return _values.Values.Where(v => v.IsChanged).ToList();
        }

        internal void ClearChanged()
        {
            foreach (var v in _values.Values)
            {
                v.IsChanged = false;
            }
        }
    }

    /// <summary>The values of one property: Value is null, the single value or an object[].</summary>
    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> _list = new List<object>();

        internal PropertyValueCollection(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }

        /// <summary>
        /// Count is internal here, and the type has no Add, AddRange, Contains or Remove, while the
        /// library's PropertyValueCollection offers them publicly; here values change only through
        /// Value, the indexer, Invoke or InvokeSet.
        /// </summary>
        internal int Count
        {
            get { return _list.Count; }
        }

        internal bool IsChanged { get; set; }

        public object Value
        {
            get { return _list.Count == 0 ? null : _list.Count == 1 ? _list[0] : _list.ToArray(); }
            set
            {
                _list.Clear();
                if (value is object[] values)
                {
                    _list.AddRange(values);
                }
                else if (value != null)
                {
                    _list.Add(value);
                }
                IsChanged = true;
            }
        }

        /// <summary>Setting the index one past the end appends.</summary>
        public object this[int index]
        {
            get { return _list[index]; }
            set
            {
                if (index == _list.Count)
                {
                    _list.Add(value);
                }
                else
                {
                    _list[index] = value;
                }
                IsChanged = true;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        internal void Load(List<object> values)
        {
            _list.AddRange(values);
        }
    }
}
