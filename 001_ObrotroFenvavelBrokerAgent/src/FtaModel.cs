/*
 * Builds an export-only XML description of the file type associations found under the registry
 * classes root. Serializing the model walks every subkey whose trimmed name starts with a dot,
 * plus a synthetic mailto entry. It keeps each extension that has at least one file type with an
 * open or edit executable. An extension's file types come from its default value and its
 * OpenWithProgids value names. Each file type reads its description and shell command strings, and
 * ExeNameExtractor splits the open and edit commands into executable and arguments.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
    using Microsoft.Win32;

    public sealed class FtaModel : IXmlSerializable
    {
        private const string ContentTypeValueName = "Content Type";
        private const string PerceivedTypeValueName = "PerceivedType";
        private const string OpenWithProgidsSuffix = "\\OpenWithProgids";
        private const string EditSuffix = "\\Shell\\Edit\\Command";
        private const string OpenSuffix = "\\Shell\\Open\\Command";
        private const string PrintSuffix = "\\Shell\\Print\\Command";
        private const string PrintToSuffix = "\\Shell\\PrintTo\\Command";

        /// <summary>
        /// Shared by every FileType built through this model, so its regex is created once per
        /// model.
        /// </summary>
        private readonly ExeNameExtractor m_Extractor = new ExeNameExtractor(); 
        /// <summary>
        /// One classes root handle per model instance, used by both nested types for all of their
        /// registry reads.
        /// </summary>
        private readonly IRegistryKey m_ClassesRoot = InformationManager.g_RegistryFactory.NewInstance().ClassesRoot;
        
        /// <summary>
        /// Serializing this type runs the explicit WriteXml below, so the returned string holds the
        /// result of a full registry scan.
        /// </summary>
        public override string ToString()
        {
            using (StringWriter writer = new StringWriter())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FtaModel));
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public IEnumerable<Extension> QueryExtensions()
        {
            // Empty and all-whitespace names are dropped before indexing, so Trim()[0] cannot
            // fail, and the trimmed name is the one opened as a subkey. The mailto entry is always
            // appended, naming mailto directly as its default file type instead of reading a key.
            return ClassesRoot.GetSubkeyNames()
                              .Where(
                                  extName =>
                                  !string.IsNullOrEmpty(extName) && !string.IsNullOrEmpty(extName.Trim()) &&
                                  extName.Trim()[0] == '.')
                              .Select(extName => new Extension(this, extName.Trim()))
                              .Concat(new Extension[] {new Extension(this, "mailto", "mailto")});
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The model only exports, so deserializing it throws.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            throw new NotSupportedException();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Extension));

            // ExistValidFileTypes must run before an extension is serialized, because it fills the
            // list that Extension.WriteXml walks. Here the filter call does both jobs.
            foreach (Extension extension in QueryExtensions().Where(extension => extension.ExistValidFileTypes()))
            {
                serializer.Serialize(writer, extension);
            }
        }

        internal ExeNameExtractor Extractor
        {
            get { return m_Extractor; }
        }

        internal IRegistryKey ClassesRoot
        {
            get { return m_ClassesRoot; }
        }

        public sealed class Extension : IXmlSerializable
        {
            private readonly String m_DefaultFileType;
            private readonly FtaModel m_Model;
            /// <summary>
            /// This is null until ExistValidFileTypes runs, and each call replaces it.
            /// </summary>
            private IList<FileType> m_FileTypeList; 

            public string Name { get; internal set; }

            public string ContentType { get; internal set; }

            public string PerceivedType { get; internal set; }

            /// <summary>
            /// Leaves the model and the default file type unset, so an instance built this way
            /// cannot enumerate file types.
            /// </summary>
            public Extension()
            {
            }

            public Extension(FtaModel model, string name)
            {
                m_Model = model;
                Name = name;
                // A missing key leaves ContentType, PerceivedType and the default file type null.
                using (IRegistryKey key = model.ClassesRoot.OpenSubkey(name))
                {
                    if (key != null)
                    {
                        ContentType = (string)key.GetValue(ContentTypeValueName);
                        PerceivedType = (string)key.GetValue(PerceivedTypeValueName);
                        // The unnamed default value of an extension key names the ProgId that owns
                        // the extension.
                        m_DefaultFileType = (string) key.GetValue(String.Empty);
                        if (!string.IsNullOrEmpty(m_DefaultFileType))
                        {
                            m_DefaultFileType = m_DefaultFileType.Trim();
                        }
                    }
                }
            }

            public Extension(FtaModel model, String name, String defaultFileType)
            {
                m_Model = model;
                Name = name;
                m_DefaultFileType = defaultFileType;
            }

            internal IEnumerable<FileType> GetSortedFileTypes()
            {
                // Sorting uses the default string comparer, so the default file type loses its
                // first place once sorted.
                return GetFileTypes().OrderBy(fileType => fileType.Name);
            }

            /// <summary>
            /// This is an iterator, so nothing is read until enumeration. The OpenWithProgids key
            /// stays open until the loop finishes or the enumerator is disposed.
            /// </summary>
            internal IEnumerable<FileType> GetFileTypes()
            {
                if (!String.IsNullOrEmpty(m_DefaultFileType))
                {
                    // The default file type comes first. A later ProgId equal to it is skipped, so
                    // it yields only once.
                    yield return FileType.GetFileType(m_Model, m_DefaultFileType);
                }
                using (IRegistryKey key = m_Model.ClassesRoot.OpenSubkey(Name + OpenWithProgidsSuffix))
                {
                    if (key != null)
                    {
                        // Only the value names are used here, one ProgId per name; the data stored
                        // under them is ignored.
                        string[] valueNames = key.GetValueNames();
                        foreach (string valueName in valueNames)
                        {
                            if (!string.IsNullOrEmpty(valueName))
                            {
                                string fileType = valueName.Trim();
                                if (!String.IsNullOrEmpty(fileType) && fileType != m_DefaultFileType)
                                {
                                    yield return FileType.GetFileType(m_Model, fileType);
                                }
                            }
                        }
                    }
                }
            }

            public bool ExistValidFileTypes()
            {
                // The list is rebuilt on every call, so it reflects the registry as of the latest
                // check.
                m_FileTypeList = new List<FileType>();
                foreach (FileType fileType in GetSortedFileTypes())
                {
                    // Print and PrintTo alone do not qualify a file type. Open or edit must have
                    // produced an executable name.
                    if (!String.IsNullOrEmpty(fileType.EditExecutable) || !String.IsNullOrEmpty(fileType.OpenExecutable))
                    {
                        m_FileTypeList.Add(fileType);
                    }
                }
                return m_FileTypeList.Count > 0;
            }

            XmlSchema IXmlSerializable.GetSchema()
            {
                return null;
            }

            void IXmlSerializable.ReadXml(XmlReader reader)
            {
                throw new NotSupportedException();
            }

            void IXmlSerializable.WriteXml(XmlWriter writer)
            { 
                XmlSerializer fileSerializer = new XmlSerializer(typeof(FileType));

                // Attributes are written before any FileType child element, because XmlWriter
                // accepts attributes only before element content.
                writer.WriteAttributeString("ExtensionName", Name);
                if (!String.IsNullOrEmpty(ContentType))
                {
                    writer.WriteAttributeString("ContentType", ContentType);
                }
                if (!String.IsNullOrEmpty(PerceivedType))
                {
                    writer.WriteAttributeString(PerceivedTypeValueName, PerceivedType);
                }
                foreach (FileType fileType in m_FileTypeList)
                {
                    fileSerializer.Serialize(writer, fileType);
                }
            }
        }

        /// <summary>
        /// Holds one ProgId's registry data: its description, the raw print, print-to, edit and
        /// open commands, and the open and edit commands split into executable and arguments.
        /// </summary>
        public sealed class FileType : IXmlSerializable
        {
            // This can be an @ sign and resource folder.
            public string Name { get; internal set; }

            // This can be a direct registry value but could be the same meta information.
            public string Description { get; internal set; }

            // This can be a direct registry value but it also can be more
            // xml like "document:XPS".
            public string Open { get; internal set; }

            // Wraps Open but parses out double quotes and arguments.
            public string OpenExecutable { get; internal set; }
            public string OpenArgs { get; internal set; }

            // This can be a direct registry value but it also can be more
            // xml like "document:XPS".
            public string Edit { get; internal set; }

            // Wraps Edit but parses out double quotes and arguments.
            public string EditExecutable { get; internal set; }
            public string EditArgs { get; internal set; }

            // This can be a direct registry value but it also can be more
            // xml like "document:XPS".
            public string Print { get; internal set; }

            // This can be a direct registry value but it also can be more
            // xml like "document:XPS".
            public string PrintTo { get; internal set; }

            /// <summary>
            /// Private, so instances come only from GetFileType.
            /// </summary>
            private FileType()
            {
            }

            internal static FileType GetFileType(FtaModel model, string name)
            {
                string description = null;
                using (IRegistryKey key = model.ClassesRoot.OpenSubkey(name))
                {
                    if (key != null)
                    {
                        description = (string) key.GetValue(String.Empty);
                    }
                }
                string print = null;
                using (IRegistryKey key = model.ClassesRoot.OpenSubkey(name + PrintSuffix))
                {
                    if (key != null)
                    {
                        // Commands are kept unexpanded, so the exported strings keep variables
                        // such as %SystemRoot%. GetExeName expands its own copy when matching.
                        print = (string) key.GetValue(String.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    }
                }
                string printTo = null;
                using (IRegistryKey key = model.ClassesRoot.OpenSubkey(name + PrintToSuffix))
                {
                    if (key != null)
                    {
                        printTo = (string)key.GetValue(String.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    }
                }
                string edit = null;
                string editExecutable = null;
                string editArgs = null;
                using (IRegistryKey key = model.ClassesRoot.OpenSubkey(name + EditSuffix))
                {
                    if (key != null)
                    {
                        edit = (string) key.GetValue(String.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // The executable name is kept even when IncludeExecutable rejects it. That
                        // check only decides whether arguments are split off, and the name still
                        // counts for ExistValidFileTypes.
                        editExecutable = model.Extractor.GetExeName(edit);
                        if (IncludeExecutable(editExecutable))
                        {
                            // Arguments are searched for in the unexpanded command. For
                            // %SystemRoot%\system32\notepad.exe %1, the name is notepad.exe and
                            // the arguments are %1.
                            editArgs = ExeNameExtractor.GetArguments(edit, editExecutable);
                        }
                    }
                }
                string open = null;
                string openExecutable = null;
                string openArgs = null;
                using (IRegistryKey key = model.ClassesRoot.OpenSubkey(name + OpenSuffix))
                {
                    if (key != null)
                    {
                        open = (string)key.GetValue(String.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        openExecutable = model.Extractor.GetExeName(open);
                        if (IncludeExecutable(openExecutable))
                        {
                            openArgs = ExeNameExtractor.GetArguments(open, openExecutable);
                        }
                    }
                }
                return new FileType
                           {
                               Name = name, Description = description, Print = print, PrintTo = printTo, 
                               Edit = edit, EditExecutable = editExecutable, EditArgs = editArgs, 
                               Open = open, OpenExecutable = openExecutable, OpenArgs = openArgs
                           };
            }

            /// <summary>
            /// Returns false for empty names and for DLL-style handlers, which then get no argument
            /// split.
            /// </summary>
            private static bool IncludeExecutable(string executable)
            {
                if (string.IsNullOrEmpty(executable))
                {
                    return false;
                }
                // The comma forms need explicit names: Path.GetExtension of
                // shscrap.dll,OpenScrap_RunDLL is .dll,OpenScrap_RunDLL, which the .DLL check
                // below would not match.
                if (0 == string.Compare("shscrap.dll,OpenScrap_RunDLL", executable, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (0 == string.Compare("dsquery.dll,OpenSavedDsQuery", executable, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // rundll32.exe passes the extension check, so it is listed by name.
                if (0 == string.Compare("rundll32.exe", executable, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                string extension = Path.GetExtension(executable);
                if (extension != null && extension.ToUpperInvariant() == ".DLL")
                {
                    return false;
                }
                return true;
            }

            XmlSchema IXmlSerializable.GetSchema()
            {
                return null;
            }

            void IXmlSerializable.ReadXml(XmlReader reader)
            {
                throw new NotSupportedException();
            }

            void IXmlSerializable.WriteXml(XmlWriter writer)
            {
                // Name is always written; every other attribute appears only when it has a value.
                writer.WriteAttributeString("Name", Name);
                if (!string.IsNullOrEmpty(Description))
                {
                    writer.WriteAttributeString("Description", Description);
                }
                if (!string.IsNullOrEmpty(Open))
                {
                    writer.WriteAttributeString("Open", Open);
                }
                if (!string.IsNullOrEmpty(OpenExecutable))
                {
                    writer.WriteAttributeString("OpenExecutable", OpenExecutable);
                }
                if (!string.IsNullOrEmpty(OpenArgs))
                {
                    writer.WriteAttributeString("OpenArgs", OpenArgs);
                }
                if (!string.IsNullOrEmpty(Edit))
                {
                    writer.WriteAttributeString("Edit", Edit);
                }
                if (!string.IsNullOrEmpty(EditExecutable))
                {
                    writer.WriteAttributeString("EditExecutable", EditExecutable);
                }
                if (!string.IsNullOrEmpty(EditArgs))
                {
                    writer.WriteAttributeString("EditArgs", EditArgs);
                }
                if (!string.IsNullOrEmpty(Print))
                {
                    writer.WriteAttributeString("Print", Print);
                }
                if (!string.IsNullOrEmpty(PrintTo))
                {
                    writer.WriteAttributeString("PrintTo", PrintTo);
                }
            }
        }
    }
}
