/*
 * Parses an INI-style text file from a resource once, when the object is built, and serves typed
 * lookups with a fallback chosen by the caller. Read fetches the text through the resource API and
 * walks it line by line, remembering the current section header. It stores each key=value pair
 * under one lowercased "[section]key" string. Every getter lowercases its section and key the same
 * way, so lookups ignore case. A missing key or a value that fails to parse returns the fallback,
 * and the file is never read again after construction.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Config.Reader
{
    public class iniconfig
    {
        /// <summary>
        /// Keys look like "[section]key" in lowercase, with the value kept as written. A repeated
        /// key is stored as "-2", "-3" and so on, and the getters never ask for those names, so
        /// only the first occurrence is read.
        /// </summary>
        Dictionary<string, string> dict = new Dictionary<string, string>();

        public iniconfig(string resourceName, string file)
        {
            Read(resourceName, file);
        }

        void Read(string resourceName, string file)
        {
            string content = API.LoadResourceFile(resourceName, file);
            // A null or empty file leaves the dictionary empty, so every getter returns its
            // fallback.
            if (content != null && content != "")
            {
                using (StringReader reader = new StringReader(content))
                {
                    string line = null;
                    // Pairs that appear before any section header are stored under an empty
                    // section, for example "[]name".
                    string currentRoot = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0)
                            continue;

                        // Lines starting with a semicolon are comments; a semicolon later in a
                        // line stays part of the value.
                        if (line.StartsWith(";"))
                            continue;

                        if (line.StartsWith("[") && line.Contains("]"))
                        {
                            // The name is the text between the first character and the first ']',
                            // trimmed, and anything after ']' is dropped: "[ Settings ] x" gives
                            // "Settings".
                            currentRoot = line.Substring(1, line.IndexOf(']') - 1).Trim();
                        }
                        else if (line.Contains("="))
                        {

                            // The split happens at the first '=', so values may contain more '='
                            // characters: "a=b=c" gives key "a" and value "b=c". A line such as
                            // "=v" gives an empty key.
                            var key = line.Substring(0, line.IndexOf('=')).Trim();
                            var value = line.Substring(line.IndexOf('=') + 1).Trim();

                            // Section and key are lowercased together here; the getters build the
                            // same string from their arguments.
                            string dKey = string.Format("[{0}]{1}", currentRoot, key).ToLower();

                            if (dict.ContainsKey(dKey))
                            {
                                // The counter is pre-incremented, so the first duplicate is "-2".
                                // For example, a third "x" in section "s" is stored as "[s]x-3".
                                int index = 1;

                                while (true)
                                {
                                    var newKey = string.Format("{0}-{1}", dKey, ++index);
                                    if (!dict.ContainsKey(newKey))
                                    {
                                        dict.Add(newKey, value);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                dict.Add(dKey, value);
                            }
                        }
                    }
                }
            }
        }

        public string GetStringValue(string section, string key, string fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                return dict["[" + section + "]" + key];
            }
            else
                return fallBack;
        }

        public double GetDoubleValue(string section, string key, double fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                double result;
                // Invariant culture makes "1.5" parse the same whatever the server's locale is.
                if (double.TryParse(dict["[" + section + "]" + key], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
                else
                {
                    return fallBack;
                }
            }
            else
                return fallBack;
        }

        public float GetFloatValue(string section, string key, float fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                float result;
                if (float.TryParse(dict["[" + section + "]" + key], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
                else
                {
                    return fallBack;
                }
            }
            else
                return fallBack;
        }

        public int GetIntValue(string section, string key, int fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                int result;
                // No culture or style is given, so a value such as "1.5" fails and the fallback is
                // returned.
                if (int.TryParse(dict["[" + section + "]" + key], out result))
                {
                    return result;
                }
                else
                {
                    return fallBack;
                }
            }
            else
                return fallBack;
        }

        public bool GetBoolValue(string section, string key, bool fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                bool result;
                // bool.TryParse accepts "true" or "false" in any letter case, but not "1" or
                // "yes", which fall back.
                if (bool.TryParse(dict["[" + section + "]" + key], out result))
                {
                    return result;
                }
                else
                {
                    return fallBack;
                }
            }
            else
                return fallBack;
        }
    }
}
