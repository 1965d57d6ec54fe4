/*
 * Loads an INI-style text file from a resource once, when the object is built, into a flat
 * dictionary, and then answers typed lookups against it. Read walks the text line by line,
 * tracking the current section and storing each key=value pair under a lowercased "[section]key"
 * string. Each getter lowercases its section and key the same way, so lookups ignore case. A
 * getter returns the caller's fallback when the key is absent or its text does not parse. Values
 * keep their original case and are trimmed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using CitizenFX.Core;
using CitizenFX.Core.Native;


namespace Config.Reader
{

	public class iniconfig
	{
		/// <summary>
		/// Holds every parsed value keyed by a lowercase "[section]key"; pairs that come before any
		/// section header are stored under "[]key".
		/// </summary>
		Dictionary<string, string> dict = new Dictionary<string, string>();
		public iniconfig(string resourceName, string file)
		{
			Read(resourceName, file);
		}
		void Read(string resourceName, string file)
        {

            string file_contents = API.LoadResourceFile(resourceName, file);

            // A missing or empty file leaves the dictionary empty, so every getter returns its
            // fallback.
            if (file_contents != null && file_contents != "")
            {
                using (StringReader read = new StringReader(file_contents))
                {
                    string line = null;
                    string section = "";

                    while ((line = read.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0) continue;
                        // Only a leading ';' marks a comment. In a header such as "[ Main ] extra"
                        // the section is "Main", because text after the first ']' is dropped. A
                        // line with neither a closing ']' nor '=' is ignored.
                        if (line.StartsWith(";")) continue;

                        //new section
                        if (line.StartsWith("[") && line.Contains("]"))
                            section = line.Substring(1, line.IndexOf(']') - 1).Trim();
                        //key/value
                        else if (line.Contains("="))
                        {
                            // The key ends at the first '=', so "a=b=c" gives key "a" and value
                            // "b=c".
                            string key = line.Substring(0, line.IndexOf('=')).Trim();
                            string value = line.Substring(line.IndexOf('=') + 1).Trim();
                            // Lowercasing the whole lookup makes "[Main]Speed" and "[main]speed"
                            // one entry, so the second is treated as a duplicate.
                            string newLookup = $"[{section}]{key}".ToLower();
                            if (dict.ContainsKey(newLookup))
                            {
                                // A repeated key keeps its first value under the plain name. Later
                                // copies become "-2", "-3" and so on, so the third "[a]x" is
                                // stored as "[a]x-3". Getters only read the plain name, so the
                                // first value wins.
                                int index = 1;
                                while (true)
                                {
                                    string numberedLookup = $"{newLookup}-{++index}";
                                    if (!dict.ContainsKey(numberedLookup))
                                    {
                                        dict.Add(numberedLookup, value);
                                        break;
                                    }


                                }

                            }
                            else
                            {
                                dict.Add(newLookup, value);
                            }
                        }
                    }
                }

            }

		}

		public string GetStringValue(string section, string key, string fallBack)
		{
			// This matches the lowercased keys stored by Read; a null section or key throws here.
			section = section.ToLower(); key = key.ToLower();
			if (dict.ContainsKey("[" + section + "]" + key))
			{
				return dict["[" + section + "]" + key];
			}
			else return fallBack;
		}

		public double GetDoubleValue(string section, string key, double fallBack)
		{
			section = section.ToLower(); key = key.ToLower();
			if (dict.ContainsKey("[" + section + "]" + key))
			{
				double res;
				// Numbers are read with a dot for the decimal separator, whatever the client's
				// locale. Unparseable text returns the fallback.
				if (double.TryParse(dict["[" + section + "]" + key], NumberStyles.Float, CultureInfo.InvariantCulture, out res))
				{
					return res;
				}
				else
				{
					return fallBack;
				}
			}
			else return fallBack;
		}

		public float GetFloatValue(string section, string key, float fallBack)
		{
			section = section.ToLower(); key = key.ToLower();
			if (dict.ContainsKey("[" + section + "]" + key))
			{
				float res;
				if (float.TryParse(dict["[" + section + "]" + key], NumberStyles.Float, CultureInfo.InvariantCulture, out res))
				{
					return res;
				}
				else
				{
					return fallBack;
				}
			}
			else return fallBack;
		}

		public int GetIntValue(string section, string key, int fallBack)
		{
			section = section.ToLower(); key = key.ToLower();
			if (dict.ContainsKey("[" + section + "]" + key))
			{
				int res;
				// Unlike the float and double getters, this parse uses the current culture and the
				// integer style, so "1.0" or "1e3" returns the fallback.
				if (int.TryParse(dict["[" + section + "]" + key], out res))
				{
					return res;
				}
				else
				{
					return fallBack;
				}
			}
			else return fallBack;
		}

		public bool GetBoolValue(string section, string key, bool fallBack)
		{
			section = section.ToLower(); key = key.ToLower();
			if (dict.ContainsKey("[" + section + "]" + key))
			{
				bool res;
				// bool.TryParse accepts only "true" or "false", in any case, so "1", "yes" or "on"
				// returns the fallback.
				if (bool.TryParse(dict["[" + section + "]" + key], out res))
				{
					return res;
				}
				else
				{
					return fallBack;
				}
			}
			else return fallBack;
		}
	}
}
