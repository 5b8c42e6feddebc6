/*
 * Loads an INI-style file, such as a desktop entry, into memory once and answers string lookups by
 * section and key. The constructor parses the file as UTF-8; if that throws, it rereads the raw
 * text, turns every '#' into ';' and parses the result from memory. Lookups either name the
 * section on each call or go through SetConfSection, which must run before
 * GetConfStringValueFromCurrentSection and records the section for later calls. Missing keys and
 * lookup errors fall back to the caller's default.
 */
using System;
using System.IO;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model.Configuration;
using IniParser.Parser;
using IniParser.Model;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class CtxIniConfigurationUtil
    {
        private FileIniDataParser parser = null;
        private IniData data = null;
        private KeyDataCollection sectionNode = null;
        private StreamReader sr = null;
        private string tmpsectionName = null;

        public CtxIniConfigurationUtil(string confFilePath)
        {
            parser = new FileIniDataParser();

            // for INI file containing '#'
            try
            {
                // Desktop entries are UTF-8; the parser's own default would be ASCII.
                data = parser.ReadFile(confFilePath, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation("CtxIniConfigurationUtil, read config file[{0}] error, '{1}'",
                    confFilePath, ex.Message);
                // The fallback reads with StreamReader's default encoding, then re-encodes the
                // edited text as UTF-8 so that former '#' lines reach the parser as ';' comments.
                sr = new StreamReader(confFilePath);

                // Convert to memory stream
                string str = sr.ReadToEnd();
                StreamReader stateNew = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(str.Replace("#", ";"))));

                data = parser.ReadData(stateNew);
                // Logs the Name key of the Desktop Entry section as a check on the converted data.
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation("test convert format; {0}={1}", "Name", data["Desktop Entry"]["Name"]);

                sr.Dispose();
            }


        }

        public void SetConfSection(string sectionName)
        {
            try
            {
                // If this lookup throws, the catch resets sectionNode to null so that later
                // current-section reads raise IOException instead of using an earlier section.
                sectionNode = data[sectionName];

                tmpsectionName = sectionName;
            }
            catch (Exception ex)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation("{0}", ex.Message);
                sectionNode = null;
            }
            finally
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceInformation("sectionName is {0} {1}", sectionName, sectionNode);
            }
        }

        /// <summary>
        /// Requires an earlier SetConfSection that left sectionNode set; a null section is reported
        /// as IOException rather than returned as the default.
        /// </summary>
        public string GetConfStringValueFromCurrentSection(string key, string defaultValue)
        {
            // Check section exists?
            if (sectionNode == null)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError("CtxIniConfigurationUtil.getConfStringValueFromCurrentSection: Invalid parameter");
                throw new IOException("sectionNode null value");
            }

            string value = null;

            try
            {
                // Looks the section up again by name rather than through sectionNode. A missing
                // key gives null rather than an exception.
                value = data[tmpsectionName][key] ?? defaultValue;
            }
            catch(Exception ex)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError("CtxIniConfigurationUtil.getConfStringValueFromCurrentSection: {0}", ex.Message);
                value = defaultValue;               
            }
            return value;
        }

        /// <summary>
        /// Works without SetConfSection and leaves the current section untouched.
        /// </summary>
        public string GetConfStringValue(string sectionName, string key, string defaultValue)
        {
            string value = null;

            // Check section exists?
            try
            {
                // A missing section or key yields defaultValue.
                value = data[sectionName][key] ?? defaultValue;
            }
            catch (Exception ex)
            {
                BrokerAgent.Log.ShortcutEnumerator.TraceError($"get data error. {sectionName} {key}. Error {ex.Message}");
                value = defaultValue;
            }
            return value;
        }
    }
}
