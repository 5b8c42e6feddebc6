using System;
using System.Configuration;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Defines the parameters passed to a SettingGetter delegate
    /// </summary>
    public class SettingGetterContext
    {
        /// <summary>
        /// Return the current Provider
        /// </summary>
        public ITraceProvider Provider { get; set; }

        /// <summary>
        /// Extra optional context - can be anything.  Not used by this library.
        /// </summary>
        public Object ExtraContext { get; set; }
    }


    /// <summary>
    /// Gets a setting value for given provider and key
    /// </summary>
    /// <param name="context">Defines the parameters passed to a SettingGetter delegate</param>
    /// <param name="key">Setting key</param>
    /// <returns>Returns the setting value for the given key or null if not found</returns>
    public delegate String SettingGetter(SettingGetterContext context, String key);
}
