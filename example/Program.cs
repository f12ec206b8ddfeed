// A short host example: it does the host's part (finding the plug-in, a meta model, two interfaces)
// on the stand-in kernel in stubs/, runs one import and prints the proxies.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using CYVIVEX.Injection;
using CYVIVEX.Interface;
using CYVIVEX.Kernel;
using CYVIVEX.Kernel.Content;
using CYVIVEX.ServiceTask.TaskExecution;

namespace CYVIVEX.Json.Example
{
    public static class Program
    {
        /// <summary>
        /// Fixed ids, unlike the meta proxies' new ones, so a parameters JSON written beforehand
        /// can name the interface in its InterfaceAdmin field.
        /// </summary>
        private static readonly Guid JsonInterfaceId = new Guid("3f2c8a61-5b7e-4d19-9c0a-7e41b2d6f801");

        private static readonly Guid DocumentInterfaceId = new Guid("a94d1e07-2c6b-4f88-b3e5-19d0c7f4a202");

        /// <summary>
        /// Arguments: the request's parameters JSON and a file for ProcessFile, or a file alone for
        /// ProcessJson.
        /// </summary>
        public static int Main(string[] args)
        {
            // One argument is read as the JSON itself; two are the parameters JSON and the file.
            // Any other count exits with code 2.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: example [PARAMETERS_JSON] FILE");
                return 2;
            }

            // The container only lists the plug-in's exported metadata and is disposed before the
            // import, which builds its own orchestrator.
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(JsonPlugin).Assembly)))
            {
                foreach (var plugin in container.GetExports<ICyvivexPlugin, IDictionary<string, object>>())
                {
                    Console.WriteLine($"Plug-in {plugin.Metadata["Name"]}, version {plugin.Metadata["Version"]}, minimum kernel {plugin.Metadata["MinimumKernelVersion"]}");
                }
            }

            var environment = CreateEnvironment();
            var orchestrator = new ImportOrchestrator();
            // ProcessFile takes the interface from the request's parameters, while ProcessJson
            // takes it from the JSON's own InterfaceAdmin field, so its request carries no
            // parameters.
            if (args.Length == 2)
            {
                orchestrator.ProcessFile(new ExecutionRequest { MethodParametersAsJson = args[0] }, environment, args[1]);
            }
            else
            {
                orchestrator.ProcessJson(new ExecutionRequest(), environment, File.ReadAllText(args[0]));
            }

            var proxies = environment.GetProxyManager().Proxies.ToList();
            Console.WriteLine($"{proxies.Count} proxies:");
            for (int i = 0; i < proxies.Count; i++)
            {
                var proxy = proxies[i];
                var values = string.Join(", ", proxy.Values.Select(v => $"{v.Key}={v.Value}"));
                // IndexOf gives -1 for a parent outside the list, which would print "#-1".
                var parent = proxy.Parent == null ? "none" : $"#{proxies.IndexOf(proxy.Parent)}";
                // A document whose file could not be loaded has null content and prints as 0
                // bytes.
                var content = proxy is DocumentProxy document ? $", content {document.Content?.Length ?? 0} bytes" : "";
                Console.WriteLine($"#{i} {proxy.MetaClass.Name} [{values}] parent {parent}, {proxy.ImportStatus}{content}");
            }
            return 0;
        }

        private static CYVIVEXEnvironment CreateEnvironment()
        {
            // Records can find this meta proxy through its ExternalKey setting as well as by its
            // name.
            var unit = new MetaProxy(Guid.NewGuid(), "PlantUnit");
            unit.Settings["ExternalKey"] = "plant-unit";
            AddProperty(unit, "Tag", PropertyTypes.String, true);
            AddProperty(unit, "Title", PropertyTypes.String);
            AddProperty(unit, "Commissioned", PropertyTypes.Date);

            var pump = new MetaProxy(Guid.NewGuid(), "Pump");
            // A semicolon-separated list; a record's CDevice value must equal one whole entry to
            // pick this meta proxy.
            pump.Settings["CDevices"] = "a1b2;c3d4";
            AddProperty(pump, "Number", PropertyTypes.Integer, true);
            AddProperty(pump, "Name", PropertyTypes.String);
            AddProperty(pump, "Running", PropertyTypes.Boolean);
            AddProperty(pump, "Power", PropertyTypes.Double);
            AddProperty(pump, "Kind", PropertyTypes.Combo);

            // Proxies of a document type come out as DocumentProxy, which carries the file
            // content.
            var document = new MetaProxy(Guid.NewGuid(), "Document") { IsDocumentType = true };
            AddProperty(document, "DocumentId", PropertyTypes.Guid, true);
            AddProperty(document, "Title", PropertyTypes.String);
            AddProperty(document, "FileName", PropertyTypes.String);

            var environment = new CYVIVEXEnvironment();
            // Both interfaces share the meta model and the import executor and differ only in how
            // they read the external data.
            foreach (var (id, executor) in new[] { (JsonInterfaceId, typeof(ReadJsonExecutor)), (DocumentInterfaceId, typeof(ReadDocumentJsonExecutor)) })
            {
                var admin = new InterfaceAdministration(environment, id, executor.Name);
                admin.TargetMetaProxies.AddRange(new[] { unit, pump, document });
                admin.Executors[InterfaceUpdateModes.ReadExternal] = executor;
                admin.Executors[InterfaceUpdateModes.Import] = typeof(ImportExecutor);
                environment.CYVIVEXDataFactory().Register(admin);
            }
            return environment;
        }

        /// <summary>
        /// A key property identifies a record and is not flagged for import; every other property
        /// is.
        /// </summary>
        private static void AddProperty(MetaProxy metaProxy, string name, PropertyTypes type, bool key = false)
        {
            metaProxy.Properties.Add(new MetaProxyProperty { Name = name, PropertyType = type, ExternalPrimaryKey = key, ImportProperty = !key });
        }
    }
}
