/*
 * Imports JSON content through an interface administration object in two passes. The entry points
 * find that object from an InterfaceAdmin id read from JSON parameters, then ImportJson runs a
 * ReadExternal execution carrying the JSON and, unless the hook declines, an Import execution over
 * the proxies the first pass reported. A failed guard, parse or lookup ends the call silently with
 * nothing imported.
 */
using System.Collections.Generic;
using System.IO;
using CYVIVEX.Interface;
using CYVIVEX.Kernel;
using CYVIVEX.Service;
using CYVIVEX.ServiceTask.TaskExecution;

namespace CYVIVEX.Json
{
    public class ImportOrchestrator
    {
        /// <summary>
        /// The request's MethodParametersAsJson only names the interface administration; the
        /// content comes from the file at fullPath, which is read only when it exists.
        /// </summary>
        public virtual void ProcessFile(IExecutionRequest executionRequest, CYVIVEXEnvironment environment, string fullPath)
        {
            if (executionRequest != null && !string.IsNullOrEmpty(executionRequest.MethodParametersAsJson) && !string.IsNullOrEmpty(fullPath) && environment != null)
            {
                ServiceParameter serviceParameter;
                if (JsonDeserializer.TryDeSerialize(executionRequest.MethodParametersAsJson, out serviceParameter))
                {
                    InterfaceAdministration ifAdmin;
                    if (TryLoadInterfaceAdmin(serviceParameter.InterfaceAdmin, environment, out ifAdmin))
                    {
                        FileInfo jsonFile = new FileInfo(fullPath);
                        if (jsonFile.Exists)
                        {
                            ImportJsonFile(environment, ifAdmin, jsonFile);
                        }
                    }
                }
            }
        }

        public virtual void ProcessJson(IExecutionRequest executionRequest, CYVIVEXEnvironment environment, string json)
        {
            if (environment != null && !string.IsNullOrEmpty(json))
            {
                ServiceParameter serviceParameter;
                // The same string serves twice, once as parameters naming the interface
                // administration and once as the content imported.
                if (JsonDeserializer.TryDeSerialize(json, out serviceParameter))
                {
                    InterfaceAdministration ifAdmin;
                    if (TryLoadInterfaceAdmin(serviceParameter.InterfaceAdmin, environment, out ifAdmin))
                    {
                        ImportJson(environment, ifAdmin, json);
                    }
                }
            }
        }

        /// <summary>
        /// Succeeds only when id has a value and the meta class found for it is an
        /// InterfaceAdministration; otherwise it returns false with ifAdmin null. environment is
        /// not checked here, so callers guard it.
        /// </summary>
        protected virtual bool TryLoadInterfaceAdmin(System.Guid? id, CYVIVEXEnvironment environment, out InterfaceAdministration ifAdmin)
        {
            ifAdmin = null;
            if (id.HasValue)
            {
                MetaClass metaClass = environment.CYVIVEXDataFactory().MetaClass(id.Value);
                ifAdmin = metaClass as InterfaceAdministration;
                return ifAdmin != null;
            }
            return false;
        }

        protected virtual void ImportJsonFile(CYVIVEXEnvironment environment, InterfaceAdministration ifAdmin, FileInfo jsonFile)
        {
            if (environment != null && jsonFile != null)
            {
                // Reads the whole file as text; ifAdmin passes through unchecked and is tested in
                // ImportJson.
                string json = File.ReadAllText(jsonFile.FullName);
                ImportJson(environment, ifAdmin, json);
            }
        }

        protected virtual void ImportJson(CYVIVEXEnvironment environment, InterfaceAdministration ifAdmin, string json)
        {
            if (environment != null && ifAdmin != null && !string.IsNullOrEmpty(json))
            {
                Dictionary<string, object> attributes = new Dictionary<string, object>();

                AddAttributes(ref attributes, json);

                InterfaceExecution ifExecution;
                ifAdmin.Execute(InterfaceUpdateModes.ReadExternal, out ifExecution, attributes);
                if (AutoExecuteImportAfterReadFromExternal())
                {
                    if (ifExecution != null && ifExecution.Results != null)
                    {
                        CYVIVEXClassList<Proxy> proxies = new CYVIVEXClassList<Proxy>();
                        foreach (ProxyUpdateInformationBase item in ifExecution.Results)
                        {
                            // Results without a proxy instance are skipped.
                            if (item.ProxyInstance != null)
                            {
                                proxies.AddUnique(item.ProxyInstance);
                            }
                        }
                        // With no proxies the import pass does not run. The fresh dictionary drops
                        // the JSON attribute, so the import pass receives only the proxy list.
                        if (proxies.Count > 0)
                        {
                            // Execute Import
                            attributes = new Dictionary<string, object>();
                            attributes.Add(ImportExecutor.PROXIES, proxies);

                            InterfaceExecution importIfExecution;
                            ifAdmin.Execute(InterfaceUpdateModes.Import, out importIfExecution, attributes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An override returning false stops ImportJson after the ReadExternal pass.
        /// </summary>
        protected virtual bool AutoExecuteImportAfterReadFromExternal()
        {
            return true;
        }

        /// <summary>
        /// The base adds the raw JSON under ReadJsonExecutor.JSON; Dictionary.Add throws on a
        /// duplicate key, so an override must not add that key before calling the base.
        /// </summary>
        protected virtual void AddAttributes(ref Dictionary<string, object> attributes, string json)
        {
            attributes.Add(ReadJsonExecutor.JSON, json);
        }
    }
}
