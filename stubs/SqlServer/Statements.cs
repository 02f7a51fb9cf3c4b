// Stand-in for SQL Server's statement engine, for the statements that ManageMSSQLDatabase sends
// through sp_executesql: DECLARE @sql nvarchar(max) = <expression>; EXEC(@sql); where the
// expression joins N'...' literals, parameters, QUOTENAME and REPLACE with +. The text it builds
// runs statement by statement on the stand-in instance (see stubs/Smo/StandInStore.cs): CREATE
// DATABASE, CREATE LOGIN ... WITH PASSWORD, DEFAULT_DATABASE and CREATE USER ... FOR LOGIN.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace SqlServer
{
    /// <summary>
    /// A statement that fails, with SQL Server's error number.
    /// </summary>
    internal sealed class StatementException : Exception
    {
        public StatementException(int pNumber, string pMessage) : base(pMessage)
        {
            Number = pNumber;
        }

        public int Number { get; private set; }
    }

    /// <summary>
    /// Builds the text of @sql and runs it.
    /// </summary>
    internal sealed class Statements
    {
        #region Fields

        private const string cName = @"\[((?:[^\]]|\]\])+)\]";
        private static readonly Regex m_Exec = new Regex(@"^\s*DECLARE\s+@sql\s+nvarchar\s*\(\s*max\s*\)\s*=(.*);\s*EXEC\s*\(\s*@sql\s*\)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex m_Identifier = new Regex(@"\G@?[A-Za-z_][A-Za-z0-9_]*");
        private static readonly Regex m_Statement = new Regex(@"(?:'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|[^;'\[])+");
        private static readonly Regex m_CreateDatabase = new Regex(@"^CREATE\s+DATABASE\s+" + cName + "$", RegexOptions.IgnoreCase);
        private static readonly Regex m_CreateLogin = new Regex(@"^CREATE\s+LOGIN\s+" + cName + @"\s+WITH\s+PASSWORD\s*=\s*N'((?:[^']|'')*)'\s*,\s*DEFAULT_DATABASE\s*=\s*" + cName + "$", RegexOptions.IgnoreCase);
        private static readonly Regex m_CreateUser = new Regex(@"^CREATE\s+USER\s+" + cName + @"\s+FOR\s+LOGIN\s+" + cName + "$", RegexOptions.IgnoreCase);

        private readonly string m_Text;
        private readonly IDictionary<string, string> m_Parameters;
        private int m_Position;

        #endregion

        #region Constructors

        private Statements(string pText, IDictionary<string, string> pParameters)
        {
            m_Text = pText;
            m_Parameters = pParameters;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs a statement with its parameters on an instance, in the connection's database.
        /// </summary>
        public static void Run(string pInstanceFolder, string pDatabase, string pStatement, IDictionary<string, string> pParameters)
        {
            Match exec = m_Exec.Match(pStatement ?? string.Empty);

            if (!exec.Success)
            {
                throw Unsupported(pStatement);
            }

            var expression = new Statements(exec.Groups[1].Value, pParameters);
            string sql = expression.Expression();

            if (expression.m_Position < expression.m_Text.Length)
            {
                throw Unsupported(expression.m_Text.Substring(expression.m_Position));
            }

            foreach (Match statement in m_Statement.Matches(sql))
            {
                string text = statement.Value.Trim();
                Match create;

                if (text.Length == 0)
                {
                    continue;
                }
                else if ((create = m_CreateDatabase.Match(text)).Success)
                {
                    string name = Unquote(create.Groups[1]);

                    if (File.Exists(StandInStore.DatabaseFile(pInstanceFolder, name)))
                    {
                        throw new StatementException(1801, string.Format("Database '{0}' already exists. Choose a different database name.", name));
                    }

                    File.WriteAllBytes(StandInStore.DatabaseFile(pInstanceFolder, name), new byte[0]);
                }
                else if ((create = m_CreateLogin.Match(text)).Success)
                {
                    string name = Unquote(create.Groups[1]);

                    if (File.Exists(StandInStore.RecordFile(pInstanceFolder, "logins", name)))
                    {
                        throw new StatementException(15025, string.Format("The server principal '{0}' already exists.", name));
                    }

                    StandInStore.WriteLogin(pInstanceFolder, name, create.Groups[2].Value.Replace("''", "'"), Unquote(create.Groups[3]), new string[0]);
                }
                else if ((create = m_CreateUser.Match(text)).Success)
                {
                    // An existing user is written over without an error here, while SQL Server
                    // refuses a user name that already exists in the database.
                    StandInStore.WriteUser(pInstanceFolder, pDatabase, Unquote(create.Groups[1]), Unquote(create.Groups[2]), new string[0]);
                }
                else
                {
                    throw Unsupported(text);
                }
            }
        }

        private static StatementException Unsupported(string pText)
        {
            return new StatementException(102, string.Format("The stand-in does not run '{0}'.", pText));
        }

        private static string Unquote(Group pQuotedName)
        {
            return pQuotedName.Value.Replace("]]", "]");
        }

        /// <summary>
        /// Terms joined with +.
        /// </summary>
        private string Expression()
        {
            string value = Term();

            while (Skip("+"))
            {
                value += Term();
            }

            Skip(string.Empty);
            return value;
        }

        /// <summary>
        /// A literal, a parameter, QUOTENAME(x) or REPLACE(x, y, z).
        /// </summary>
        private string Term()
        {
            if (Skip("N'") || Skip("'"))
            {
                return Literal();
            }

            Match identifier = m_Identifier.Match(m_Text, m_Position);

            if (!identifier.Success)
            {
                throw Unsupported(m_Text.Substring(m_Position));
            }

            m_Position += identifier.Length;
            string value;

            if (identifier.Value.StartsWith("@"))
            {
                if (!m_Parameters.TryGetValue(identifier.Value, out value))
                {
                    throw new StatementException(137, string.Format("Must declare the scalar variable \"{0}\".", identifier.Value));
                }

                return value;
            }

            var arguments = new List<string>();

            if (Skip("("))
            {
                do
                {
                    arguments.Add(Expression());
                }
                while (Skip(","));
            }

            if (!Skip(")"))
            {
                throw Unsupported(m_Text.Substring(m_Position));
            }

            if (string.Equals(identifier.Value, "QUOTENAME", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1)
            {
                // Names of any length are bracketed here, while SQL Server's QUOTENAME gives NULL
                // for input longer than 128 characters.
                return "[" + arguments[0].Replace("]", "]]") + "]";
            }

            if (string.Equals(identifier.Value, "REPLACE", StringComparison.OrdinalIgnoreCase) && arguments.Count == 3)
            {
                // This replacement is ordinal and case-sensitive; SQL Server's REPLACE follows the
                // collation and matches regardless of case under a case-insensitive one.
                return arguments[0].Replace(arguments[1], arguments[2]);
            }

            throw Unsupported(identifier.Value);
        }

        /// <summary>
        /// The rest of a literal after its opening quote; '' in it is one quote.
        /// </summary>
        private string Literal()
        {
            var text = new StringBuilder();

            while (true)
            {
                int quote = m_Text.IndexOf('\'', m_Position);

                if (quote < 0)
                {
                    throw new StatementException(105, "Unclosed quotation mark after the character string.");
                }

                text.Append(m_Text, m_Position, quote - m_Position);
                m_Position = quote + 1;

                if (m_Position == m_Text.Length || m_Text[m_Position] != '\'')
                {
                    return text.ToString();
                }

                text.Append('\'');
                m_Position++;
            }
        }

        /// <summary>
        /// Skips white space and then the text, when it comes next.
        /// </summary>
        private bool Skip(string pText)
        {
            while (m_Position < m_Text.Length && char.IsWhiteSpace(m_Text[m_Position]))
            {
                m_Position++;
            }

            if (m_Position + pText.Length > m_Text.Length || string.Compare(m_Text, m_Position, pText, 0, pText.Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            m_Position += pText.Length;
            return true;
        }

        #endregion
    }
}
