using System;
using System.Linq;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// An sample of dual modules design
    /// </summary>
    public class CdfDualModule : TraceModule
    {
        public CdfDualModule(Type traceModuleInstallerType, params TraceModule[] replicateToModules)
        {
            SetProvider(
                TraceProviderFactory.CreateProvider(
                    traceModuleInstallerType,
                    // MUST create new filter creator for each module for th each-category-filter
                    new InitCategoryFilter(InitCategoryFilter), new ChangeCategoryFilter(ChangeCategoryFilter),
                    // Use default setting getter, and not init setting getters
                    // DO NOT use setting getters for it, or else it must wait until file provider instantiated to obtain the setting
                    null,
                    // Replicating to other trace module types
                    GetReplicatingProviderTypeName(replicateToModules))
            );
            // This must follow SetProvider, because it checks the type of the provider just
            // created.
            SetReplicateToModule(replicateToModules);
        }

        public CdfDualModule(string moduleName, params TraceModule[] replicateToModules)
        {
            SetProvider(
                TraceProviderFactory.CreateProvider(
                    moduleName, null,
                    // MUST create new filter creator for each module for th each-category-filter
                    new InitCategoryFilter(InitCategoryFilter), new ChangeCategoryFilter(ChangeCategoryFilter),
                    // Use default setting getter, and not init setting getters
                    // DO NOT use setting getters for it, or else it must wait until file provider instantiated to obtain the setting
                    null,
                    // Replicating to other trace module types
                    GetReplicatingProviderTypeName(replicateToModules))
            );
            SetReplicateToModule(replicateToModules);
        }

        public CdfDualModule(string moduleName, string moduleGuid, params TraceModule[] replicateToModules)
        {
            SetProvider(
                TraceProviderFactory.CreateProvider(
                    moduleName, moduleGuid,
                    // MUST create new filter creator for each module for th each-category-filter
                    new InitCategoryFilter(InitCategoryFilter), new ChangeCategoryFilter(ChangeCategoryFilter),
                    // Use default setting getter, and not init setting getters
                    // DO NOT use setting getters for it, or else it must wait until file provider instantiated to obtain the setting
                    null,
                    // Replicating to other trace module types
                    GetReplicatingProviderTypeName(replicateToModules))
            );
            SetReplicateToModule(replicateToModules);
        }

        private static string GetReplicatingProviderTypeName(TraceModule[] replicateToModules)
        {
            // With nothing to replicate to, null is passed so the factory picks its own default
            // provider type.
            if (replicateToModules == null || replicateToModules.Length == 0)
            {
                return null;
            }

            // Null modules and modules without a provider are skipped; if none remain, a plain
            // CdfProvider is used.
            var safeTraceProvider = replicateToModules.Where(tm => tm != null && tm.TraceProvider != null);
            if (!safeTraceProvider.Any())
            {
                return typeof(CdfProvider).AssemblyQualifiedName;
            }

            // All replicas must implement ICdfProviderBackend
            if (safeTraceProvider.All(m => m.TraceProvider is ICdfProviderBackend))
            {
                return typeof(CdfToOtherDualProvider).AssemblyQualifiedName;
            }

            throw new ArgumentException("Must implement ICdfProviderBackend.", "replicateToModule");
        }

        private void SetReplicateToModule(TraceModule[] replicateToModules)
        {
            if (replicateToModules == null || replicateToModules.Length == 0)
            {
                return;
            }

            CdfToOtherDualProvider dp;
            // Only a CdfToOtherDualProvider can take replicas; any other provider type ignores the
            // list.
            if ((dp = TraceProvider as CdfToOtherDualProvider) != null)
            {
                dp.ReplicateTo =
                    replicateToModules.Where(tm => tm != null && tm.TraceProvider != null).Select(
                        tm => (ICdfProviderBackend) tm.TraceProvider).ToArray();

                // An empty array is stored as null, so traces carry null rather than an empty
                // replica list.
                if (dp.ReplicateTo.Length == 0)
                {
                    dp.ReplicateTo = null;
                }
            }
        }
    }
}
