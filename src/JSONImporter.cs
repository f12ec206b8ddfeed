using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CYVIVEX.Interface;
using CYVIVEX.Kernel;


namespace CYVIVEX.Json
{
    /// <summary>
    /// Walks the record tree of a JSON text, resolves each record to one of the target meta
    /// proxies, then creates or updates its proxy and links it to its parent.
    /// </summary>
    public class JsonImporter
    {
        /// <summary>
        /// Processing environment
        /// </summary>
        protected CYVIVEXEnvironment Environment { get; private set; }

        /// <summary>
        /// Json Root Node
        /// </summary>
        public JsonDynamicRoot Root { get; private set; }

        /// <summary>
        /// The <see cref="MetaProxy"/>s the imported <see cref="Proxy"/>s can be of 
        /// </summary>
        protected IEnumerable<MetaProxy> TargetMetaProxies { private get; set; }

        /// <summary>
        /// Initialize Json importer
        /// </summary>
        /// <param name="environment">Execution environment</param>
        /// <param name="json">Json root node</param>
        /// <param name="targetMetaProxies"><see cref="IEnumerable{MetaProxy}"/>to allow the imported <see cref="Proxy"/>s to be of</param>
        public JsonImporter(CYVIVEXEnvironment environment, JsonDynamicRoot json, IEnumerable<MetaProxy> targetMetaProxies)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Root = json ?? throw new ArgumentNullException(nameof(json));
            TargetMetaProxies = targetMetaProxies ?? throw new ArgumentNullException(nameof(targetMetaProxies));
        }

        /// <summary>
        /// Main import function
        /// </summary>
        /// <returns>List of <see cref="ProxyUpdateInformationBase"/> with the results of the import</returns>
        public List<ProxyUpdateInformationBase> Import()
        {
            var updateInfo = new List<ProxyUpdateInformationBase>();

            // Each top level record is imported inside its own try block, so one failing record is
            // logged and skipped without ending the import of the rest.
            var items = Root.Items();
            if (items != null)
            {
                foreach (var item in items)
                {
                    try
                    {
                        // Top level records have no parent, so no default reference is set for
                        // them.
                        ImportItem(item, null, ref updateInfo);
                    }
                    catch (Exception e)
                    {
                        // A record that throws partway may already have added entries for itself
                        // or its children to the update list before the exception.
                        CYVIVEXKernel.LogWarning(MethodBase.GetCurrentMethod(), (int)EventIdModulImport.JsonImport, this, $"Exception for item.\nItem: {item}");
                        CYVIVEXKernel.LogException((int)EventIdModulImport.JsonImport, this, e);
                    }
                }
            }

            return updateInfo;
        }

        /// <summary>
        /// Import a single <see cref="JsonDynamicItem"/>.
        /// 
        /// Calls itself for child item.
        /// </summary>
        /// <param name="item">Node to import</param>
        /// <param name="parent">Parent <see cref="Proxy"/></param>
        /// <param name="updateInfo">Update info the function should append to</param>
        protected virtual void ImportItem(JsonDynamicItem item, Proxy parent, ref List<ProxyUpdateInformationBase> updateInfo)
        {
            if (DataIsValid(item) && item.DataIsValid())
            {
                MetaProxy metaProxy;
                if (TryFindMetaProxy(item, out metaProxy))
                {
                    IExternalPrimaryKey externalPrimaryKey;
                    if (TryGetExternalPrimaryKey(metaProxy, item, out externalPrimaryKey))
                    {
                        // Lookup uses only the single external primary key, so records sharing a
                        // key value under one meta proxy resolve to the same proxy and the later
                        // one overwrites its values.
                        var proxy = Environment.GetProxyManager().FindOrPrepareProxy(metaProxy, new[] { externalPrimaryKey });
                        if (proxy != null)
                        {
                            // Properties are set before the parent link and status, so the proxy
                            // holds its imported values by the time it is marked for import.
                            SetImportProperties(proxy, item);

                            if (parent != null)
                            {
                                proxy.SetDefaultReferenceToProxy(parent);
                            }

                            // The proxy is only marked for import here; writing it into the system
                            // is left to a later step such as the import executor.
                            proxy.ImportStatus = ProxyImportStatus.ToImport;

                            updateInfo.Add(new ProxyUpdateInformation(proxy)
                            {
                                Status = ProxyImportStatus.ToImport,
                                Successfull = true
                            });

                            var children = item.Children;
                            if (children != null)
                            {
                                foreach (var child in children)
                                {
                                    // Children are imported depth first with this proxy as parent.
                                    // A child that cannot be resolved is logged and skipped, and
                                    // its own children are skipped with it.
                                    ImportItem(child, proxy, ref updateInfo);
                                }
                            }
                            
                        }
                        else
                        {
                            // The record and all its children are dropped when no proxy comes
                            // back.
                            CYVIVEXKernel.LogWarning(MethodBase.GetCurrentMethod(), (int)EventIdModulImport.JsonImportFailedProxyCreation, this, $"Import failed: no proxy where created.\nItem: {item}");
                        }
                    }
                    else
                    {
                        CYVIVEXKernel.LogWarning(MethodBase.GetCurrentMethod(), (int)EventIdModulImport.JsonImportFailedNoExternalID, this, $"Import failed: no external primary key found.\nItem: {item}");
                    }
                }
                else
                {
                    CYVIVEXKernel.LogWarning(MethodBase.GetCurrentMethod(), (int)EventIdModulImport.JsonImportFailedNoMetaProxy, this, $"Import failed: no MetaProxy found.\nItem: {item}");
                }
            }
        }

        /// <summary>
        /// Check data validity for a item
        /// </summary>
        /// <param name="item">Node to check</param>
        /// <returns><code>true</code> if the node is set, <code>false</code> if not</returns>
        protected virtual bool DataIsValid(JsonDynamicItem item)
        {
            return item != null;
        }

        /// <summary>
        /// Try to find the corret <see cref="MetaProxy"/> by using the external key or the name of the MetaProxy
        /// </summary>
        /// <param name="item">Node to import</param>
        /// <param name="metaProxy">Output <see cref="MetaProxy"/></param>
        /// <returns><code>true</code> if a MetaProxy is found, <code>false</code> if not.</returns>
        protected virtual bool TryFindMetaProxy(JsonDynamicItem item, out MetaProxy metaProxy)
        {
            // Lookup order is external key, then type name, then plant device id; a later method
            // is tried only while no match has been found. A record whose external key matches
            // nothing still falls through to the name lookup.
            metaProxy = null;
            if (item != null)
            {
                string extKey;
                if (item.TryGetExternalKey(out extKey))
                {
                    metaProxy = FindMetaProxyByExternalKey(extKey);
                }

                string mpName;
                if (metaProxy == null && item.TryGetMetaProxyName(out mpName))
                {
                    metaProxy = FindMetaProxyByName(mpName);
                }

                string cDevUID;
                if (metaProxy == null && item.TryGetCDeviceUID(out cDevUID))
                {
                    metaProxy = FindMetaProxyByComosCDeviceUID(cDevUID);
                }
            }

            return metaProxy != null;
        }

        /// <summary>
        /// Try to find a target <see cref="MetaProxy"/> by its external key.
        /// 
        /// If no <see cref="MetaProxy"/> is found or no key is given, it returns <code>null</code>.
        /// </summary>
        /// <param name="key">External key</param>
        /// <returns><see cref="MetaProxy"/> matching the external key or <code>null</code></returns>
        protected virtual MetaProxy FindMetaProxyByExternalKey(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                // The first target meta proxy whose external key matches wins, so duplicate keys
                // among targets resolve by enumeration order. The comparison is ordinal and case
                // sensitive.
                foreach (var targetMetaProxy in TargetMetaProxies)
                {
                    if (targetMetaProxy.TryGetValue(nameof(ICyvivexHttpSupportRest.ExternalKey), out string val) &&
                        !string.IsNullOrEmpty(val) &&
                        key.Equals(val))
                    {
                        return targetMetaProxy;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Test a target <see cref="MetaProxy"/> by its name.
        /// 
        /// If no <see cref="MetaProxy"/> is found or no name is given, it returns <code>null</code>.
        /// </summary>
        /// <param name="name">MetaProxy name</param>
        /// <returns><see cref="MetaProxy"/> matching the name or <code>null</code></returns>
        protected virtual MetaProxy FindMetaProxyByName(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                foreach (var targetMetaProxy in TargetMetaProxies)
                {
                    // The name match is exact and case sensitive, and it returns the first target
                    // with that name.
                    if (targetMetaProxy.Name.Equals(name))
                    {
                        return targetMetaProxy;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Try to find a target <see cref="MetaProxy"/> by using a comos cdev uid
        /// 
        /// If no <see cref="MetaProxy"/> is found or no uid is given, it returns <code>null</code>.
        /// </summary>
        /// <param name="uid">Comos CDeviceUID</param>
        /// <returns><see cref="MetaProxy"/> matching the uid or <code>null</code></returns>
        protected virtual MetaProxy FindMetaProxyByComosCDeviceUID(string uid)
        {
            if (!string.IsNullOrEmpty(uid))
            {
                foreach (var targetMetaProxy in TargetMetaProxies)
                {
                    // A target lists its device ids in one semicolon separated value, for example
                    // "a;b;c" matches uid "b". Empty entries from doubled separators never match
                    // because the uid is required to be non-empty.
                    if (targetMetaProxy.TryGetValue("CDevices", out string cdev) &&
                        !string.IsNullOrEmpty(cdev))
                    {
                        var uids = cdev.Split(';');
                        if (uids != null)
                        {
                            foreach (var id in uids)
                            {
                                if (id.Equals(uid))
                                {
                                    return targetMetaProxy;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get the external primary key to identify <see cref="Proxy"/>s
        /// 
        /// Reads the primary key from the first <see cref="MetaProxyProperty"/> configured as <see cref="MetaProperty.ExternalPrimaryKey"/>.
        /// 
        /// </summary>
        /// <param name="mp"><see cref="MetaProxy"/> to search the proxy for</param>
        /// <param name="item"><see cref="JsonDynamicItem"/> to search the primary key in</param>
        /// <param name="primaryKey">Output <see cref="IExternalPrimaryKey"/></param>
        /// <returns><code>true</code> if a primary key is found, <code>else</code>.</returns>
        protected virtual bool TryGetExternalPrimaryKey(MetaProxy mp, JsonDynamicItem item, out IExternalPrimaryKey primaryKey)
        {
            primaryKey = null;
            if (mp != null)
            {
                // Only the first configured key property is used; composite keys are reduced to
                // that one value.
                var keyProperties = mp.ExternalPrimaryKeys();
                if (keyProperties != null && keyProperties.Count > 0)
                {
                    var keyProperty = keyProperties[0];
                    // A key of any type other than string, integer or Guid yields no key, so such
                    // records are always rejected.
                    switch (keyProperty.PropertyType)
                    {
                        case PropertyTypes.String:
                            // A key given in the record with a different JSON type may fail
                            // TryGetValue and leave the record without a key.
                            if (item.TryGetValue(keyProperty.Name, out string stringValue))
                            {
                                primaryKey = new ExternalPrimaryKey<string>(keyProperty.Name, stringValue);
                            }
                            break;

                        case PropertyTypes.Integer:
                            if (item.TryGetValue(keyProperty.Name, out int intValue))
                            {
                                primaryKey = new ExternalPrimaryKey<int>(keyProperty.Name, intValue);
                            }
                            break;

                        case PropertyTypes.Guid:
                            if (item.TryGetValue(keyProperty.Name, out Guid guidValue))
                            {
                                primaryKey = new ExternalPrimaryKey<Guid>(keyProperty.Name, guidValue);
                            }
                            break;
                    }
                }
            }

            return primaryKey != null;
        }

        /// <summary>
        /// Set a value e.g. <see cref="MetaProxyProperty"/> value on a <see cref="Proxy"/>
        /// </summary>
        /// <typeparam name="T">Type of the value, <see cref="JsonDynamicItem.TryGetValue{T}(string, out T)"/>.</typeparam>
        /// <param name="proxy"><see cref="Proxy"/> the value should be set on</param>
        /// <param name="item"><see cref="JsonDynamicItem"/> to import from</param>
        /// <param name="name">Name of the value in the <see cref="JsonDynamicItem"/></param>
        protected virtual void TrySetValue<T>(Proxy proxy, JsonDynamicItem item, string name)
        {
            // A missing value leaves the proxy's current value unchanged instead of clearing it.
            if (proxy != null && item != null && !string.IsNullOrEmpty(name))
            {
                T val;
                if (item.TryGetValue(name, out val))
                {
                    proxy.TrySetImportValue<T>(name, val, null);
                }
            }
        }

        /// <summary>
        /// Import all <see cref="MetaProxyProperty"/> form a <see cref="Proxy"/> from a <see cref="JsonDynamicItem"/>.
        /// 
        /// Which properties to import is configured in the <see cref="MetaProxyProperty.ImportProperty"/> property on the <see cref="MetaProxyProperty"/>.
        /// </summary>
        /// <param name="proxy"><see cref="Proxy"/> to import to</param>
        /// <param name="item"><see cref="JsonDynamicItem"/> to import from</param>
        protected virtual void SetImportProperties(Proxy proxy, JsonDynamicItem item)
        {
            if (proxy != null && item != null)
            {
                var mp = proxy.MetaClass as MetaProxy;
                // Property types not listed below, such as references, are skipped without error.
                foreach (var prop in mp.ImportMetaProxyProperties())
                {
                    switch (prop.PropertyType)
                    {
                        case PropertyTypes.Boolean:
                            TrySetValue<bool>(proxy, item, prop.Name);
                            break;

                        case PropertyTypes.String:
                            TrySetValue<string>(proxy, item, prop.Name);
                            break;

                        case PropertyTypes.Integer:
                            TrySetValue<int>(proxy, item, prop.Name);
                            break;

                        case PropertyTypes.Double:
                            TrySetValue<double>(proxy, item, prop.Name);
                            break;

                        case PropertyTypes.Date:
                            TrySetValue<DateTime>(proxy, item, prop.Name);
                            break;

                        case PropertyTypes.Guid:
                            TrySetValue<Guid>(proxy, item, prop.Name);
                            break;

                        case PropertyTypes.Combo:
                            // Combo values are imported as their string form.
                            TrySetValue<string>(proxy, item, prop.Name);
                            break;
                    }
                }
            }
        }
    }
}
