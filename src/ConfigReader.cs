/*
 * Reads an update manifest in JSON and picks the newest patch reachable in one step from a given
 * version. The constructor parses the text into nested Dictionary, ArrayList and string values.
 * from() walks the "patches" list, using compare() to order dotted versions. It returns either an
 * explicit patch URL or a zip name to fetch from base_url.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Launchie
{
    /// <summary>
    /// ConfigReader reads a config.json
    /// </summary>
    public class ConfigReader
    {
        /// <summary>
        /// Parsed manifest; stays null if parsing in the constructor threw.
        /// </summary>
        Dictionary<string, object> config_data;
        string base_url;

        /// <summary>
        /// Initializes a ConfigReader with the config_data and base_url.
        /// </summary>
        /// <param name="config">The config_data configuration in JSON format.</param>
        /// <param name="base_url">The base URL we use to get to the patches.</param>
        public ConfigReader(string config, string base_url)
        {
            // Parse exceptions are swallowed, so a bad manifest only surfaces when from() reads
            // config_data.
            try
            {
                this.config_data = (Dictionary<string, object>)json_decode(config);
            }
            catch
            {
            }

            this.base_url = base_url;
        }

        /// <summary>
        /// Gets the patches from a version
        /// </summary>
        /// <param name="version">The version</param>
        /// <returns>An array of 3 strings if a newer version is reachable:
        ///     [0] = "{url}" of the patch, or "{base_url}",
        ///     [1] = null if a url is given, otherwise "{version}_{end}.zip",
        ///     [2] = "{end}".
        /// Otherwise null.</returns>
        public string[] from(string version)
        {
            // end holds either the starting version string or the chosen "to" entry itself (string
            // or dictionary), so the url lookup below can reuse it.
            ArrayList patches = (ArrayList)config_data["patches"];
            object end = version;

            // Every entry whose "from" matches is scanned, not just the first, so targets spread
            // over several entries all compete for the newest.
            foreach (Dictionary<string, object> vers in patches)
            {
                if (version.Equals(vers["from"]))
                {
                    ArrayList tos;
                    // "to" may be a single target or an array of them; a single one is wrapped so
                    // one loop handles both.
                    if (vers["to"] is ArrayList)
                        tos = (ArrayList)vers["to"];
                    else
                    {
                        tos = new ArrayList();
                        tos.Add(vers["to"]);
                    }

                    foreach (object to in tos)
                    {
                        string to_ver;
                        // A target is either a bare version string or an object whose "ver" field
                        // holds the version.
                        if (to is string)
                            to_ver = (string)to;
                        else
                            to_ver = (string)((Dictionary<string, object>)to)["ver"];

                        // compare returns -1 when to_ver is newer than end, so end only ever moves
                        // upward; e.g. from "1.0" with targets "1.2" and "1.5", end ends as "1.5".
                        if (compare(to_ver, end) == -1)
                            end = to;
                    }
                }
            }
            
            if (end.Equals(version))
                return null;

            if (!(end is string))
            {
                Dictionary<string, object> objend = (Dictionary<string, object>)end;
                if (objend.ContainsKey("url"))
                    return new string[3]{
                        (string)objend["url"],
                        null,
                        "" + objend["ver"]
                    };

                end = objend["ver"];
            }


            // Object targets without "url" also land here; e.g. version "1.0" and end "1.5" give
            // [base_url, "1.0_1.5.zip", "1.5"].
            return new string[3]{base_url,
                version+"_"+end+".zip",
                ""+end
            };
        }

        /// <summary>
        /// Returns 1 when a is older than end's version, -1 when newer, 0 when equal. Shorter
        /// versions are padded with "0" parts, so "1.2" equals "1.2.0". Parts compare as integers
        /// where both parse, so "1.10" is newer than "1.9" (10 &gt; 9 gives -1).
        /// </summary>
        private int compare(string a, object end)
        {
            string b;
            if (end is string)
                b = (string)end;
            else
                b = (string)((Dictionary<string, object>)end)["ver"];

            List<string> aver = new List<string>(a.Split('.'));
            List<string> bver = new List<string>(b.Split('.'));

            while (aver.Count < bver.Count)
                aver.Add("0");

            while (bver.Count < aver.Count)
                bver.Add("0");

            for (int i = 0; i < aver.Count; i++)
            {
                int ai, bi;

                if (Int32.TryParse(aver[i], out ai) && Int32.TryParse(bver[i], out bi))
                {
                    if (ai < bi)
                        return 1;
                    
                    if (ai > bi)
                        return -1;

                    continue;
                }

                // If either part is not an integer, the strings are compared with CompareTo
                // instead, b first so the sign matches the numeric branch.
                int comp = Math.Sign(bver[i].CompareTo(aver[i]));
                if (comp != 0)
                    return comp;
            }

            return 0;
        }

        private object json_decode(string json)
        {
            int index = 0;
            return json_decode(json, ref index);
        }

        /// <summary>
        /// Recursive parser sharing index by ref. It returns a Dictionary for an object, an
        /// ArrayList for an array, or a string for a quoted string. For ',', '}' or ']' it returns
        /// the char as a marker without consuming it, and the caller steps past it. Any other
        /// character, such as a digit, throws. It returns null when index reaches the end.
        /// </summary>
        private object json_decode(string json, ref int index)
        {
            int max = json.Length;

            while (index < max)
            {
                while (-1 != Array.IndexOf(" \t\r\n".ToCharArray(), json[index]))
                    index++;

                if (json[index] == '{')
                {
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    index++;

                    while (true)
                    {
                        object key = json_decode(json, ref index);
                        // A ',' marker means another member follows, so it is skipped and the real
                        // key decoded; '}' ends the object.
                        if (key is char)
                        {
                            if ((char)key == ',')
                            {
                                index++;
                                key = json_decode(json, ref index);
                            }
                            else if ((char)key == '}')
                            {
                                index++;
                                return d;
                            }
                        }

                        while (-1 != Array.IndexOf(" \t\r\n".ToCharArray(), json[index]))
                            index++;

                        if (json[index] == ':')
                            index++;
                        else
                            throw new Exception("Expected \":\"!");

                        object val = json_decode(json, ref index);
                        d[(string)key] = val;
                    }
                }
                else if (json[index] == '}')
                    return '}';
                else if (json[index] == '\'' || json[index] == '"')
                {
                    // Single or double quotes both open a string; characters are copied up to the
                    // same quote, with no escape handling.
                    char quote = json[index];
                    string s = "";
                    index++;
                    while (json[index] != quote)
                        s += json[index++];

                    index++;

                    return s;
                }
                else if (json[index] == '[')
                {
                    ArrayList l = new ArrayList();
                    index++;

                    while (true)
                    {
                        object obj = json_decode(json, ref index);
                        // Same marker handling as objects: ',' skips to the next element, ']' ends
                        // the list.
                        if (obj is char)
                        {
                            if ((char)obj == ',')
                            {
                                index++;
                                obj = json_decode(json, ref index);
                            }
                            else if ((char)obj == ']')
                            {
                                index++;
                                break;
                            }
                        }

                        l.Add(obj);
                    }

                    return l;
                }
                else if (json[index] == ']')
                    return ']';
                else if (json[index] == ',')
                    return ',';
                else
                    throw new Exception("Unexpected \"" + json[index] + "\"!");
            }

            return null;
        }
    }
}
