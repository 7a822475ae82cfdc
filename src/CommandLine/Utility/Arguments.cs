using System;
using System.Collections.Generic;

namespace CommandLine.Utility
{
    // Command line parser: positional arguments stay in OrigArgs, named parameters
    // (-NAME=value, -NAME:value, /NAME:value, --NAME=value or -NAME value) are looked up by name.
    public class Arguments
    {
        private Dictionary<string, string> m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string[] OrigArgs { get; }

        public Arguments(string[] args)
        {
            OrigArgs = args;

            for (int i = 0; i < args.Length; i++)
            {
                string name = StripPrefix(args[i]);
                if (name == null)
                    continue;

                // only the first separator ends the name: values may hold '-', '=' and ':'
                string value = "true";
                int iSepPos = name.IndexOfAny(new char[] { '=', ':' });
                if (iSepPos != -1)
                {
                    value = name.Substring(iSepPos + 1);
                    name = name.Substring(0, iSepPos);
                }
                else if ((i + 1 < args.Length) && (StripPrefix(args[i + 1]) == null))
                {
                    value = args[++i];
                }

                if ((value.Length > 1) && value.StartsWith("\"") && value.EndsWith("\""))
                    value = value.Substring(1, value.Length - 2);

                m_params[name] = value;
            }
        }

        // returns the parameter without its -, -- or / prefix, or null when the argument is not a parameter
        private static string StripPrefix(string arg)
        {
            if (arg.StartsWith("--"))
                return arg.Substring(2);
            if (arg.StartsWith("-") || arg.StartsWith("/"))
                return arg.Substring(1);
            return null;
        }

        public string this[string name]
        {
            get
            {
                string value;
                return m_params.TryGetValue(name, out value) ? value : null;
            }
        }

        public bool Contains(string name)
        {
            return m_params.ContainsKey(name);
        }
    }
}
