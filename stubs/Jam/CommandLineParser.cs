// Stand-in for the maker's shared library (Jam.Utils): reads parameters from the process's
// command line.
using System;

namespace Jam.Utils
{
    public static class CommandLineParser
    {
        /// <summary>
        /// The argument that follows the named parameter (matched ignoring case), or null when the
        /// parameter is absent or last.
        /// </summary>
        public static string GetParamOption(string pParam)
        {
            string[] args = Environment.GetCommandLineArgs();

            for (int i = 1; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], pParam, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }

            return null;
        }

        /// <summary>
        /// Whether the named parameter (matched ignoring case) is on the command line.
        /// </summary>
        public static bool ContainsParam(string pParam)
        {
            string[] args = Environment.GetCommandLineArgs();

            for (int i = 1; i < args.Length; i++)
            {
                if (string.Equals(args[i], pParam, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
