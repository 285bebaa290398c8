/*
 * Parses a text file of name-value lines into a case-insensitive map from each option name to its
 * values in file order. Read is the only way to get an instance, since the constructor is private,
 * and it fills the map once. GetFirst, GetLast and GetAll pick from one name's list, and Options
 * flattens every list into name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// TSM Options File.
    /// </summary>
    public sealed class OptionsFile
    {
        /// <summary>
        /// Keys compare ordinally and ignore case, so "TCPPORT" and "tcpport" lines land in one
        /// list.
        /// </summary>
        private readonly Dictionary<string, List<String>> settings = new Dictionary<string, List<String>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GetAll returns this for an absent option, so callers get a zero-length array rather than
        /// null.
        /// </summary>
        private static readonly string[] empty = new string[0];

        private OptionsFile()
        {
        }

        public bool Contains(string option)
        {
            return settings.ContainsKey(option);
        }

        public string GetFirst(string option)
        {
            if (settings.ContainsKey(option))
            {
                var values = settings[option];
                if(values.Count > 0)
                    return values[0];
            }
            return string.Empty;
        }

        public string GetLast(string option)
        {
            if (settings.ContainsKey(option))
            {
                var values = settings[option];
                if (values.Count > 0)
                    return values[values.Count - 1];
            }
            return string.Empty;
        }

        /// <summary>
        /// ToArray hands back a new array, so changes the caller makes to it do not reach the
        /// stored list.
        /// </summary>
        public string[] GetAll(string option)
        {
            if (settings.ContainsKey(option))
            {
                return settings[option].ToArray();
            }
            return empty;
        }

        public IEnumerable<KeyValuePair<string, string>> Options
        {
            get
            {
                foreach (KeyValuePair<string, List<string>> option in settings)
                {
                    foreach(string val in option.Value)
                    {
                        yield return new KeyValuePair<string, string>(option.Key, val);
                    }
                }
            }
        }

        public static OptionsFile Read(string filename)
        {
            ArgumentHelper.AssertNotNullOrEmpty(filename, "filename");

            OptionsFile loaded = new OptionsFile();
            // The true flag lets a byte order mark at the start of the file choose the encoding.
            using (var sr = new StreamReader(filename, true))
            {
                string line = sr.ReadLine();
                while(line != null)
                {
                    line = line.Trim();
                    int index = line.IndexOfAny(new char[] { ' ', '\t' });
                    // Lines with no space or tab, including blank ones, are skipped; after Trim a
                    // separator can never be the last character.
                    if(index > -1 && index < line.Length - 1)
                    {
                        string option = line.Substring(0, index);
                        // For "TCPPORT   1500" the index is 7, so the option is "TCPPORT" and the
                        // remainder "  1500" trims to "1500".
                        string setting = line.Substring(index + 1, line.Length - index - 1).Trim();
                        if(loaded.settings.ContainsKey(option))
                        {
                            loaded.settings[option].Add(setting);
                        }
                        else
                        {
                            loaded.settings[option] = new List<string>(1);
                            loaded.settings[option].Add(setting);
                        }
                    }
                    line = sr.ReadLine();
                }
            }
            return loaded;
        }
    }
}
