/*
 * Tests that build a fresh environment for each test, with Unit, Pump and Document meta proxies, a
 * default interface whose read executor is ReadJsonExecutor, and a temporary folder that Dispose
 * deletes. They drive the import in three ways: through ImportOrchestrator, which takes an
 * interface id from the parameters JSON; through InterfaceAdministration.Execute for a single
 * mode; and through a JsonImporter subclass. They then check the proxies left in the environment's
 * proxy manager or the returned update information.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using CYVIVEX.Injection;
using CYVIVEX.Interface;
using CYVIVEX.Json;
using CYVIVEX.Kernel;
using CYVIVEX.Kernel.Content;
using CYVIVEX.ServiceTask.TaskExecution;
using Xunit;

namespace CYVIVEX.Json.Tests
{
    /// <summary>
    /// xUnit creates one instance per test and calls Dispose after it, so no proxies or files carry
    /// over from one test to the next.
    /// </summary>
    public class ImportTests : IDisposable
    {
        private readonly CYVIVEXEnvironment m_environment = new CYVIVEXEnvironment();
        private readonly MetaProxy m_unit = new MetaProxy(Guid.NewGuid(), "Unit");
        private readonly MetaProxy m_pump = new MetaProxy(Guid.NewGuid(), "Pump");
        private readonly MetaProxy m_document = new MetaProxy(Guid.NewGuid(), "Document") { IsDocumentType = true };
        private readonly InterfaceAdministration m_admin;
        private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;

        public ImportTests()
        {
            // The "ExternalKey" value and the semicolon-separated CDevices list are what the meta
            // proxy theory below matches records against.
            m_unit.Settings["ExternalKey"] = "unit-template";
            Add(m_unit, "Tag", PropertyTypes.String, true);
            Add(m_unit, "Title", PropertyTypes.String);
            m_pump.Settings["CDevices"] = "cd-1;cd-2";
            Add(m_pump, "No", PropertyTypes.Integer, true);
            Add(m_pump, "Running", PropertyTypes.Boolean);
            Add(m_pump, "Name", PropertyTypes.String);
            Add(m_pump, "Stages", PropertyTypes.Integer);
            Add(m_pump, "Power", PropertyTypes.Double);
            Add(m_pump, "Installed", PropertyTypes.Date);
            Add(m_pump, "Serial", PropertyTypes.Guid);
            Add(m_pump, "Kind", PropertyTypes.Combo);
            Add(m_document, "DocId", PropertyTypes.Guid, true);
            Add(m_document, "FileName", PropertyTypes.String);
            m_admin = AddAdmin(typeof(ReadJsonExecutor));
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        private static void Add(MetaProxy metaProxy, string name, PropertyTypes type, bool key = false)
        {
            metaProxy.Properties.Add(new MetaProxyProperty { Name = name, PropertyType = type, ExternalPrimaryKey = key, ImportProperty = !key });
        }

        /// <summary>
        /// The interface is registered in the data factory so that ImportOrchestrator can find it
        /// by the id named in the parameters.
        /// </summary>
        private InterfaceAdministration AddAdmin(Type readExecutor)
        {
            var admin = new InterfaceAdministration(m_environment, Guid.NewGuid(), "Json");
            admin.TargetMetaProxies.AddRange(new[] { m_unit, m_pump, m_document });
            admin.Executors[InterfaceUpdateModes.ReadExternal] = readExecutor;
            admin.Executors[InterfaceUpdateModes.Import] = typeof(ImportExecutor);
            m_environment.CYVIVEXDataFactory().Register(admin);
            return admin;
        }

        private IReadOnlyList<Proxy> Proxies
        {
            get { return m_environment.GetProxyManager().Proxies; }
        }

        /// <summary>
        /// A null json writes no file, so the path points to a file that does not exist; this is
        /// how the missing-file case is produced.
        /// </summary>
        private void ProcessFile(string parameters, string json, string fileName = "records.json")
        {
            var path = Path.Combine(m_folder, fileName);
            if (json != null)
            {
                File.WriteAllText(path, json);
            }
            new ImportOrchestrator().ProcessFile(new ExecutionRequest { MethodParametersAsJson = parameters }, m_environment, path);
        }

        /// <summary>
        /// In an interpolated string the doubled braces are literal, so this yields
        /// {"InterfaceAdmin":"&lt;id&gt;"}.
        /// </summary>
        private string Parameters(Guid id)
        {
            return $"{{\"InterfaceAdmin\":\"{id}\"}}";
        }

        /// <summary>
        /// Runs only the ReadExternal mode of the default interface, passing the JSON as an
        /// attribute; Results stays null when Execute finds no executor for the mode.
        /// </summary>
        private IList<ProxyUpdateInformationBase> Read(string json)
        {
            m_admin.Execute(InterfaceUpdateModes.ReadExternal, out var execution, new Dictionary<string, object> { { ReadJsonExecutor.JSON, json } });
            return execution.Results;
        }

        private class RejectingImporter : JsonImporter
        {
            public RejectingImporter(CYVIVEXEnvironment environment, string json, IEnumerable<MetaProxy> targets) : base(environment, new JsonDynamicRoot(json), targets)
            {
            }

            /// <summary>
            /// Any record that has a "Rejected" field is treated as invalid, whatever its value.
            /// </summary>
            protected override bool DataIsValid(JsonDynamicItem item)
            {
                return !item.TryGetValue("Rejected", out object _);
            }
        }

        [Fact]
        public void HostFindsThePluginThroughItsMefExport()
        {
            using var container = new CompositionContainer(new AssemblyCatalog(typeof(JsonPlugin).Assembly));
            var export = Assert.Single(container.GetExports<ICyvivexPlugin, IDictionary<string, object>>());
            Assert.IsType<JsonPlugin>(export.Value);
            Assert.Equal("CYVIVEX.JSON", export.Metadata["Name"]);
            Assert.Equal("3.7.0.0", export.Metadata["MinimumKernelVersion"]);
        }

        [Fact]
        public void ProcessFileImportsNestedRecords()
        {
            // The records name their meta proxy as "MetaProxyName", "MetaProxy" and "Proxy"; the
            // test expects all three spellings to work, and expects nested Children to become
            // child proxies of the unit.
            ProcessFile(Parameters(m_admin.Id), "[{\"MetaProxyName\":\"Unit\",\"Tag\":\"U1\",\"Title\":\"Plant\",\"Children\":[{\"MetaProxy\":\"Pump\",\"No\":1,\"Name\":\"P1\"},{\"Proxy\":\"Pump\",\"No\":2}]}]");

            Assert.Equal(3, Proxies.Count);
            Assert.All(Proxies, p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
            var unit = Proxies[0];
            Assert.Equal("U1", unit.Values["Tag"]);
            Assert.Equal("Plant", unit.Values["Title"]);
            Assert.Null(unit.Parent);
            // The keys compare equal to boxed ints 1 and 2, so Integer properties must come out as
            // int, not long.
            Assert.Equal(new object[] { 1, 2 }, Proxies.Skip(1).Select(p => p.Values["No"]));
            Assert.Equal("P1", Proxies[1].Values["Name"]);
            Assert.All(Proxies.Skip(1), p => Assert.Same(unit, p.Parent));
        }

        [Fact]
        public void ProcessJsonImportsTheObjectThatNamesItsInterface()
        {
            var json = $"{{\"InterfaceAdmin\":\"{m_admin.Id}\",\"MetaProxyName\":\"Unit\",\"Tag\":\"U2\",\"Children\":[{{\"MetaProxyName\":\"Pump\",\"No\":3}}]}}";

            // The request is null; the interface id comes from the JSON object's own
            // "InterfaceAdmin" field.
            new ImportOrchestrator().ProcessJson(null, m_environment, json);

            Assert.Equal(2, Proxies.Count);
            Assert.All(Proxies, p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
            Assert.Equal("U2", Proxies[0].Values["Tag"]);
            Assert.Same(Proxies[0], Proxies[1].Parent);
        }

        [Fact]
        public void DocumentExecutorLoadsTheFileOfEachDocumentRecord()
        {
            // The second interface registered in this environment uses the document executor. The
            // relative path "missing.txt" is not found, so that document keeps null content but is
            // still imported, and the Unit record is imported as usual.
            var admin = AddAdmin(typeof(ReadDocumentJsonExecutor));
            var file = Path.Combine(m_folder, "sheet.txt");
            File.WriteAllText(file, "datasheet");

            ProcessFile(Parameters(admin.Id), $"[{{\"MetaProxyName\":\"Document\",\"DocId\":\"{Guid.NewGuid()}\",\"FileName\":\"{file}\"}},{{\"MetaProxyName\":\"Document\",\"DocId\":\"{Guid.NewGuid()}\",\"FileName\":\"missing.txt\"}},{{\"MetaProxyName\":\"Unit\",\"Tag\":\"U4\"}}]");

            Assert.Equal(3, Proxies.Count);
            Assert.All(Proxies, p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
            Assert.Equal("datasheet", System.Text.Encoding.UTF8.GetString(Assert.IsType<DocumentProxy>(Proxies[0]).Content));
            Assert.Null(Assert.IsType<DocumentProxy>(Proxies[1]).Content);
        }

        [Fact]
        public void ImportExecutorImportsOnlyTheProxiesHandedToIt()
        {
            var manager = m_environment.GetProxyManager();
            // FindOrPrepareProxy adds the new proxy to the manager with the default status
            // ToImport, so it waits for import; the handed proxy is not held by the manager.
            var waiting = manager.FindOrPrepareProxy(m_pump, new[] { new ExternalPrimaryKey<int>("No", 1) });
            var handed = new Proxy(m_pump);

            m_admin.Execute(InterfaceUpdateModes.Import, out var execution, new Dictionary<string, object> { { ImportExecutor.PROXIES, new List<Proxy> { handed } } });

            Assert.Same(handed, Assert.Single(execution.Results).ProxyInstance);
            Assert.Equal(ProxyImportStatus.Imported, handed.ImportStatus);
            Assert.Contains(handed, manager.Proxies);
            Assert.Equal(ProxyImportStatus.ToImport, waiting.ImportStatus);

            // Anything but a list of proxies falls back to the proxies that wait for import.
            m_admin.Execute(InterfaceUpdateModes.Import, out execution, new Dictionary<string, object> { { ImportExecutor.PROXIES, new[] { handed } } });

            // The handed proxy is now Imported, so the fallback load, which takes only ToImport
            // proxies, finds just the waiting one.
            Assert.Same(waiting, Assert.Single(execution.Results).ProxyInstance);
            Assert.Equal(ProxyImportStatus.Imported, waiting.ImportStatus);
        }

        /// <summary>
        /// The cases in order: the ExternalKey value matches Unit's setting; an unknown Template
        /// falls back to the name; ExternalKey wins over a CDevice that points to Pump; the
        /// lower-case name "unit" is not matched, so CDevice "cd-2" selects Pump; and "cd" equals
        /// no whole entry of the list, so no meta proxy is found.
        /// </summary>
        [Theory]
        [InlineData("{\"ExternalKey\":\"unit-template\",\"Tag\":\"A\"}", "Unit")]
        [InlineData("{\"Template\":\"other\",\"MetaProxyName\":\"Unit\",\"Tag\":\"A\"}", "Unit")]
        [InlineData("{\"TemplateUID\":\"unit-template\",\"CDevice\":\"cd-1\",\"Tag\":\"A\"}", "Unit")]
        [InlineData("{\"MetaProxyName\":\"unit\",\"CDeviceUID\":\"cd-2\",\"No\":5}", "Pump")]
        [InlineData("{\"CDevice\":\"cd\",\"No\":5}", null)]
        public void MetaProxyIsFoundByExternalKeyThenNameThenCDevice(string json, string metaProxy)
        {
            // SingleOrDefault turns an empty result list into null, which matches the last case's
            // expected null name.
            var proxy = Read(json).SingleOrDefault()?.ProxyInstance;

            Assert.Equal(metaProxy, proxy?.MetaClass.Name);
        }

        [Fact]
        public void KeysOfStringIntegerAndGuidIdentifyProxies()
        {
            var docId = Guid.NewGuid();
            // Gauge has a Double key, which is expected not to identify a proxy, so its record
            // adds neither a result nor a proxy.
            var gauge = new MetaProxy(Guid.NewGuid(), "Gauge");
            Add(gauge, "Range", PropertyTypes.Double, true);
            m_admin.TargetMetaProxies.Add(gauge);

            // The first two records carry the same number 7, under "No" and "no", and are expected
            // to hit the same proxy, the second overwriting Name. This gives five records, four
            // results and three proxies: one pump, one unit and one document.
            var results = Read($"[{{\"Proxy\":\"Pump\",\"No\":7,\"Name\":\"old\"}},{{\"Proxy\":\"Pump\",\"no\":7,\"Name\":\"new\"}},{{\"Proxy\":\"Unit\",\"Tag\":\"7\"}},{{\"Proxy\":\"Document\",\"DocId\":\"{docId}\"}},{{\"Proxy\":\"Gauge\",\"Range\":1.5}}]");

            Assert.Equal(4, results.Count);
            Assert.Equal(3, Proxies.Count);
            Assert.Equal("new", Proxies[0].Values["Name"]);
            Assert.Equal("7", Proxies[1].Values["Tag"]);
            // The Guid key is stored as a Guid, not as the string it was read from.
            Assert.Equal(docId, Proxies[2].Values["DocId"]);
        }

        [Fact]
        public void EachPropertyTypeIsImportedAsItsType()
        {
            var serial = Guid.NewGuid();

            // Each value is expected in the CLR type of its property: the ISO date string becomes
            // a DateTime, the Guid string becomes a Guid, and the Combo value stays a string.
            Read($"{{\"Proxy\":\"Pump\",\"No\":1,\"Running\":true,\"Name\":\"P\",\"Stages\":4,\"Power\":5.5,\"Installed\":\"2024-03-01T00:00:00\",\"Serial\":\"{serial}\",\"Kind\":\"radial\"}}");

            var values = Assert.Single(Proxies).Values;
            Assert.Equal(true, values["Running"]);
            Assert.Equal("P", values["Name"]);
            Assert.Equal(4, values["Stages"]);
            Assert.Equal(5.5, values["Power"]);
            Assert.Equal(new DateTime(2024, 3, 1), values["Installed"]);
            Assert.Equal(serial, values["Serial"]);
            Assert.Equal("radial", values["Kind"]);
        }

        [Fact]
        public void IntegersAreReadAtTheWidthAskedFor()
        {
            // A single root object yields one item. Big, at 3000000000, exceeds int.MaxValue
            // (2147483647), so reading it as int fails while reading it as long works; the integer
            // 7 can also be read as the double 7.0.
            var item = new JsonDynamicRoot("{\"Big\":3000000000,\"Small\":7}").Items()[0];

            item.TryGetValue("Big", out long big);
            item.TryGetValue("Small", out long small);
            item.TryGetValue("Small", out double real);
            Assert.False(item.TryGetValue("Big", out int _));
            Assert.Equal(new object[] { 3000000000L, 7L, 7.0 }, new object[] { big, small, real });
        }

        [Fact]
        public void RecordsTheImporterRejectsAreSkipped()
        {
            // Import returns update information only for the records that DataIsValid accepts,
            // here the record with Tag "A".
            var results = new RejectingImporter(m_environment, "[{\"Proxy\":\"Unit\",\"Tag\":\"A\"},{\"Proxy\":\"Unit\",\"Tag\":\"B\",\"Rejected\":true}]", new[] { m_unit }).Import();

            Assert.Equal("A", Assert.Single(results).ProxyInstance.Values["Tag"]);
        }

        [Fact]
        public void RecordsWithoutMetaProxyOrKeyAreSkippedWithTheirChildren()
        {
            // Valve is not a target meta proxy, and the second Unit has no Tag key, so both are
            // skipped, together with that unit's child pump 8. Under U3, the pump without a No is
            // dropped and pump 9 is kept.
            ProcessFile(Parameters(m_admin.Id), "[{\"MetaProxyName\":\"Valve\",\"Tag\":\"V\"},{\"MetaProxyName\":\"Unit\",\"Children\":[{\"Proxy\":\"Pump\",\"No\":8}]},{\"MetaProxyName\":\"Unit\",\"Tag\":\"U3\",\"Children\":[{\"Proxy\":\"Pump\"},{\"Proxy\":\"Pump\",\"No\":9}]}]");

            Assert.Equal(new object[] { "U3", 9 }, Proxies.Select(p => p.Values.Values.First()));
            Assert.All(Proxies, p => Assert.Equal(ProxyImportStatus.Imported, p.ImportStatus));
        }

        [Fact]
        public void ProcessFileDoesNothingWithoutAnInterfaceParametersOrFile()
        {
            const string json = "{\"MetaProxyName\":\"Unit\",\"Tag\":\"U\"}";
            // Registering m_unit gives an id that resolves to a meta class that is not an
            // interface administration. The five calls then cover an unknown id, that id, a null
            // id, parameters that are not JSON, and a missing file.
            m_environment.CYVIVEXDataFactory().Register(m_unit);

            ProcessFile(Parameters(Guid.NewGuid()), json);
            ProcessFile(Parameters(m_unit.Id), json);
            ProcessFile("{\"InterfaceAdmin\":null}", json);
            ProcessFile("not json", json);
            ProcessFile(Parameters(m_admin.Id), null, "missing.json");

            Assert.Empty(Proxies);
        }

        [Fact]
        public void ReadReturnsNothingWithoutJsonOrWhenItFails()
        {
            // Null, an empty string and an array without objects are expected to give null
            // results, while broken JSON is expected to give an empty list; in every case no proxy
            // is created.
            Assert.Null(Read(null));
            Assert.Null(Read(""));
            Assert.Null(Read("[1]"));
            Assert.Empty(Read("{not json"));
            Assert.Empty(Proxies);
        }
    }
}
