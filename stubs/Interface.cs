// Plain in-memory stand-in for the host platform's interface framework, which cannot be had: an
// interface administration runs one executor a mode over the environment's proxies.
using System;
using System.Collections.Generic;
using System.Linq;
using CYVIVEX.Interface.Scanner;
using CYVIVEX.Kernel;

namespace CYVIVEX.Interface
{
    /// <summary>
    /// The directions an interface runs in.
    /// </summary>
    public enum InterfaceUpdateModes
    {
        ReadExternal,
        Import
    }

    /// <summary>
    /// An executor that takes attributes from its caller.
    /// </summary>
    public interface IExtendedInterfaceExecutor
    {
        /// <summary>
        /// The attributes of the run.
        /// </summary>
        Dictionary<string, object> Attributes { get; set; }
    }

    /// <summary>
    /// Settings of a REST interface.
    /// </summary>
    public interface ICyvivexHttpSupportRest
    {
        /// <summary>
        /// Key under which a meta proxy is known outside.
        /// </summary>
        string ExternalKey { get; }
    }

    /// <summary>
    /// The outcome of one interface run.
    /// </summary>
    public class InterfaceExecution
    {
        /// <summary>
        /// What the executor returned.
        /// </summary>
        public IList<ProxyUpdateInformationBase> Results { get; set; }
    }

    /// <summary>
    /// An interface: its target meta proxies and an executor type for each mode.
    /// </summary>
    public class InterfaceAdministration : MetaClass
    {
        private readonly CYVIVEXEnvironment m_environment;

        public InterfaceAdministration(CYVIVEXEnvironment environment, Guid id, string name) : base(id, name)
        {
            m_environment = environment;
        }

        /// <summary>
        /// The meta proxies this interface writes.
        /// </summary>
        public List<MetaProxy> TargetMetaProxies { get; } = new List<MetaProxy>();

        /// <summary>
        /// The executor type, derived from <see cref="InterfaceExecutionBase"/>, of each mode.
        /// </summary>
        public Dictionary<InterfaceUpdateModes, Type> Executors { get; } = new Dictionary<InterfaceUpdateModes, Type>();

        /// <summary>
        /// Runs the executor of the mode with the attributes.
        /// </summary>
        public void Execute(InterfaceUpdateModes mode, out InterfaceExecution execution, Dictionary<string, object> attributes)
        {
            execution = new InterfaceExecution();
            if (Executors.TryGetValue(mode, out var type))
            {
                var executor = (InterfaceExecutionBase)Activator.CreateInstance(type, m_environment);
                if (executor is IExtendedInterfaceExecutor extended)
                {
                    extended.Attributes = attributes;
                }
                executor.TargetMetaProxies = TargetMetaProxies;
                executor.LoadTargetProxies();
                execution.Results = executor.Execute();
            }
        }
    }

    /// <summary>
    /// Base of the executors: the environment, the target meta proxies and the proxies to work on.
    /// </summary>
    public abstract class InterfaceExecutionBase
    {
        private readonly List<Proxy> m_proxies = new List<Proxy>();

        protected InterfaceExecutionBase(CYVIVEXEnvironment environment)
        {
            Environment = environment;
        }

        /// <summary>
        /// The processing environment.
        /// </summary>
        public CYVIVEXEnvironment Environment { get; }

        /// <summary>
        /// The meta proxies of the interface.
        /// </summary>
        public IEnumerable<MetaProxy> TargetMetaProxies { get; set; } = new List<MetaProxy>();

        /// <summary>
        /// The proxies to work on.
        /// </summary>
        public IReadOnlyList<Proxy> Proxies
        {
            get { return m_proxies; }
        }

        /// <summary>
        /// Adds proxies to work on.
        /// </summary>
        public void AddProxies(IEnumerable<Proxy> proxies)
        {
            m_proxies.AddRange(proxies);
        }

        /// <summary>
        /// Runs the executor.
        /// </summary>
        public abstract IList<ProxyUpdateInformationBase> Execute();

        protected ProxyManager CreateProxyManagerInstance()
        {
            return Environment.GetProxyManager();
        }

        protected virtual IProxyScanner GetProxyScannerInstance(MetaProxy metaProxy)
        {
            return null;
        }

        /// <summary>
        /// Adds the proxies of the target meta proxies that wait for import.
        /// </summary>
        protected internal virtual void LoadTargetProxies()
        {
            AddProxies(CreateProxyManagerInstance().Proxies.Where(p => p.ImportStatus == ProxyImportStatus.ToImport && TargetMetaProxies.Contains(p.MetaClass)).ToList());
        }
    }

    /// <summary>
    /// An executor that reads from outside.
    /// </summary>
    public abstract class ReadFromExternalExecutor : InterfaceExecutionBase
    {
        protected ReadFromExternalExecutor(CYVIVEXEnvironment environment) : base(environment)
        {
        }

        /// <summary>
        /// Runs <see cref="ReadFromExternal"/>.
        /// </summary>
        public override IList<ProxyUpdateInformationBase> Execute()
        {
            return ReadFromExternal();
        }

        protected abstract IList<ProxyUpdateInformationBase> ReadFromExternal();
    }
}

namespace CYVIVEX.Interface.Scanner
{
    /// <summary>
    /// Compares proxies with the target system.
    /// </summary>
    public interface IProxyScanner
    {
    }
}
