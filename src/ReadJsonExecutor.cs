using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CYVIVEX.Interface;
using CYVIVEX.Kernel;

namespace CYVIVEX.Json
{
    /// <summary>
    /// Reads JSON text from the attributes and turns it into proxy updates via a JSON importer.
    /// </summary>
    public class ReadJsonExecutor : ReadFromExternalExecutor, IExtendedInterfaceExecutor
    {
        public ReadJsonExecutor(CYVIVEXEnvironment environment) : base(environment)
        {
        }

        public Dictionary<string, object> Attributes { get; set; }

        /// <summary>
        /// Try to retrieve the json data from the <see cref="Attributes"/>
        /// </summary>
        /// <param name="json">The Json data</param>
        /// <returns><code>true</code> if the <see cref="Attributes"/> contains a <see cref="JSON"/> entry, <code>false</code> if not</returns>
        private bool TryGetJsonFromAttributes(out string json)
        {
            json = null;
            object val;
            // Only a non-empty string counts as data; other types or an empty string are treated
            // as absent and logged as no data.
            if (Attributes != null && Attributes.TryGetValue(JSON, out val) && val != null && val is string)
            {
                json = (string)val;
                return !string.IsNullOrEmpty(json);
            }

            return false;
        }

        /// <summary>
        /// <see cref="ReadJsonExecutor"/> supports only one direction.
        /// </summary>
        protected override IList<ProxyUpdateInformationBase> ReadFromExternal()
        {
            string json;
            if (TryGetJsonFromAttributes(out json))
            {
                try
                {
                    // Parse errors and import errors are logged here, and null is returned instead
                    // of partial results.
                    return ProcessJson(json);
                }
                catch (Exception e)
                {
                    CYVIVEXKernel.LogException(JsonLogCodes.EXC_READ_JSON, this, e);
                }
            }
            else
            {
                CYVIVEXKernel.LogWarning(MethodBase.GetCurrentMethod(), (int)EventIdModulImport.JsonNoData, this, $"No json in attributes found.");
            }

            // Null, rather than an empty list, signals that nothing was read, whether the data was
            // missing or failed.
            return null;
        }

        protected virtual JsonImporter GetJsonImporter(string json)
        {
            // Subclasses override this to plug in a specialised importer, such as the document
            // importer, while reusing the same target meta proxies.
            return new JsonImporter(Environment, new JsonDynamicRoot(json), this.TargetMetaProxies);
        }

        protected virtual IList<ProxyUpdateInformationBase> ProcessJson (string json)
        {
            if (json != null)
            {
                return GetJsonImporter(json).Import();
            }

            return null;
        }

        /// <summary>
        /// The key in the <see cref="Attributes"/> dictionary for the Json data.
        /// </summary>
        public static string JSON = "_json";
    }
}
