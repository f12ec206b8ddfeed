/*
 * Imports proxies one way into the system: Execute passes the loaded Proxies to the proxy
 * manager's UpdateProxyToCyvivex and returns its results as update information, with no scanner
 * involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYVIVEX.Interface;
using CYVIVEX.Interface.Scanner;
using CYVIVEX.Kernel;

namespace CYVIVEX.Json
{
    public class ImportExecutor : InterfaceExecutionBase, IExtendedInterfaceExecutor
    {
        public ImportExecutor(CYVIVEXEnvironment environment) : base(environment)
        {
        }

        public Dictionary<string, object> Attributes { get; set; }

        public override IList<ProxyUpdateInformationBase> Execute()
        {
            return CreateProxyManagerInstance().UpdateProxyToCyvivex(Proxies).Cast<ProxyUpdateInformationBase>().ToList();
        }

        // no scanning needed for this oneway interface
        protected override IProxyScanner GetProxyScannerInstance(MetaProxy metaProxy)
        {
            return null;
        }

        protected override void LoadTargetProxies()
        {
            object val;
            // Attributes must be assigned before loading; a missing dictionary or key falls back
            // to the base loading.
            if (Attributes != null && Attributes.TryGetValue(PROXIES, out val))
            {
                // Only a List<Proxy> is accepted; any other value under the key, such as an array,
                // is ignored and the base loading is used.
                var proxies = val as List<Proxy>;
                if (proxies != null)
                {
                    AddProxies(proxies);
                    // Returning here keeps the base loading from adding proxies as well.
                    return;
                }
            }

            base.LoadTargetProxies();
        }

        /// <summary>
        /// Attribute key to identify proxies to import
        /// </summary>
        public static string PROXIES = "_proxies";
    }
}
