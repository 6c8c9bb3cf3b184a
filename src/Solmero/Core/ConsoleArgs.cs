using System;
using System.Collections.Generic;  
using System.Text.RegularExpressions;

namespace Solmero.Core
{
    public static class ConsoleArgs
    {
        private static readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public static void Init(string[] args)
        {
            //Regex.Split returns a specified number of strings:
            //1 - string does not contain any special character
            //2 - string contains '-', '/', '=' or ':' character
            //3 - string contains '=' or ':' character
            Regex splitter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            //Regex used to remove '"' and ''' from begining and end of parameter value
            Regex remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string previousParameterName = null;
            foreach (string parameter in args)
            {
                // Limiting to three parts keeps any further '=' or ':' inside the value, so
                // "-source:C:\Photos" yields the name "source" and the value "C:\Photos".
                string[] parts = splitter.Split(parameter, 3);
                // Text before the first split, as in "C:\Photos", means no switch prefix: a bare word
                if (parts[0].Length > 0)
                {
                    parts = new string[] { parameter };
                }

                switch (parts.Length)
                {
                    // A bare word is taken as the value of a preceding switch given without its
                    // own value, as in "-type Full".
                    case 1:
                        //said to be the value of the previous parameter
                        if (previousParameterName != null)
                        {
                            if (!Contains(previousParameterName))
                            {
                                parts[0] = remover.Replace(parts[0], "$1");
                                // The first occurrence of a name wins; repeats are ignored rather
                                // than replacing or throwing.
                                parameters.Add(previousParameterName, parts[0]);
                            }
                            previousParameterName = null;
                        }
                        break;
                    // A new switch arrives while the previous one is still waiting, so the
                    // previous one is recorded as the flag value "true".
                    case 2:
                        //no parameter value, or found value for the previous parameter.
                        if (previousParameterName != null)
                        {
                            if (!Contains(previousParameterName))
                            {
                                parameters.Add(previousParameterName, "true");
                            }
                        }
                        previousParameterName = parts[1].ToLower();
                        break;
                    case 3:
                        //parameter with value found
                        if (previousParameterName != null)
                        {
                            if (!Contains(previousParameterName))
                            {
                                parameters.Add(previousParameterName, "true");
                            }
                        }
                        previousParameterName = parts[1].ToLower();
                        if (!Contains(previousParameterName))
                        {
                            parts[2] = remover.Replace(parts[2], "$1");
                            parameters.Add(previousParameterName, parts[2]);
                        }
                        previousParameterName = null;
                        break;
                }
            }
            //in case a parameter is still waiting
            if (previousParameterName != null)
            {
                if (!Contains(previousParameterName))
                {
                    parameters.Add(previousParameterName, "true");
                }
            }
        }
        
        public static bool Contains(string paramName)
        {
            return parameters.ContainsKey(paramName.ToLower());
        }
        public static bool Contains(object paramName)
        {
            return parameters.ContainsKey(paramName.ToString().ToLower());
        }

        public static T Read<T>(List<string> paramNames)
        {
            T param = default(T);
            foreach (string paramName in paramNames)
            {
                param = Read<T>(paramName, false);
                // The first name with a found, non-empty value ends the search.
                if (!param.Equals(default(T)) && !String.IsNullOrEmpty(param.ToString()))
                {
                    break;
                }
            }
            return param;
        }
        public static T Read<T>(object paramName)
        {
            return Read<T>(paramName.ToString(), false);
        }
        public static T Read<T>(string paramName)
        {
            return Read<T>(paramName, false);
        }
        public static T Read<T>(string paramName, bool isMandatory)
        {
            paramName = paramName.ToLower();
            
            T paramValue = default(T);
            
            if (parameters.ContainsKey(paramName))
            {
                try
                {
                    // A value that cannot be converted to T silently yields default(T), even for a
                    // mandatory parameter.
                    paramValue = (T)Convert.ChangeType(parameters[paramName], typeof(T));
                }
                catch
                {
                    paramValue = default(T);
                }
            }
            else if (isMandatory)
            {
                // Names are lowercased both here and when stored, so matching is case-insensitive.
                throw new Exception("Mandatory Parameter " + paramName + " was not found");
            }

            //So as not to get 'NULL', return empty string rather than no value found
            if (typeof(T) == typeof(string) && paramValue == null)
                paramValue = (T)Convert.ChangeType(String.Empty, typeof(T));

            return paramValue;
        }
    }
}
