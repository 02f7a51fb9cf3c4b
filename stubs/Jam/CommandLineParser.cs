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
            int index = IndexOfParam(args, pParam);
            return index > 0 && index < args.Length - 1 ? args[index + 1] : null;
        }

        /// <summary>
        /// Whether the named parameter (matched ignoring case) is on the command line.
        /// </summary>
        public static bool ContainsParam(string pParam)
        {
            return IndexOfParam(Environment.GetCommandLineArgs(), pParam) > 0;
        }

        /// <summary>
        /// The position of the parameter after the program's own path, or -1.
        /// </summary>
        private static int IndexOfParam(string[] pArgs, string pParam)
        {
            return Array.FindIndex(pArgs, 1, pArg => string.Equals(pArg, pParam, StringComparison.OrdinalIgnoreCase));
        }
    }
}
