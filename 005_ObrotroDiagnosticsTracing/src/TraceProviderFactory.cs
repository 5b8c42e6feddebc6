using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Factory class used to create tracing providers for trace modules as defined by the TraceModuleAttribute marked types
    /// </summary>
    public static class TraceProviderFactory
    {
        /// <summary>
        /// Null until first read of ProviderType, which then fills it with the default.
        /// </summary>
        private static string s_providerType;

        /// <summary>
        /// Default category filter enabling all trace categories
        /// </summary>
        public const TraceCategoryIds DefaultCategoryFilter = TraceCategoryIds.All;

        /// <summary>
        /// Default prefix which prepends all app.config settings names in the AttributeSettingGetter
        /// </summary>
        public const string DefaultAppSettingsPrefix = "";

        /// <summary>
        /// Indicates whether throwing is enabled on any exception scenario, such as setting getter or provider creation failures
        /// </summary>
        public const bool DefaultThrowEnabled = false;

        /// <summary>
        /// Allow external providers to be created by default
        /// </summary>
        public const bool DefaultExternalProviderLoadingAllowed = true;

        /// <summary>
        /// Allow TraceSource overrides by default
        /// </summary>
        public const bool DefaultTraceSourceOverrideAllowed = false;


        /// <summary>
        /// Disables creation of log instances via TraceProviderFactory (not the global instance!) with type name "Instance".
        /// Instance log listeners are intended to be reserved for processes that are guaranteed to have permissions to
        /// create all defined 'log instance' output files - avoiding unexpected failures due at runtime due to permission 
        /// problems with any non-global instance and thus avoiding a need for exception handling logic.
        /// </summary>
        public static void DisableLogInstanceProvider()
        {
            // Once false, the ProviderType setter stops storing new values, so the factory keeps
            // creating whatever type was current.
            s_logInstanceProviderEnabled = false;
        }


        /// <summary>
        /// Return default provider type
        /// </summary>
        public static String DefaultProviderType
        {
            // The name is derived from the type, so it follows a rename of CdfProvider.
            get { return typeof(CdfProvider).Name; }
        }


        /// <summary>
        /// Return / set default provider type, which can be overridden by app settings on a per module basis
        /// </summary>
        public static String ProviderType
        {
            get { if (s_providerType == null) s_providerType = DefaultProviderType;  return s_providerType; }
            // Assigning the current value returns early without tracing; otherwise a null or empty
            // value becomes the default type name, and the resulting value is always traced, even
            // when the setter ignored the new value.
            set { if (value == s_providerType) return; { if (s_logInstanceProviderEnabled) s_providerType = CorrectProviderType(value); } TraceModules.System.TraceInformation("TraceProviderFactory.ProviderType=\"{0}\"", s_providerType); }
        }
        static string CorrectProviderType(string value) { return String.IsNullOrEmpty(value) ? TraceProviderFactory.DefaultProviderType : value; }


        /// <summary>
        /// Initializes the factory with a custom category filter for new provider instances.
        /// Default is TraceCategoryIds.All - export all trace categories
        /// </summary>
        public static TraceCategoryIds CategoryFilter { get { return s_categoryFilter; } set { s_categoryFilter = value; } }


        /// <summary>
        /// Application settings prefix used by the factory.  If null or empty then text value is null, else text value has a "." appended
        /// </summary>
        public static String AppSettingsPrefix { get { return s_appSettingsPrefix; } set { var trimmed = (value == null) ? "" : value.Trim(new char[] { ' ', '.' }); s_appSettingsPrefix = trimmed.Length > 0 ? trimmed + "." : ""; } }


        /// <summary>
        /// Indicates whether throwing is enabled on any exception scenario, such as setting getter or provider creation failures.
        /// </summary>
        public static bool ThrowEnabled { get { return s_throwEnabled; } set { s_throwEnabled = value; } }


        /// <summary>
        /// Default setting getter - reads settings from the .app.config file used to host the caller application including for each module
        /// </summary>
        public static SettingGetter DefaultSettingGetter => (SettingGetterContext context, String key) => ConfigurationManager.AppSettings[key];


        /// <summary>
        /// Current setting getter, which defaults to DefaultSettingGetter
        /// </summary>
        public static SettingGetter SettingGetter { get { return s_settingGetter; } set { s_settingGetter = value ?? DefaultSettingGetter; } }


        /// <summary>
        /// External Provider Loading allowance. When disabled, the provider must be a built-in provider name.
        /// See also: DefaultThrowEnabled
        /// </summary>
        public static bool ExternalProviderLoadingAllowed { get { return s_externalProviderLoadingAllowed; } set { s_externalProviderLoadingAllowed = value; } }


        /// <summary>
        /// Default external provider loader
        /// </summary>
        public static ExternalProviderLoader DefaultExternalProviderLoader => (String providerTypeString, String moduleName) =>
            {
                Type providerType = Type.GetType(providerTypeString);
                if (providerType == null)
                {
                    throw new TypeLoadException(string.Format(CultureInfo.InvariantCulture, "Invalid provider type string \"{0}\" configured for module \"{1}\"", providerTypeString, moduleName));
                }
                // The provider type must have a public constructor that takes the module name as a
                // string; Activator throws otherwise.
                return (ITraceProvider)Activator.CreateInstance(providerType, moduleName);
            };


        /// <summary>
        /// Current external provider loader, which defaults to DefaultExternalProviderLoader
        /// </summary>
        public static ExternalProviderLoader ExternalProviderLoader { get { return s_externalProviderLoader; } set { s_externalProviderLoader = value ?? DefaultExternalProviderLoader; } }


        /// <summary>
        /// Indicates whether the TraceSource settings are allowed to override the config file settings.
        /// This may be used to configure common logging settings 'per process' rather than per product, 
        /// yet enabling logging for a product logs its entries to a product specific file.
        /// </summary>
        public static bool TraceSourceOverrideAllowed { get { return s_traceSourceOverrideEnabled; } set { s_traceSourceOverrideEnabled = value; } }


        /// <summary>
        /// Given a provider module installer type, return the associated TraceModuleAttribute
        /// </summary>
        /// <param name="traceModuleInstallerType">Module type - typically a trace module installer type</param>
        /// <returns></returns>
        public static TraceModuleAttribute GetTraceModuleAttribute(Type traceModuleInstallerType)
        {
            if (traceModuleInstallerType == null)
            {
                throw new ArgumentNullException("traceModuleInstallerType");
            }
            object[] attrs = traceModuleInstallerType.GetCustomAttributes(typeof(TraceModuleAttribute), false);
            if ((attrs == null) || (attrs.Length == 0))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "CDF module type: {0} should be marked with [TraceModuleAttribute(...)]", traceModuleInstallerType.FullName));
            }
            // Inherited attributes are not searched; if several are present only the first is
            // used.
            return (TraceModuleAttribute)attrs[0];
        }


        /// <summary>
        /// Create the default implementation of ITraceProvider or a derived class based on the module type.
        /// This API can be used to override a pre-existing moduleGuid, useful when replacing a module (and TraceModuleAttribute) with another module to operate with previously created CDF configuration files.
        /// </summary>
        /// <param name="traceModuleInstallerType">Type to get TraceModuleAttribute - typically a trace module installer type</param>
        /// <param name="initCategoryFilter">Init delegate to call back to set the trace category filter</param>
        /// <param name="changeCategoryFilter">Change delegate to call back when the filter changes</param>
        /// <param name="settingGetter">Setting getter to use - if null uses the currently configured settings getter</param>
        /// <param name="providerTypeName">Allows the provider type to be overriden (by hard-wired OUTSIDE the normal source setting priority).  If passed null, it will be set to the current provider type upon engaging the CreateProvider method.</param>
        /// <returns>Return the ITraceProvider instance</returns>
        public static ITraceProvider CreateProvider(Type traceModuleInstallerType, InitCategoryFilter initCategoryFilter, ChangeCategoryFilter changeCategoryFilter, SettingGetter settingGetter = null, string providerTypeName = null)
        {
            var tma = GetTraceModuleAttribute(traceModuleInstallerType);
            return CreateProvider(tma.ModuleName, tma.ModuleGuid, initCategoryFilter, changeCategoryFilter, settingGetter, providerTypeName);
        }


        /// <summary>
        /// Create the default implementation of ITraceProvider or a derived class based on the module type.
        /// This API can be used to override a pre-existing moduleGuid, useful when replacing a module (and TraceModuleAttribute) with another module to operate with previously created CDF configuration files.
        /// </summary>
        /// <param name="moduleName">The module name to use, either to create a trace provider of to look up an existing instance</param>
        /// <param name="moduleGuid">The module guid (Globally Unique ID) which is used with the CDF to generate the log file based on a pre-defined dir/log filename pattern</param>
        /// <param name="initCategoryFilter">Init delegate to call back to set the trace category filter</param>
        /// <param name="changeCategoryFilter">Change delegate to call back when the filter changes</param>
        /// <param name="settingGetter">Setting getter to use - if null uses the currently configured settings getter</param>
        /// <param name="providerTypeName">Allows the provider type to be overriden (by hard-wired OUTSIDE the normal source setting priority).  If passed null, it will be set to the current provider type upon engaging the CreateProvider method.</param>
        /// <returns>Return the ITraceProvider instance</returns>
        public static ITraceProvider CreateProvider(string moduleName, string moduleGuid, InitCategoryFilter initCategoryFilter, ChangeCategoryFilter changeCategoryFilter, SettingGetter settingGetter = null, string providerTypeName = null)
        {
            if (settingGetter == null)
            {
                settingGetter = s_settingGetter;
            }
            if (String.IsNullOrEmpty(moduleGuid))
            {
                // With no GUID given, one is derived from the module name, so the same name yields
                // the same GUID on every run.
                moduleGuid = Rfc4122.GenerateGuidFromName(moduleName).ToString();
            }

            //  If hard-wired provider name supplied, use a getter that simply returns the hard-wired provider name
            if (providerTypeName != null)
            {
                // This wraps the getter, so only the Type key is forced and all other keys still
                // reach the configured source.
                settingGetter = GetHardwiredProviderTypeSettingGetter(providerTypeName, settingGetter);
            }

            //  If hard-wired moduleGuid supplied, use a getter that simply returns the hard-wired moduleGuid
            return InternalCreateProvider(moduleName, moduleGuid, initCategoryFilter, changeCategoryFilter, GetHardwiredModuleGuidSettingGetter(moduleGuid, settingGetter));
        }


        static ITraceProvider InternalCreateProvider(string moduleName, string moduleGuid, InitCategoryFilter initCategoryFilter, ChangeCategoryFilter changeCategoryFilter, SettingGetter interceptedSettingGetter)
        {
            //  If already created, return back existing provider instance...
            CtxTraceListener tmp;
            // One provider per module name: a second call returns the registered instance and
            // ignores its new arguments and getter.
            if (CtxTraceListener.LookupInstance(moduleName, out tmp))
            {
                return (ITraceProvider)tmp;
            }

            //  Switch logging or tracing target in order of source priority...
            ITraceProvider provider = null;

            //  Keep a handy null provider instance around
            var nullProvider = new NullProvider(moduleName, moduleGuid);
            // The null provider stands in until a real provider exists so the getters can build
            // module-specific keys from its ModuleName.
            var context = new SettingGetterContext
            {
                Provider = nullProvider,
            };
            SettingGetter attributeSettingGetter;

            //  Use the app.config file or direct TraceSource object (and if found and matches the module name
            //  AND the switch level is not off, use it as the logging/tracing target)...
            if (s_traceSourceOverrideEnabled)
            {
                string traceSourceOverrideEnabled = interceptedSettingGetter(context, "TraceSourceOverrideEnabled");
                // A missing setting counts as enabled; only the text "false", in any case, turns
                // the override off.
                if ((traceSourceOverrideEnabled == null) ||
                    (!traceSourceOverrideEnabled.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        TraceSourceProvider candidateProvider = new TraceSourceProvider(moduleName);
                        // A source whose switch is Off is skipped, so configuration falls through
                        // to the config-driven provider below.
                        if (candidateProvider.Switch.Level != SourceLevels.Off)
                        {
                            provider = candidateProvider;
                            foreach (var el in candidateProvider.Listeners)
                            {
                                CtxTraceListener ctl = el as CtxTraceListener;
                                if (ctl != null)
                                {
                                    ctl.SetChangeCategoryFilterCallback(changeCategoryFilter);
                                }
                            }
                            // This path returns early, so the category filter init and
                            // InMemoryTracing setup below never run for a TraceSource provider.
                            return provider;
                        }
                    }
                    catch
                    {
                        //  Ignore errors trying to obtain a TraceSource for this module.
                    }
                }
            }

            //  Use the app.config file to select the trace provider type (if specified for the module)...
            attributeSettingGetter = GetAttributeSettingGetter(interceptedSettingGetter);
            try
            {
                String value = attributeSettingGetter(context, "Type");
                if (!String.IsNullOrEmpty(value))
                {
                    // An empty Type setting leaves provider null, and the factory default is used
                    // below.
                    provider = CreateProviderFromTypeString(CorrectProviderType(value), moduleName);
                    if (provider != null)
                    {
                        // From here on module-specific keys are looked up through the new
                        // provider's ModuleName.
                        context.Provider = provider;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unless throwing is enabled, a failure here is only logged and creation goes on
                // with the default type.
                TraceModules.System.TraceError(ex.ToString());
                if (s_throwEnabled)
                {
                    throw;
                }
            }

            //  Use the default trace provider type as defined in this factory class or the inbox setting gathered ealier from the application manifest...
            try
            {
                CtxTraceListener tmpProvider;

                // Don't apply category filter to InMemoryTracing to prevent creating of InMemoryTracing listener instance
                if (moduleName != "Diagnostics.Tracing.InMemory")
                {
                    string value = attributeSettingGetter(context, "CategoryFilter");
                    if (String.IsNullOrEmpty(value))
                    {
                        initCategoryFilter(s_categoryFilter);
                    }
                    else
                    {
                        TraceCategoryIds ids = TraceCategoryIds.All;
                        bool parsed = false;
                        try
                        {
                            // Enum.Parse first accepts names such as "Error, Warning"; a plain
                            // integer string is also accepted, so the Int32 retry mainly covers
                            // strings Enum.Parse rejects.
                            ids = (TraceCategoryIds)Enum.Parse(typeof(TraceCategoryIds), value);
                            parsed = true;
                        }
                        catch
                        {
                        }
                        if (!parsed)
                        {
                            try
                            {
                                ids = (TraceCategoryIds)Int32.Parse(value, CultureInfo.InvariantCulture);
                                parsed = true;
                            }
                            catch
                            {
                            }
                        }
                        if (!parsed)
                        {
                            if (s_throwEnabled)
                            {
                                throw new ConfigurationErrorsException(string.Format(CultureInfo.InvariantCulture, "Unable to parse CategoryFilter from \"{0}\" for module \"{1}\"", value, moduleName));
                            }
                        }
                        // An unparsable filter becomes -1, all bits set, so every category is kept
                        // rather than failing the module.
                        initCategoryFilter(parsed ? (TraceCategoryIds)ids : (TraceCategoryIds)(-1));
                    }
                }
                if (provider == null)
                {
                    // Reached when no Type setting was given or its creation failed and threw
                    // nothing.
                    provider = CreateProviderFromTypeString(ProviderType, moduleName);
                    context.Provider = provider;
                }

                /// HACK: If this is a CtxTraceListener then attempt to re-initialize it with the attributeSettingGetter.
                ///       This occurs to support the case of a engaging the early global TraceLogProvider then later creating
                ///       a new instance with the given moduleName...
                tmpProvider = provider as CtxTraceListener;
                if (tmpProvider != null)
                {
                    tmpProvider.SetChangeCategoryFilterCallback(changeCategoryFilter);
                    // The provider may hand back another instance than itself, which then has to
                    // be registered in its place.
                    var candidateProvider = tmpProvider.InitializeProvider(attributeSettingGetter, false);
                    if (!ReferenceEquals(candidateProvider, tmpProvider))
                    {
                        // HACK: Instance is not same as initial provider instance; must replace and re-initialize
                        CtxTraceListener.ReplaceInstance(candidateProvider);
                        candidateProvider.SetChangeCategoryFilterCallback(changeCategoryFilter);
                        // The replacement gets the same callback and initialization as the first
                        // instance.
                        candidateProvider.InitializeProvider(attributeSettingGetter, false);
                        provider = (ITraceProvider)candidateProvider;
                    }

                    if (InMemoryTracing.Enabled)
                    {
                        InMemoryTracing.InitTraceProvider(provider);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
                // On any failure here the null provider is returned, so callers always receive a
                // usable object unless throwing is enabled.
                provider = nullProvider;
                if (s_throwEnabled)
                {
                    throw;
                }
            }
            return provider;
        }



        internal static SettingGetter GetAttributeSettingGetter(SettingGetter settingGetter) => new SettingGetter
        (
            delegate(SettingGetterContext context, string key)
            {
                string realKey;
                if ((context.Provider != null) && (context.Provider.ModuleName != null))
                {
                    // The module-specific key wins. Example: prefix "App." and module "Db" with
                    // key "Type" try "App.TraceProvider.Db.Type", then "App.TraceProvider.Type".
                    realKey = s_appSettingsPrefix + "TraceProvider" + "." + context.Provider.ModuleName + "." + key;
                    string realValue = settingGetter(context, realKey);
                    if (realValue != null)
                    {
                        return realValue;
                    }
                }
                realKey = s_appSettingsPrefix + "TraceProvider" + "." + key;
                // Falls back to the key shared by all modules, so a module inherits the general
                // setting.
                return settingGetter(context, realKey);
            }
        );


        internal static SettingGetter GetHardwiredProviderTypeSettingGetter(string providerTypeName, SettingGetter settingGetter) => new SettingGetter
        (
            delegate(SettingGetterContext context, string key)
            {
                if (providerTypeName != null)
                {
                    string realKey;
                    if ((context.Provider != null) && (context.Provider.ModuleName != null))
                    {
                        realKey = s_appSettingsPrefix + "TraceProvider" + "." + context.Provider.ModuleName + "." + "Type";
                    }
                    else
                    {
                        realKey = s_appSettingsPrefix + "TraceProvider" + "." + "Type";
                    }
                    // The comparison ignores case; only the Type key for the current module is
                    // intercepted, or the shared key when no module name is known.
                    if ((key.Equals(realKey, StringComparison.OrdinalIgnoreCase)))
                        return providerTypeName;
                }
                return settingGetter(context, key);
            }
        );


        internal static SettingGetter GetHardwiredModuleGuidSettingGetter(string moduleGuid, SettingGetter settingGetter) => new SettingGetter
        (
            delegate(SettingGetterContext context, string key)
            {
                string realKey;
                if ((moduleGuid != null) && (context.Provider != null))
                {
                    // Only the module's own moduleGuid key, or the shared key without a provider,
                    // returns the given GUID; all other keys pass through.
                    realKey = s_appSettingsPrefix + "TraceProvider" + "." + context.Provider.ModuleName + "." + "moduleGuid";
                }
                else
                {
                    realKey = s_appSettingsPrefix + "TraceProvider" + "." + "moduleGuid";
                }
                if ((key.Equals(realKey, StringComparison.OrdinalIgnoreCase)))
                    return moduleGuid;
                return settingGetter(context, key);
            }
        );


        static ITraceProvider CreateProviderFromTypeString(string providerTypeString, string moduleName)
        {
            // A comma marks an assembly-qualified name, and only those go to the external loader;
            // short names must match a built-in type.
            if (s_externalProviderLoadingAllowed && providerTypeString.Contains(","))
            {
                return s_externalProviderLoader(providerTypeString, moduleName);
            }

            foreach (Type t in new Type[] { typeof(CdfProvider), typeof(CsvProvider), typeof(ConsoleProvider), typeof(LogFileProvider), typeof(SmsProvider), typeof(SplunkProvider), typeof(DebugProvider), typeof(NullProvider), typeof(SystemdProvider) })
            {
                // Matches either the short or the full type name, so "ConsoleProvider" and its
                // full namespace-qualified name both work.
                if ((t.Name == providerTypeString) || (t.FullName == providerTypeString))
                {
                    return (ITraceProvider)Activator.CreateInstance(t, moduleName);
                }
            }
            // An unknown name throws; the callers catch it and log it, or rethrow it when throwing
            // is enabled.
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid provider type string \"{0}\" configured for module \"{1}\"", providerTypeString, moduleName));
        }


        internal static bool s_logInstanceProviderEnabled = true;
        static TraceCategoryIds s_categoryFilter = DefaultCategoryFilter;
        static String s_appSettingsPrefix = DefaultAppSettingsPrefix;
        static bool s_throwEnabled = DefaultThrowEnabled;
        static SettingGetter s_settingGetter = DefaultSettingGetter;
        static bool s_externalProviderLoadingAllowed = DefaultExternalProviderLoadingAllowed;
        static ExternalProviderLoader s_externalProviderLoader = DefaultExternalProviderLoader;
        static bool s_traceSourceOverrideEnabled = DefaultTraceSourceOverrideAllowed;
    }
}
