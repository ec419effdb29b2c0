// Part of the SQL Server stand-in: rewrites only what SQLite lacks of the T-SQL that the project
// sends (TOP n, OUTPUT inserted.col, [dbo]., + between strings, Convert(XML, x).value(...), isnull)
// and registers getdate, rand and xmlvalue as SQLite functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public static class TSqlTranslator
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex Dbo = new Regex(@"\[dbo\]\.", Options);
        static readonly Regex IsNull = new Regex(@"\bisnull\s*\(", Options);
        static readonly Regex DateTimeValue = new Regex(@"\bxmlvalue\s*\(.*'datetime'\s*\)", Options);
        static readonly Regex ConvertXml = new Regex(@"\bconvert\s*\(\s*xml\s*,\s*([^()]+?)\s*\)\s*\.value\s*\(", Options);
        /// <summary>
        /// Only a TOP at the very start of a statement becomes LIMIT in this stub, unlike SQL
        /// Server, which also takes TOP in subqueries and in UPDATE, DELETE and INSERT.
        /// </summary>
        static readonly Regex Top = new Regex(@"^\s*select\s+top\s*\(?\s*(\d+)\s*\)?", Options);
        /// <summary>
        /// Only one inserted column after OUTPUT is rewritten, whereas SQL Server also takes
        /// several columns, deleted values and OUTPUT INTO.
        /// </summary>
        static readonly Regex OutputInserted = new Regex(@"\s+output\s+inserted\.(\[?\w+\]?)", Options);

        public static string Translate(string statement)
        {
            var sql = Dbo.Replace(statement, "");
            sql = ConvertXml.Replace(sql, "xmlvalue($1, ");
            sql = isNullToIfNull(sql);
            sql = concatenateStrings(sql);

            var suffix = "";
            sql = Top.Replace(sql, m => { suffix = " LIMIT " + m.Groups[1].Value; return "SELECT "; });
            sql = OutputInserted.Replace(sql, m => { suffix = " RETURNING " + m.Groups[1].Value; return ""; });
            return sql + suffix;
        }

        /// <summary>
        /// isnull takes the type of its first argument, so SQL Server turns a replacement '' for a
        /// DateTime xml value into its base date 1900-01-01. SQLite's ifnull would keep ''.
        /// </summary>
        static string isNullToIfNull(string sql)
        {
            for (var m = IsNull.Match(sql); m.Success; m = IsNull.Match(sql))
            {
                int start = m.Index + m.Length, end = start, depth = 0, comma = -1;
                for (; end < sql.Length && depth >= 0; end++)
                {
                    if (sql[end] == '\'') end = endOfLiteral(sql, end) - 1;
                    else if (sql[end] == '(') depth++;
                    else if (sql[end] == ')') depth--;
                    else if (sql[end] == ',' && depth == 0 && comma < 0) comma = end;
                }
                if (comma > 0 && DateTimeValue.IsMatch(sql.Substring(start, comma - start)) && sql.Substring(comma + 1, end - comma - 2).Trim() == "''")
                    sql = sql.Substring(0, comma + 1) + " '1900-01-01 00:00:00.000'" + sql.Substring(end - 1);
                sql = sql.Substring(0, m.Index) + "ifnull(" + sql.Substring(start);
            }
            return sql;
        }

        /// <summary>
        /// A + with a string literal on either side joins strings, which SQLite writes as ||.
        /// </summary>
        static string concatenateStrings(string sql)
        {
            // A + between two string columns with no literal beside it stays addition in SQLite,
            // unlike SQL Server, which joins such strings.
            var result = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = endOfLiteral(sql, i);
                    result.Append(sql, i, end - i);
                    i = end - 1;
                }
                else if (c == '+' && (lastNonSpace(result) == '\'' || nextNonSpace(sql, i + 1) == '\''))
                    result.Append("||");
                else
                    result.Append(c);
            }
            return result.ToString();
        }

        static int endOfLiteral(string sql, int start)
        {
            int i = start + 1;
            while (i < sql.Length)
            {
                if (sql[i] == '\'')
                {
                    if (i + 1 < sql.Length && sql[i + 1] == '\'') { i += 2; continue; }
                    return i + 1;
                }
                i++;
            }
            return sql.Length;
        }

        static char lastNonSpace(StringBuilder text)
        {
            for (int i = text.Length - 1; i >= 0; i--)
                if (!char.IsWhiteSpace(text[i])) return text[i];
            return '\0';
        }

        static char nextNonSpace(string text, int from)
        {
            for (int i = from; i < text.Length; i++)
                if (!char.IsWhiteSpace(text[i])) return text[i];
            return '\0';
        }

        /// <summary>
        /// Splits a batch into statements at the semicolons outside literals, brackets and comments.
        /// </summary>
        public static List<string> Split(string batch)
        {
            var statements = new List<string>();
            int start = 0;
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (c == '\'') i = endOfLiteral(batch, i) - 1;
                else if (c == '[') { int end = batch.IndexOf(']', i); i = end < 0 ? batch.Length : end; }
                else if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-') { int end = batch.IndexOf('\n', i); i = end < 0 ? batch.Length : end; }
                else if (c == ';')
                {
                    statements.Add(batch.Substring(start, i - start));
                    start = i + 1;
                }
            }
            statements.Add(batch.Substring(Math.Min(start, batch.Length)));
            return statements.FindAll(s => Regex.Replace(s, @"--[^\n]*", "").Trim().Length > 0);
        }

        public static void RegisterFunctions()
        {
            SqliteFunction.RegisterFunction(typeof(GetDate));
            SqliteFunction.RegisterFunction(typeof(Rand));
            SqliteFunction.RegisterFunction(typeof(XmlValue));
        }

        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        class GetDate : SqliteFunction
        {
            /// <summary>
            /// Gives local time as text, unlike SQL Server's getdate, which returns a datetime
            /// value rounded to 1/300 second.
            /// </summary>
            public override object Invoke(object[] args) => DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        [SqliteFunction(Name = "rand", Arguments = 0, FuncType = FunctionType.Scalar)]
        class Rand : SqliteFunction
        {
            static readonly Random random = new Random();

            public override object Invoke(object[] args)
            {
                lock (random) return random.NextDouble();
            }
        }

        /// <summary>
        /// xmlvalue(xml, path, type): the text of the first node the XPath selects, as the named
        /// SQL type; a DateTime goes out in DateTimeFormat, so the column is typed datetime.
        /// </summary>
        [SqliteFunction(Name = "xmlvalue", Arguments = 3, FuncType = FunctionType.Scalar)]
        class XmlValue : SqliteFunction
        {
            /// <summary>
            /// The path runs as XPath 1.0, and any type but date or datetime comes back as text.
            /// SQL Server's value() instead takes XQuery and converts to the named type.
            /// </summary>
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull) return DBNull.Value;
                var document = new XmlDocument();
                document.LoadXml(Convert.ToString(args[0], CultureInfo.InvariantCulture));
                var node = document.SelectSingleNode(Convert.ToString(args[1], CultureInfo.InvariantCulture));
                if (node == null) return DBNull.Value;
                var type = Convert.ToString(args[2], CultureInfo.InvariantCulture).ToLowerInvariant();
                if (type.StartsWith("datetime") || type == "date")
                    return DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                return node.InnerText;
            }
        }
    }
}
