/*
 * Reads a .config XML file's system.diagnostics sections and builds a listener object for each
 * entry whose type derives from CtxTraceListener. It then either runs that listener's Install or
 * Uninstall hook, collects it as a provider, or puts it into Trace.Listeners.
 * ScanListenerCollections loads the file and walks trace/listeners, sharedListeners and each
 * source's listeners in that order. ScanListenerChildNodes keeps only types from this assembly,
 * and CreateGalretiaTraceListener constructs the object, copies its supported attributes and
 * initializes it. The static methods work on a file path, while the IDictionary overrides run
 * under the System.Configuration.Install framework and log to its Context.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

namespace Obrotro.Diagnostics.Tracing {
    /// <summary>
    /// Installer whose static methods can also be called directly, without the installer framework;
    /// it keeps no per-instance state beyond the installer Context.
    /// </summary>
    [System.CLSCompliant(false)]
    public class GalretiaTraceListenersInstaller : Installer {
        /// <exclude/>
        private delegate void ActionToExecute(CtxTraceListener galretiaListener);

        /// <summary>
        /// Config path next to the assembly of the runtime type, so a derived installer in another
        /// assembly reads its own file; for example C:\app\Foo.dll gives C:\app\Foo.dll.config.
        /// </summary>
        protected string AssemblyConfigFileName {
            get { return GetType().Assembly.Location + ".config"; }
        }

        /// <summary>
        /// Default used by the static methods when no file is passed: the entry assembly's path
        /// plus ".config", for example C:\app\App.exe.config.
        /// </summary>
        protected static string AppDomainConfigFileName {
            get { return Assembly.GetEntryAssembly().Location + ".config"; }
        }

        /// <summary>
        /// Strips the extension, then takes the directory and appends "Logs"; for example
        /// C:\app\Foo.dll gives C:\app\Logs\.
        /// </summary>
        protected string BuildLogsFolder() {
            var assemblyLocation = GetType().Assembly.Location;
            var fileExtension = System.IO.Path.GetExtension(assemblyLocation);
            return System.IO.Path.GetDirectoryName(assemblyLocation.Substring(0, assemblyLocation.Length - fileExtension.Length)) + @"\Logs\";
        }

        protected string BuildLogFileName(string extension) {
            // Null, empty, or dot-less extensions such as "log" are rejected before any path work.
            if (String.IsNullOrEmpty(extension) || !extension.StartsWith(".", StringComparison.Ordinal)) {
                throw new ArgumentException("Extension must start with a dot");
            }
            var assemblyLocation = GetType().Assembly.Location;
            var fileExtension = System.IO.Path.GetExtension(assemblyLocation);
            // For C:\app\Foo.dll and ".log", this gives C:\app\Foo, and the method returns
            // C:\app\Logs\Foo.log.
            var fileNameNoExtension = assemblyLocation.Substring(0, assemblyLocation.Length - fileExtension.Length);
            var dir = System.IO.Path.GetDirectoryName(fileNameNoExtension);
            return dir + @"\Logs\" + System.IO.Path.GetFileName(fileNameNoExtension) + extension;
        }

        /// <summary>
        /// Uses the installer assembly's config, not the entry assembly's config that the static
        /// overload defaults to.
        /// </summary>
        public void Install() {
            Install(AssemblyConfigFileName);
        }

        /// <summary>
        /// Each created listener is disposed right after its Install hook through using, so nothing
        /// created here stays alive or registered.
        /// </summary>
        public static void Install(string appConfigFile = null) {
            
            if (appConfigFile == null) {
                appConfigFile = AppDomainConfigFileName;
            }
            try {
                
                var logger = new ConsoleLogger();
                ScanListenerCollections(logger, appConfigFile,
                                        galretiaListener => { using (galretiaListener) { galretiaListener.Install(logger); } });
            } catch  {
                // Any failure undoes the whole file by running Uninstall on the same config;
                // errors from that undo are only traced.
                try {
                    Uninstall(appConfigFile);
                } catch (Exception ex) {
                    TraceModules.System.TraceError(ex.ToString());
                }
                // A bare rethrow keeps the original exception and stack, not one raised during the
                // undo.
                throw;
            }
        }

        public void Uninstall() {
            Uninstall(AssemblyConfigFileName);
        }

        /// <summary>
        /// Listeners are created and initialized but not disposed; the caller owns the returned
        /// objects. The cast throws InvalidCastException if a matching listener type does not
        /// implement ITraceProvider.
        /// </summary>
        public static IEnumerable<ITraceProvider> GetTraceProviders(string appConfigFile = null) {
            if (appConfigFile == null) {
                appConfigFile = AppDomainConfigFileName;
            }

            var providerList = new List<ITraceProvider>();
            // NullLogger keeps this query from writing the appConfigFile and attribute lines that
            // ConsoleLogger would print.
            ScanListenerCollections(new NullLogger(), appConfigFile, galretiaListener => { providerList.Add((ITraceProvider)galretiaListener); });
            return providerList;
        }

        /// <summary>
        /// Runs in three steps: dispose and unhook live listeners, run Uninstall hooks on fresh
        /// instances built from the file, then delete the file only if removeAppConfig is set.
        /// </summary>
        public static void Uninstall(string appConfigFile = null, bool removeAppConfig = false) {
            if (appConfigFile == null) {
                appConfigFile = AppDomainConfigFileName;
            }

            // Unhook any currently existing listeners

            var listeners = new TraceListener[Trace.Listeners.Count];
            // Copying to an array lets Remove run without changing the collection being
            // enumerated.
            Trace.Listeners.CopyTo(listeners, 0);
            for (var i = listeners.Length - 1; i >= 0; i--) {
                var galretiaListener = listeners[i] as CtxTraceListener;
                // ConsoleProvider instances are left attached; only other CtxTraceListener
                // instances are removed.
                if (galretiaListener != null && !(galretiaListener is ConsoleProvider)) {
                    try {
                        galretiaListener.Dispose();
                    } catch  {
                    }
                    // Dispose errors are swallowed above so that removal from Trace.Listeners
                    // still happens.
                    Trace.Listeners.Remove(galretiaListener);
                }
            }

            // Uninstall any listeners in the config file

            var logger = new ConsoleLogger();
            ScanListenerCollections(logger, appConfigFile,
                                    galretiaListener => { using (galretiaListener) { galretiaListener.Uninstall(logger); } });

            if (removeAppConfig && System.IO.File.Exists(appConfigFile)) {
                try {
                    System.IO.File.Delete(appConfigFile);
                } catch (Exception ex) {
                    // A failed delete is traced but not thrown, so the uninstall still counts as
                    // complete.
                    TraceModules.System.TraceError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// InitializeListenerIfNeeded reads the "enabled" attribute through Boolean.TryParse:
        /// "False" disables a listener, while a missing value or an unparsable one such as "no"
        /// leaves it enabled. Disabled listeners are then detached.
        /// </summary>
        public void ApplyEnabledAttribute() {
            var listeners = new TraceListener[Trace.Listeners.Count];
            Trace.Listeners.CopyTo(listeners, 0);
            for (var i = listeners.Length - 1; i >= 0; i--) {
                var galretiaListener = listeners[i] as CtxTraceListener;
                if (galretiaListener != null) {
                    galretiaListener.InitializeListenerIfNeeded();
                    if (!galretiaListener.Enabled) {
                        try {
                            galretiaListener.Dispose();
                        } finally {
                            // The finally block removes the listener even if Dispose throws; that
                            // exception still propagates and stops the loop.
                            Trace.Listeners.Remove(galretiaListener);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is intended for code running inside a dedicated process such as an SDK app, a test app, a
        /// front-end service, or a worker process. It is not intended for code running inside shared host processes.
        /// The reason for this is that this method
        /// can clear Trace.Listeners of instances that were created with explicit instance methods or static methods.
        /// The application developer would then have to implement code to keep track of those instances and to reinsert
        /// them after calling this method.
        /// </summary>
        public void ApplyAppConfigFile() {
            // Uses the installer assembly's config rather than the entry assembly's.
            ApplyAppConfigFile(AssemblyConfigFileName);
        }

        /// <summary>
        /// This method is intended for code running inside a dedicated process such as an SDK app, a test app, a
        /// front-end service, or a worker process. It is not intended for code running inside shared host processes.
        /// The reason for this is that this method
        /// can clear Trace.Listeners of instances that were created with explicit instance methods or static methods.
        /// The application developer would then have to implement code to keep track of those instances and to reinsert
        /// them after calling this method.
        /// </summary>
        public static void ApplyAppConfigFile(string appConfigFile = null) {
            
            if (appConfigFile == null) {
                appConfigFile = AppDomainConfigFileName;
            }

            IInstallerLogger logger = new ConsoleLogger();
            // Writes a blank line first, then the file path, matching the output of
            // ScanListenerCollections.
            logger.LogMessage();
            logger.LogMessage("appConfigFile={0}", appConfigFile);
            
            // Create a map of the listeners that are available in the config file
            var sharedListeners = new Dictionary<string, XmlNode>(StringComparer.OrdinalIgnoreCase);

            // With no resolver, the XML load does not fetch external DTDs or entities.
            var xmlDocument = new XmlDocument {XmlResolver = null};
            // Unlike ScanListenerCollections, a missing file throws here instead of being treated
            // as an empty config.
            xmlDocument.Load(appConfigFile);
            var sharedListenersSectionNode = xmlDocument.DocumentElement.SelectSingleNode(@"/configuration/system.diagnostics/sharedListeners");
            if (sharedListenersSectionNode != null && sharedListenersSectionNode.ChildNodes != null) {
                foreach (XmlNode sharedListenerNode in sharedListenersSectionNode.ChildNodes) {
                    if (sharedListenerNode is XmlElement) {
                        var nameAttribute = sharedListenerNode.Attributes["name"];
                        // A shared entry needs both a name and a type, which is why later lookups
                        // can read its type attribute without a null check.
                        if (nameAttribute == null || sharedListenerNode.Attributes["type"] == null) {
                            continue;
                        }
                        // The dictionary ignores case, so two shared names differing only in case
                        // make Add throw an ArgumentException.
                        sharedListeners.Add(nameAttribute.Value, sharedListenerNode);
                    }
                }
            }

            // Iterate through the listeners to see which ones are currently being used
            var listenersSectionNode = xmlDocument.DocumentElement.SelectSingleNode(@"/configuration/system.diagnostics/trace/listeners");
            if (listenersSectionNode != null && listenersSectionNode.ChildNodes != null) {
                // The clear runs only when a trace/listeners section exists, and it removes every
                // current listener, including ones not created from this file.
                Trace.Listeners.Clear();

                foreach (XmlNode listenerNode in listenersSectionNode.ChildNodes) {
                    // Only "add" elements, matched without regard to case, are processed; "remove"
                    // and "clear" entries are skipped.
                    if (!(listenerNode is XmlElement) || !listenerNode.Name.Equals("Add", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    var nameAttribute = listenerNode.Attributes["name"];
                    if (nameAttribute == null) {
                        continue;
                    }
                    var typeAttribute = listenerNode.Attributes["type"];
                    if (typeAttribute != null) {
                        // Type.GetType returns null for a type it cannot find, so an unresolvable
                        // entry is silently skipped.
                        var type = Type.GetType(typeAttribute.Value);
                        if (type == null) {
                            continue;
                        }
                        // Non-CtxTraceListener types come back as null, so ordinary listeners in
                        // the file are not re-added after the clear; unlike
                        // ScanListenerChildNodes, no assembly check applies here.
                        var galretiaListener = CreateGalretiaTraceListener(logger, listenerNode, nameAttribute.Value, type);
                        if (galretiaListener == null) {
                            continue;
                        }
                        if (galretiaListener.Enabled) {
                            Trace.Listeners.Add(galretiaListener);
                        } else {
                            // Disabled listeners are disposed, which drops their name from the
                            // weak-reference registry.
                            galretiaListener.Dispose();
                        }
                    } else {
                        XmlNode sharedListenerNode;
                        // An add entry with a name but no type refers to a sharedListeners entry,
                        // whose own node supplies the type, attributes and name.
                        var found = sharedListeners.TryGetValue(nameAttribute.Value, out sharedListenerNode);
                        if (found) {
                            var type = Type.GetType(sharedListenerNode.Attributes["type"].Value);
                            if (type == null) {
                                continue;
                            }
                            var galretiaListener = CreateGalretiaTraceListener(logger, sharedListenerNode, sharedListenerNode.Attributes["name"].Value, type);
                            if (galretiaListener == null) {
                                continue;
                            }
                            if (galretiaListener.Enabled) {
                                Trace.Listeners.Add(galretiaListener);
                            } else {
                                galretiaListener.Dispose();
                            }
                        }
                    }
                }
            }
        }

        // Common methods for logging installations

        public override void Install(IDictionary stateSaver) {
            // ContextLogger sends output to the installer Context; errors are logged and rethrown
            // so the framework can start its rollback.
            var logger = new ContextLogger(Context);
            try {
                base.Install(stateSaver);
                ScanListenerCollections(logger, AssemblyConfigFileName,
                                        galretiaListener => { using (galretiaListener) { galretiaListener.Install(logger); } });
            } catch (Exception ex) {
                logger.LogMessage(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Rollback reverses Install by running Uninstall hooks, and it traces errors instead of
        /// rethrowing them.
        /// </summary>
        public override void Rollback(IDictionary savedState) {
            var logger = new ContextLogger(Context);
            try {
                base.Rollback(savedState);
                ScanListenerCollections(logger, AssemblyConfigFileName,
                                        galretiaListener => { using (galretiaListener) { galretiaListener.Uninstall(logger); } });
            } catch (Exception ex) {
                TraceModules.System.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Same steps as the static Uninstall, but it uses the installer assembly's config and
        /// never deletes the file.
        /// </summary>
        public override void Uninstall(IDictionary savedState) {
            var logger = new ContextLogger(Context);
            try {
                base.Uninstall(savedState);

                // Unhook any currently existing listeners

                var listeners = new TraceListener[Trace.Listeners.Count];
                Trace.Listeners.CopyTo(listeners, 0);
                // Walking a copied array in reverse lets listeners be removed from Trace.Listeners
                // safely while looping.
                for (var i = listeners.Length - 1; i >= 0; i--){
                    var galretiaListener = listeners[i] as CtxTraceListener;
                    if (galretiaListener != null && !(galretiaListener is ConsoleProvider)) {
                        try {
                            galretiaListener.Dispose();
                        } catch {
                        }
                        Trace.Listeners.Remove(galretiaListener);
                    }
                }
                
                // Uninstall any listeners in the config file
                
                ScanListenerCollections(logger, AssemblyConfigFileName,
                                        galretiaListener => { using (galretiaListener) { galretiaListener.Uninstall(logger); } });
            } catch (Exception ex) {
                logger.LogMessage(ex.ToString());
                throw;
            }
        }

        private static void ScanListenerCollections(IInstallerLogger logger, string appConfigFile, ActionToExecute action) {

            // Null and empty paths are rejected before any logging or file access.
            if (String.IsNullOrEmpty(appConfigFile)) {
                throw new ArgumentException("cannot be empty", "appConfigFile");
            }

            logger.LogMessage();
            logger.LogMessage("appConfigFile={0}", appConfigFile);

            var xmlDocument = new XmlDocument { XmlResolver = null };

            // A missing file or directory means there is nothing to scan; other load errors, such
            // as malformed XML, propagate.
            try {
                xmlDocument.Load(appConfigFile);
            }
            catch (System.IO.DirectoryNotFoundException) {
                return;
            }
            catch (System.IO.FileNotFoundException) {
                return;
            }

            var listenersSectionNode =
                    xmlDocument.DocumentElement.SelectSingleNode(
                            @"/configuration/system.diagnostics/trace/listeners");
            if (listenersSectionNode != null && listenersSectionNode.ChildNodes != null) {
                ScanListenerChildNodes(logger, listenersSectionNode.ChildNodes, action);
            }

            // An entry declared with a type in several sections is created and acted on once for
            // each section. Name-only references are skipped later because they have no type.
            var sharedListenersSectionNode =
                    xmlDocument.DocumentElement.SelectSingleNode(@"/configuration/system.diagnostics/sharedListeners");
            if (sharedListenersSectionNode != null && sharedListenersSectionNode.ChildNodes != null) {
                ScanListenerChildNodes(logger, sharedListenersSectionNode.ChildNodes, action);
            }
            
            var sourcesSectionNode =
                    xmlDocument.DocumentElement.SelectSingleNode(@"/configuration/system.diagnostics/sources");
            if (sourcesSectionNode != null && sourcesSectionNode.ChildNodes != null) {
                foreach (XmlNode sourceNode in sourcesSectionNode.ChildNodes) {
                    if (sourceNode is XmlElement) {
                        // The relative path selects the listeners child element of each source.
                        var localListenersSectionNode = sourceNode.SelectSingleNode(@"listeners");
                        if (localListenersSectionNode != null) {
                            ScanListenerChildNodes(logger, localListenersSectionNode.ChildNodes, action);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Iterates through child nodes of a listeners section, processes each node if it's a ObrotroTraceListener, skips everything else
        /// </summary>
        private static void ScanListenerChildNodes(IInstallerLogger logger, XmlNodeList listenersNodeList, ActionToExecute action){
            // Each qualifying element gets its own new instance, and the action decides whether it
            // is disposed.
            foreach (XmlNode listenerNode in listenersNodeList) {
                if (listenerNode is XmlElement) {
                    var typeAttribute = listenerNode.Attributes["type"];
                    if (typeAttribute == null) {
                        continue;
                    }
                    var type = Type.GetType(typeAttribute.Value);
                    // Only types defined in the same assembly as this installer are handled;
                    // listener types from other assemblies are ignored.
                    if (type == null || type.Assembly != Assembly.GetExecutingAssembly()) {
                        continue;
                    }
                    var nameAttribute = listenerNode.Attributes["name"];
                    if (nameAttribute == null) {
                        continue;
                    }
                    var galretiaListener = CreateGalretiaTraceListener(logger, listenerNode, nameAttribute.Value, type);
                    if (galretiaListener != null) {
                            action(galretiaListener);
                    }
                }
            }
        }

        /// <summary>
        /// If initializeData is present, it is passed as the only string argument to the type's
        /// constructor; otherwise the parameterless constructor is used.
        /// </summary>
        private static CtxTraceListener CreateGalretiaTraceListener(IInstallerLogger logger, XmlNode listenerNode, string name, Type type) {
            
            logger.LogMessage();
            logger.LogMessage("{0}:", name);

            TraceListener traceListener;
            var initializeDataAttribute = listenerNode.Attributes["initializeData"];
            if (initializeDataAttribute != null) {
                logger.LogMessage("initializeData={0}", initializeDataAttribute.Value);
                traceListener = (TraceListener)Activator.CreateInstance(type, initializeDataAttribute.Value);
            } else {
                traceListener = (TraceListener)Activator.CreateInstance(type);
            }
            // The name must be set before initialization, because initialization registers and
            // looks up instances by Name and derives the default module GUID from it.
            traceListener.Name = name;

            var galretiaListener = traceListener as CtxTraceListener;
            if (galretiaListener != null) {
                // Now set the rest of the supported attributes
                var attributesToSet = galretiaListener.InternalGetSupportedAttributes();
                // The base class lists only "enabled", so "moduleGuid" is copied only when a
                // derived type lists it. Otherwise ModuleGuid falls back to an RFC 4122 GUID
                // generated from the name.
                if (attributesToSet != null) {
                    // The configuration file might have a listener with a non-default types

                    galretiaListener.Attributes.Clear();
                    foreach (var attributeName in attributesToSet) {
                        // Attributes listed as supported but missing from the node are simply left
                        // out, so InitializeProvider sees null for them and applies its defaults.
                        var listenerNodeAttribute = listenerNode.Attributes[attributeName];
                        if (listenerNodeAttribute != null) {
                            galretiaListener.Attributes.Add(attributeName, listenerNodeAttribute.Value);
                            logger.LogMessage("Attributes[\"{0}\"] = {1}", attributeName, listenerNodeAttribute.Value);
                        }
                    }
                }
                // If a live instance of the same type is already registered under this name, its
                // fields are copied instead, and the attributes set above are not read. If
                // initialization throws, Enabled becomes false.
                galretiaListener.InitializeListenerIfNeeded();
                logger.LogMessage("ModuleGuid={0}", galretiaListener.ModuleGuid);
                return galretiaListener;
            }
            // Listeners that are not CtxTraceListener are only created to check their type.
            // They are disposed and null is returned, and Dispose errors are ignored.
            try{
                // Any other listener type was created only to check its type; it is disposed here,
                // Dispose errors are ignored, and null is returned.
                traceListener.Dispose();
            } catch {
            }
            return null;
        }
    }
}
