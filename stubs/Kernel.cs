// Plain in-memory stand-in for the host platform's kernel, which cannot be had: only the members
// that the plug-in calls, plus what a host needs to set up a meta model and read the result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CYVIVEX.Kernel.Content;

namespace CYVIVEX.Kernel
{
    /// <summary>
    /// One processing environment with its data factory and its proxy manager.
    /// </summary>
    public class CYVIVEXEnvironment
    {
        private readonly DataFactory m_dataFactory = new DataFactory();

        private readonly ProxyManager m_proxyManager = new ProxyManager();

        /// <summary>
        /// The meta classes of this environment.
        /// </summary>
        public DataFactory CYVIVEXDataFactory()
        {
            return m_dataFactory;
        }

        /// <summary>
        /// The proxies of this environment.
        /// </summary>
        public ProxyManager GetProxyManager()
        {
            return m_proxyManager;
        }
    }

    /// <summary>
    /// Meta classes by id.
    /// </summary>
    public class DataFactory
    {
        private readonly Dictionary<Guid, MetaClass> m_metaClasses = new Dictionary<Guid, MetaClass>();

        /// <summary>
        /// Registers a meta class under its id.
        /// </summary>
        public void Register(MetaClass metaClass)
        {
            m_metaClasses[metaClass.Id] = metaClass;
        }

        /// <summary>
        /// The meta class registered under the id, or null.
        /// </summary>
        public MetaClass MetaClass(Guid id)
        {
            m_metaClasses.TryGetValue(id, out var metaClass);
            return metaClass;
        }
    }

    /// <summary>
    /// Writes log entries, one line each, to standard error.
    /// </summary>
    public static class CYVIVEXKernel
    {
        /// <summary>
        /// Logs a warning with its code.
        /// </summary>
        public static void LogWarning(MethodBase method, int code, object source, string message)
        {
            Console.Error.WriteLine($"Warning {code} in {method?.DeclaringType?.Name}.{method?.Name}: {message}");
        }

        /// <summary>
        /// Logs an exception with its code.
        /// </summary>
        public static void LogException(int code, object source, Exception exception)
        {
            Console.Error.WriteLine($"Exception {code} in {source?.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Log codes of the import module.
    /// </summary>
    public enum EventIdModulImport
    {
        JsonImport = 210001,
        JsonNoData = 211003,
        JsonImportFailedProxyCreation = 211002,
        JsonImportFailedNoExternalID = 211001,
        JsonImportFailedNoMetaProxy = 211000
    }

    /// <summary>
    /// A class of the data model.
    /// </summary>
    public class MetaClass
    {
        public MetaClass(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Id of the meta class.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Name of the meta class.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// The meta class of proxies: settings and properties.
    /// </summary>
    public class MetaProxy : MetaClass
    {
        public MetaProxy(Guid id, string name) : base(id, name)
        {
        }

        /// <summary>
        /// Named settings, such as "ExternalKey" and "CDevices".
        /// </summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The properties of the proxies.
        /// </summary>
        public List<MetaProxyProperty> Properties { get; } = new List<MetaProxyProperty>();

        /// <summary>
        /// Proxies of a document type are <see cref="DocumentProxy"/>s.
        /// </summary>
        public bool IsDocumentType { get; set; }

        /// <summary>
        /// Reads a setting.
        /// </summary>
        public bool TryGetValue(string name, out string value)
        {
            return Settings.TryGetValue(name, out value);
        }

        /// <summary>
        /// The properties marked as external primary key, in order.
        /// </summary>
        public List<MetaProxyProperty> ExternalPrimaryKeys()
        {
            return Properties.Where(p => p.ExternalPrimaryKey).ToList();
        }

        /// <summary>
        /// The properties marked for import.
        /// </summary>
        public List<MetaProxyProperty> ImportMetaProxyProperties()
        {
            return Properties.Where(p => p.ImportProperty).ToList();
        }
    }

    /// <summary>
    /// A property of a meta proxy.
    /// </summary>
    public class MetaProxyProperty
    {
        /// <summary>
        /// Name of the property.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the property.
        /// </summary>
        public PropertyTypes PropertyType { get; set; }

        /// <summary>
        /// Whether the property identifies a proxy.
        /// </summary>
        public bool ExternalPrimaryKey { get; set; }

        /// <summary>
        /// Whether the property is imported.
        /// </summary>
        public bool ImportProperty { get; set; }
    }

    /// <summary>
    /// Types of properties.
    /// </summary>
    public enum PropertyTypes
    {
        Boolean,
        String,
        Integer,
        Double,
        Date,
        Guid,
        Combo
    }

    /// <summary>
    /// Import state of a proxy.
    /// </summary>
    public enum ProxyImportStatus
    {
        ToImport,
        Imported
    }

    /// <summary>
    /// A record of the data model: its meta class, values and parent.
    /// </summary>
    public class Proxy
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Proxy(MetaProxy metaProxy)
        {
            MetaClass = metaProxy;
        }

        /// <summary>
        /// The meta proxy of this proxy.
        /// </summary>
        public MetaClass MetaClass { get; }

        /// <summary>
        /// Import state.
        /// </summary>
        public ProxyImportStatus ImportStatus { get; set; }

        /// <summary>
        /// The parent proxy, or null.
        /// </summary>
        public Proxy Parent { get; private set; }

        /// <summary>
        /// The values by property name.
        /// </summary>
        public IReadOnlyDictionary<string, object> Values
        {
            get { return m_values; }
        }

        /// <summary>
        /// Stores an imported value; the context is not used here.
        /// </summary>
        public bool TrySetImportValue<T>(string name, T value, object context)
        {
            m_values[name] = value;
            return true;
        }

        /// <summary>
        /// Links this proxy to its parent.
        /// </summary>
        public void SetDefaultReferenceToProxy(Proxy parent)
        {
            Parent = parent;
        }
    }

    /// <summary>
    /// A list whose <see cref="AddUnique"/> adds each item once.
    /// </summary>
    public class CYVIVEXClassList<T> : List<T>
    {
        /// <summary>
        /// Adds the item unless the list holds it.
        /// </summary>
        public void AddUnique(T item)
        {
            if (!Contains(item))
            {
                Add(item);
            }
        }
    }

    /// <summary>
    /// A key value that identifies a proxy.
    /// </summary>
    public interface IExternalPrimaryKey
    {
        /// <summary>
        /// Name of the key property.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The key value.
        /// </summary>
        object Value { get; }
    }

    /// <summary>
    /// A typed key value.
    /// </summary>
    public class ExternalPrimaryKey<T> : IExternalPrimaryKey
    {
        public ExternalPrimaryKey(string name, T value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Name of the key property.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The key value.
        /// </summary>
        public T Value { get; }

        object IExternalPrimaryKey.Value
        {
            get { return Value; }
        }
    }

    /// <summary>
    /// Holds the proxies of an environment and writes them into the system.
    /// </summary>
    public class ProxyManager
    {
        private readonly List<Proxy> m_proxies = new List<Proxy>();

        /// <summary>
        /// The proxies held, in the order they came.
        /// </summary>
        public IReadOnlyList<Proxy> Proxies
        {
            get { return m_proxies; }
        }

        /// <summary>
        /// The proxy of the meta proxy whose key values equal the keys, else a new one with them.
        /// </summary>
        public Proxy FindOrPrepareProxy(MetaProxy metaProxy, IEnumerable<IExternalPrimaryKey> keys)
        {
            var proxy = m_proxies.FirstOrDefault(p => p.MetaClass == metaProxy && keys.All(k => p.Values.TryGetValue(k.Name, out var value) && Equals(value, k.Value)));
            if (proxy == null)
            {
                proxy = metaProxy.IsDocumentType ? new DocumentProxy(metaProxy) : new Proxy(metaProxy);
                foreach (var key in keys)
                {
                    proxy.TrySetImportValue(key.Name, key.Value, null);
                }
                m_proxies.Add(proxy);
            }
            return proxy;
        }

        /// <summary>
        /// Writes each proxy into the system, one update information a proxy.
        /// </summary>
        public List<ProxyUpdateInformation> UpdateProxyToCyvivex(IEnumerable<Proxy> proxies)
        {
            var result = new List<ProxyUpdateInformation>();
            foreach (var proxy in proxies)
            {
                if (!m_proxies.Contains(proxy))
                {
                    m_proxies.Add(proxy);
                }
                proxy.ImportStatus = ProxyImportStatus.Imported;
                result.Add(new ProxyUpdateInformation(proxy) { Status = ProxyImportStatus.Imported, Successfull = true });
            }
            return result;
        }
    }

    /// <summary>
    /// The outcome of one proxy's update.
    /// </summary>
    public class ProxyUpdateInformationBase
    {
        /// <summary>
        /// The proxy.
        /// </summary>
        public Proxy ProxyInstance { get; set; }

        /// <summary>
        /// Its import state.
        /// </summary>
        public ProxyImportStatus Status { get; set; }

        /// <summary>
        /// Whether the update succeeded.
        /// </summary>
        public bool Successfull { get; set; }
    }

    /// <summary>
    /// The update information of a proxy.
    /// </summary>
    public class ProxyUpdateInformation : ProxyUpdateInformationBase
    {
        public ProxyUpdateInformation(Proxy proxy)
        {
            ProxyInstance = proxy;
        }
    }
}

namespace CYVIVEX.Kernel.Content
{
    /// <summary>
    /// A proxy that holds a file's content.
    /// </summary>
    public class DocumentProxy : Proxy
    {
        public DocumentProxy(MetaProxy metaProxy) : base(metaProxy)
        {
        }

        /// <summary>
        /// The loaded file content, or null.
        /// </summary>
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// Loads the file that a document proxy's "FileName" value names.
    /// </summary>
    public class FileDocumentReadFromExternalExecutor
    {
        private const int WRN_FILE_NOT_FOUND = 100404;

        public FileDocumentReadFromExternalExecutor(CYVIVEXEnvironment environment)
        {
        }

        /// <summary>
        /// Reads the file into the proxy's content; a missing file is logged and loads nothing.
        /// </summary>
        public void ReadFromExternal(DocumentProxy proxy)
        {
            proxy.Values.TryGetValue("FileName", out var value);
            var fileName = value as string;
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                proxy.Content = File.ReadAllBytes(fileName);
            }
            else
            {
                CYVIVEXKernel.LogWarning(MethodBase.GetCurrentMethod(), WRN_FILE_NOT_FOUND, this, $"Document file not found: {fileName}");
            }
        }
    }
}
