using System;
using System.Linq;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// backend to CDF only
    /// dual frontend to CDF and the second backend
    /// </summary>
    public class CdfDualModule : TraceModuleEx
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CdfDualModule"/> class.
        /// </summary>
        /// <param name="traceModuleInstallerType">Type of the trace module installer.</param>
        /// <param name="replicateToModules">The replicate to modules.</param>
        public CdfDualModule(Type traceModuleInstallerType, params TraceModule[] replicateToModules)
        {
            // The provider must exist before SetReplicateToModule runs, because replication
            // targets are attached only to a CdfToOtherDualProvider instance.
            SetProvider(TraceProviderFactory.CreateProvider(traceModuleInstallerType, new ChangeCategoryFilter(ChangeCategoryFilter), null, GetReplicatingProviderTypeName(replicateToModules)));
            SetReplicateToModule(replicateToModules);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CdfDualModule"/> class.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="replicateToModules">The replicate to modules.</param>
        public CdfDualModule(string moduleName, params TraceModule[] replicateToModules)
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, null, new ChangeCategoryFilter(ChangeCategoryFilter), null, GetReplicatingProviderTypeName(replicateToModules)));
            SetReplicateToModule(replicateToModules);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CdfDualModule"/> class.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="moduleGuid">The module unique id.</param>
        /// <param name="replicateToModules">The replicate to modules.</param>
        public CdfDualModule(string moduleName, string moduleGuid, params TraceModule[] replicateToModules )
        {
            SetProvider(TraceProviderFactory.CreateProvider(moduleName, moduleGuid, new ChangeCategoryFilter(ChangeCategoryFilter), null, GetReplicatingProviderTypeName(replicateToModules)));
            SetReplicateToModule(replicateToModules);
        }

        #region Private Implementation

        /// <summary>
        /// This picks the provider type from the replicate targets. Null or empty means no type
        /// name. If no entry is usable, plain CdfProvider is used. If some entries are usable, all
        /// of them must be ICdfProviderBackend, otherwise an ArgumentException is thrown before any
        /// provider is created.
        /// </summary>
        private static string GetReplicatingProviderTypeName(TraceModule[] replicateToModules)
        {
            if (replicateToModules == null || replicateToModules.Length == 0)
                return null;

            // An entry is usable only if it is not null and has a TraceProvider. The same filter
            // is used in SetReplicateToModule, so the two stay consistent.
            var availableModules = replicateToModules.Where(tm => tm != null && tm.TraceProvider != null);
            if (!availableModules.Any())
                return typeof (CdfProvider).AssemblyQualifiedName;

            if (availableModules.All(m => m.TraceProvider is ICdfProviderBackend))
                return typeof (CdfToOtherDualProvider).AssemblyQualifiedName;
            
            throw new ArgumentException("Must implement ICdfProviderBackend.", nameof(replicateToModules));
        }

        private void SetReplicateToModule(TraceModule[] replicateToModules)
        {
            if (replicateToModules == null || replicateToModules.Length == 0)
                return;

            // Replication is configured only when the factory produced the dual provider. Any
            // other provider type ignores the targets.
            if (TraceProvider is CdfToOtherDualProvider provider)
            {
                // The as-cast cannot yield null here, because GetReplicatingProviderTypeName
                // already required every usable provider to be ICdfProviderBackend.
                provider.ReplicateTo = replicateToModules.Where(tm => tm != null && tm.TraceProvider != null).Select(tm => tm.TraceProvider as ICdfProviderBackend).ToArray();
                // An empty result is stored as null, so null is the single "no replication" state.
                if (provider.ReplicateTo.Length == 0)
                {
                    provider.ReplicateTo = null;
                }
            }
        }

        #endregion
    }
}
