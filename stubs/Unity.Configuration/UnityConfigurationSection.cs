// Stand-in for Unity.Configuration (the XML configuration of the Unity container; not served on
// NuGet): the section type and the LoadConfiguration calls that 013 PipelineManager makes. It
// reads the subset of Unity's <unity> schema that MonitorPlugin.config uses: <alias>,
// <namespace>, <assembly>, and in <container> each <register type mapTo name> with an optional
// <lifetime type="singleton|transient"/> and <property> elements whose value is a value="..."
// attribute, a dependencyName/dependencyType attribute, a <dependency name type/> child or an
// <array> of <dependency/> and <value value/> children.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace Microsoft.Practices.Unity.Configuration
{
    /// <summary>
    /// The &lt;unity&gt; configuration section; it keeps the section's XML and applies it to a
    /// container.
    /// </summary>
    public class UnityConfigurationSection : ConfigurationSection
    {
        private XElement m_Section;

        protected override void DeserializeSection(XmlReader reader)
        {
            m_Section = XElement.Load(reader);
        }

        /// <summary>
        /// Registers every &lt;register&gt; of the section's unnamed (or first) container.
        /// </summary>
        public void Configure(IUnityContainer container)
        {
            XNamespace ns = m_Section.Name.Namespace;
            var aliases = m_Section.Elements(ns + "alias").ToDictionary(a => (string)a.Attribute("alias"), a => (string)a.Attribute("type"));
            var namespaces = m_Section.Elements(ns + "namespace").Select(n => (string)n.Attribute("name")).ToList();
            var assemblies = m_Section.Elements(ns + "assembly").Select(a => (string)a.Attribute("name")).ToList();
            Func<string, Type> resolve = name => ResolveType(name, aliases, namespaces, assemblies);

            var containers = m_Section.Elements(ns + "container").ToList();
            XElement containerElement = containers.FirstOrDefault(c => c.Attribute("name") == null) ?? containers.FirstOrDefault();
            if (containerElement == null)
            {
                return;
            }

            foreach (XElement register in containerElement.Elements(ns + "register"))
            {
                Type from = resolve((string)register.Attribute("type"));
                Type to = register.Attribute("mapTo") != null ? resolve((string)register.Attribute("mapTo")) : from;
                string name = (string)register.Attribute("name");

                // Lifetime values other than singleton or transient, such as perthread or
                // external, which Unity's configuration schema accepts, throw a
                // ConfigurationErrorsException in this stub.
                ITypeLifetimeManager lifetime = null;
                XElement lifetimeElement = register.Element(ns + "lifetime");
                if (lifetimeElement != null)
                {
                    string lifetimeType = (string)lifetimeElement.Attribute("type");
                    if (string.Equals(lifetimeType, "singleton", StringComparison.OrdinalIgnoreCase))
                    {
                        lifetime = new ContainerControlledLifetimeManager();
                    }
                    else if (string.Equals(lifetimeType, "transient", StringComparison.OrdinalIgnoreCase))
                    {
                        lifetime = new TransientLifetimeManager();
                    }
                    else
                    {
                        throw new ConfigurationErrorsException("Unsupported lifetime '" + lifetimeType + "' for " + to.FullName);
                    }
                }

                // Only the register's property children are applied in this stub; constructor and
                // method children, which Unity's configuration turns into injection members, are
                // skipped without an error.
                var members = new List<InjectionMember>();
                foreach (XElement property in register.Elements(ns + "property"))
                {
                    string propertyName = (string)property.Attribute("name");
                    PropertyInfo propertyInfo = to.GetProperty(propertyName);
                    if (propertyInfo == null)
                    {
                        throw new ConfigurationErrorsException("Type " + to.FullName + " has no property " + propertyName);
                    }
                    members.Add(new InjectionProperty(propertyName, PropertyValue(property, propertyInfo.PropertyType, ns, resolve)));
                }

                container.RegisterType(from, to, name, lifetime, members.ToArray());
            }
        }

        private static object PropertyValue(XElement property, Type propertyType, XNamespace ns, Func<string, Type> resolve)
        {
            if (property.Attribute("value") != null)
            {
                return ConvertValue((string)property.Attribute("value"), propertyType);
            }
            if (property.Attribute("dependencyName") != null || property.Attribute("dependencyType") != null)
            {
                Type dependencyType = property.Attribute("dependencyType") != null ? resolve((string)property.Attribute("dependencyType")) : propertyType;
                return new ResolvedParameter(dependencyType, (string)property.Attribute("dependencyName"));
            }
            XElement dependency = property.Element(ns + "dependency");
            if (dependency != null)
            {
                return Dependency(dependency, propertyType, resolve);
            }
            XElement array = property.Element(ns + "array");
            if (array != null && propertyType.IsArray)
            {
                Type elementType = propertyType.GetElementType();
                object[] elements = array.Elements().Select(e => e.Name == ns + "dependency"
                    ? (object)Dependency(e, elementType, resolve)
                    : ConvertValue((string)e.Attribute("value"), elementType)).ToArray();
                return new ResolvedArrayParameter(elementType, elements);
            }
            throw new ConfigurationErrorsException("Property " + (string)property.Attribute("name") + " has no value");
        }

        private static ResolvedParameter Dependency(XElement dependency, Type defaultType, Func<string, Type> resolve)
        {
            Type type = dependency.Attribute("type") != null ? resolve((string)dependency.Attribute("type")) : defaultType;
            return new ResolvedParameter(type, (string)dependency.Attribute("name"));
        }

        private static object ConvertValue(string value, Type type)
        {
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        /// <summary>
        /// An alias, an assembly-qualified name, or a name looked up in each configured namespace
        /// of each configured assembly.
        /// </summary>
        private static Type ResolveType(string name, IDictionary<string, string> aliases, IList<string> namespaces, IList<string> assemblies)
        {
            string aliasType;
            if (aliases.TryGetValue(name, out aliasType))
            {
                name = aliasType;
            }
            Type type = Type.GetType(name);
            if (type == null)
            {
                foreach (string assembly in assemblies)
                {
                    type = Type.GetType(name + ", " + assembly)
                           ?? namespaces.Select(n => Type.GetType(n + "." + name + ", " + assembly)).FirstOrDefault(t => t != null);
                    if (type != null)
                    {
                        break;
                    }
                }
            }
            if (type == null)
            {
                throw new ConfigurationErrorsException(string.Format(CultureInfo.InvariantCulture, "The type name or alias {0} could not be resolved", name));
            }
            return type;
        }
    }

    /// <summary>
    /// The container extension methods that load a configuration section.
    /// </summary>
    public static class UnityContainerExtensions
    {
        /// <summary>
        /// Applies the "unity" section of the application's configuration file.
        /// </summary>
        public static IUnityContainer LoadConfiguration(this IUnityContainer container)
        {
            return LoadConfiguration(container, (UnityConfigurationSection)ConfigurationManager.GetSection("unity"));
        }

        public static IUnityContainer LoadConfiguration(this IUnityContainer container, UnityConfigurationSection section)
        {
            if (section == null)
            {
                throw new ArgumentNullException("section");
            }
            section.Configure(container);
            return container;
        }
    }
}
