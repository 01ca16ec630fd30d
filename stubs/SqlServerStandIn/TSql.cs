// Part of the stand-in for SQL Server: reads a T-SQL batch into statements and translates each
// statement into SQLite's SQL, covering the constructs that the library's SQL uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Turns a T-SQL batch into SQLite text: Tokenize builds nested tokens, Parse cuts them into
    /// Statement trees (IF, ELSE, BEGIN ... END), and Translate or TranslateExpression rewrite a
    /// statement's tokens before Render writes them out. ColumnTypes reads the CAST, CONVERT and
    /// ISNULL items of a SELECT list to give each named result column an SQL type.
    /// </summary>
    internal static class TSql
    {
        private static readonly string[] StatementWords =
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "BEGIN", "CREATE", "DROP", "ELSE", "END"
        };

        private static readonly string[] TextTypes = { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "uniqueidentifier" };

        private static readonly string[] NotAliases =
        {
            "ON", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "JOIN", "WHERE", "WITH", "ORDER", "GROUP", "SET"
        };

        #region Reading

        /// <summary>
        /// Splits the text into tokens, nesting each parenthesised part as a group.
        /// </summary>
        public static List<Token> Tokenize(string sql)
        {
            Stack<List<Token>> outer = new Stack<List<Token>>();
            List<Token> list = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && next == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == '/' && next == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if (c == '(')
                {
                    outer.Push(list);
                    list = new List<Token>();
                    i++;
                }
                else if (c == ')')
                {
                    Token group = Token.Group(list);
                    list = outer.Pop();
                    list.Add(group);
                    i++;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
                {
                    // N'...' and '...' give the same Text token, so the Unicode marking that SQL
                    // Server keeps for N literals is dropped here.
                    i = ReadQuoted(sql, c == '\'' ? i : i + 1, '\'', out string text);
                    list.Add(new Token(TokenKind.Text, text));
                }
                else if (c == '[' || c == '"')
                {
                    i = ReadQuoted(sql, i, c == '[' ? ']' : '"', out string name);
                    list.Add(new Token(TokenKind.Quoted, name));
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_#$@".IndexOf(sql[i]) >= 0))
                    {
                        i++;
                    }
                    list.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
                {
                    // Only digits and dots are read, so a float literal such as 1e5, which SQL
                    // Server accepts, becomes the number 1 followed by the word e5.
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                    {
                        i++;
                    }
                    list.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else if (c == '!' && sql.Substring(i + 1).TrimStart().StartsWith("=", StringComparison.Ordinal))
                {
                    // T-SQL reads "! =" as the operator !=.
                    i = sql.IndexOf('=', i) + 1;
                    list.Add(Token.Symbol("!="));
                }
                else
                {
                    string two = sql.Substring(i, Math.Min(2, sql.Length - i));
                    string symbol = two == "<>" || two == "<=" || two == ">=" || two == "!=" ? two : c.ToString();
                    i += symbol.Length;
                    list.Add(Token.Symbol(symbol));
                }
            }
            if (outer.Count > 0)
            {
                throw new FormatException("Unbalanced parentheses in the SQL text.");
            }
            return list;
        }

        private static int ReadQuoted(string sql, int open, char close, out string value)
        {
            StringBuilder sb = new StringBuilder();
            int i = open + 1;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        sb.Append(close);
                        i += 2;
                        continue;
                    }
                    value = sb.ToString();
                    return i + 1;
                }
                sb.Append(sql[i++]);
            }
            throw new FormatException("Unclosed quote in the SQL text.");
        }

        /// <summary>
        /// Splits the batch into statements: at statement keywords outside parentheses and
        /// CASE ... END, with IF ... ELSE and BEGIN ... END as blocks.
        /// </summary>
        public static List<Statement> Parse(List<Token> tokens)
        {
            List<Statement> statements = new List<Statement>();
            int i = 0;
            while (i < tokens.Count)
            {
                // Statement boundaries come from keywords alone, where SQL Server follows its
                // grammar; a semicolon is kept as a symbol at the end of the statement before it.
                statements.Add(ParseStatement(tokens, ref i));
            }
            return statements;
        }

        private static Statement ParseStatement(List<Token> tokens, ref int i)
        {
            if (tokens[i].Is("IF"))
            {
                i++;
                Statement statement = new Statement { Condition = Collect(tokens, ref i, true) };
                statement.Then = ParseStatement(tokens, ref i);
                if (i < tokens.Count && tokens[i].Is("ELSE"))
                {
                    i++;
                    statement.Else = ParseStatement(tokens, ref i);
                }
                return statement;
            }
            if (tokens[i].Is("BEGIN"))
            {
                i++;
                List<Statement> body = new List<Statement>();
                while (i < tokens.Count && !tokens[i].Is("END"))
                {
                    body.Add(ParseStatement(tokens, ref i));
                }
                i++;
                return new Statement { Body = body };
            }
            return new Statement { Tokens = Collect(tokens, ref i, false) };
        }

        private static List<Token> Collect(List<Token> tokens, ref int i, bool condition)
        {
            List<Token> statement = new List<Token>();
            int caseDepth = 0;
            while (i < tokens.Count)
            {
                Token token = tokens[i];
                if (caseDepth == 0 && (condition || statement.Count > 0) && StartsStatement(token, statement))
                {
                    break;
                }
                if (token.Is("CASE"))
                {
                    caseDepth++;
                }
                else if (token.Is("END") && caseDepth > 0)
                {
                    caseDepth--;
                }
                statement.Add(token);
                i++;
            }
            return statement;
        }

        private static bool StartsStatement(Token token, List<Token> statement)
        {
            if (!StatementWords.Any(token.Is))
            {
                return false;
            }
            Token first = statement.Count > 0 ? statement[0] : null;
            if (token.Is("SELECT") && statement.Count > 0)
            {
                // SELECT goes on a UNION, and the SELECT of INSERT ... SELECT.
                Token previous = statement[statement.Count - 1];
                if (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT"))
                {
                    return false;
                }
                return !(first.Is("INSERT") && !statement.Any(t => t.Is("SELECT") || t.Is("VALUES")));
            }
            if (token.Is("SET") && first != null)
            {
                return !(first.Is("UPDATE") && !statement.Any(t => t.Is("SET")));
            }
            return true;
        }

        #endregion

        #region Translation

        /// <summary>
        /// The SQLite text of one plain statement.
        /// </summary>
        public static string Translate(List<Token> statement)
        {
            List<Token> s = new List<Token>(statement);
            RewriteList(s);
            if (s.Count > 1)
            {
                if (s[0].Is("SELECT"))
                {
                    RewriteSelectInto(s);
                }
                else if (s[0].Is("INSERT") && !s[1].Is("INTO"))
                {
                    s.Insert(1, Token.Word("INTO"));
                }
                else if (s[0].Is("DELETE") && !s[1].Is("FROM"))
                {
                    RewriteDelete(s);
                }
                else if (s[0].Is("UPDATE"))
                {
                    RewriteUpdate(s);
                }
                else if (s[0].Is("CREATE"))
                {
                    RewriteCreate(s);
                }
            }
            return Render(s);
        }

        /// <summary>
        /// The SQLite text of an expression, such as an IF condition.
        /// </summary>
        public static string TranslateExpression(List<Token> expression)
        {
            List<Token> e = new List<Token>(expression);
            RewriteList(e);
            return Render(e);
        }

        private static void RewriteList(List<Token> list)
        {
            for (int k = 0; k < list.Count; k++)
            {
                if (list[k].Kind == TokenKind.Group)
                {
                    List<Token> children = new List<Token>(list[k].Children);
                    RewriteList(children);
                    list[k] = Token.Group(children);
                }
            }
            for (int k = 0; k < list.Count; k++)
            {
                Token next = k + 1 < list.Count ? list[k + 1] : null;
                if (next == null || next.Kind != TokenKind.Group || list[k].Kind != TokenKind.Word)
                {
                    continue;
                }
                List<Token> args = next.Children;
                switch (list[k].Value.ToUpperInvariant())
                {
                    case "WITH":
                        // Only a hint list of exactly NOLOCK is dropped; SQLite has no table
                        // hints, and any other WITH (...) hint is left in the text.
                        if (args.Count == 1 && args[0].Is("NOLOCK"))
                        {
                            list.RemoveRange(k, 2);
                            k--;
                        }
                        break;
                    case "ISNULL":
                        // SQL Server's ISNULL returns the type of its first argument, while
                        // SQLite's IFNULL gives the type of whichever value it picks; the NUMERIC
                        // cast below is added only when a comparison and a number literal directly
                        // follow the call.
                        list[k] = Token.Word("IFNULL");
                        // SQL Server turns the text into a number when it is compared with one.
                        if (k + 3 < list.Count && IsComparison(list[k + 2]) && list[k + 3].Kind == TokenKind.Number)
                        {
                            List<Token> cast = new List<Token> { list[k], next, Token.Word("AS"), Token.Word("NUMERIC") };
                            list[k] = Token.Word("CAST");
                            list[k + 1] = Token.Group(cast);
                        }
                        break;
                    case "DATEDIFF":
                    case "DATEADD":
                        args[0] = new Token(TokenKind.Text, args[0].Value);
                        break;
                    case "CONVERT":
                        int comma = args.FindIndex(t => t.IsSymbol(","));
                        string type = Render(args.GetRange(0, comma));
                        args.RemoveRange(0, comma);
                        args.Insert(0, new Token(TokenKind.Text, type));
                        break;
                    case "CAST":
                        int asIndex = args.FindLastIndex(t => t.Is("AS"));
                        if (asIndex == args.Count - 2 && args[asIndex + 1].Is("SQL_VARIANT"))
                        {
                            // AS SQL_VARIANT and the CAST word are both removed, so the value
                            // keeps its own SQLite type and is not wrapped as a variant.
                            args.RemoveRange(asIndex, 2);
                            list.RemoveAt(k);
                        }
                        break;
                    case "COL_LENGTH":
                        List<List<Token>> parts = Split(args, ",");
                        // SQL Server's COL_LENGTH gives the column's defined length in bytes, or
                        // NULL for a missing column; this subquery gives 1 or NULL, so only a NULL
                        // test gets the same answer.
                        string query = "SELECT 1 FROM pragma_table_info(" + Render(parts[0]) + ") WHERE name = " + Render(parts[1]) + " COLLATE NOCASE";
                        list.RemoveAt(k);
                        list[k] = Token.Group(Tokenize(query));
                        break;
                }
            }
            RewriteTop(list);
        }

        /// <summary>
        /// TOP n becomes LIMIT n at the end of the query; in a UNION, the branch becomes a subquery.
        /// </summary>
        private static void RewriteTop(List<Token> list)
        {
            // Only TOP right after SELECT is rewritten, and the single token after TOP is taken as
            // the count, so TOP in UPDATE, DELETE or INSERT, TOP n PERCENT and WITH TIES are not
            // handled as SQL Server handles them.
            bool compound = list.Any(IsCompoundOperator);
            for (int k = list.Count - 1; k >= 0; k--)
            {
                int j = k + 1;
                if (!list[k].Is("SELECT"))
                {
                    continue;
                }
                if (j < list.Count && (list[j].Is("DISTINCT") || list[j].Is("ALL")))
                {
                    j++;
                }
                if (j + 1 >= list.Count || !list[j].Is("TOP"))
                {
                    continue;
                }
                Token count = list[j + 1];
                Token limit = new Token(TokenKind.Number, count.Kind == TokenKind.Group ? Render(count.Children) : count.Value);
                list.RemoveRange(j, 2);
                if (!compound)
                {
                    list.Add(Token.Word("LIMIT"));
                    list.Add(limit);
                    continue;
                }
                int end = k + 1;
                while (end < list.Count && !IsCompoundOperator(list[end]))
                {
                    end++;
                }
                List<Token> branch = list.GetRange(k, end - k);
                branch.Add(Token.Word("LIMIT"));
                branch.Add(limit);
                list.RemoveRange(k, end - k);
                list.InsertRange(k, new[] { Token.Word("SELECT"), Token.Symbol("*"), Token.Word("FROM"), Token.Group(branch) });
            }
        }

        /// <summary>
        /// SELECT ... INTO table FROM ... becomes CREATE [TEMP] TABLE table AS SELECT ... FROM ...
        /// </summary>
        private static void RewriteSelectInto(List<Token> s)
        {
            int into = s.FindIndex(t => t.Is("INTO"));
            int from = s.FindIndex(t => t.Is("FROM"));
            if (into < 0 || (from >= 0 && from < into))
            {
                return;
            }
            Token table = s[into + 1];
            s.RemoveRange(into, 2);
            // Column types of the new table come from SQLite's rules for CREATE TABLE ... AS
            // SELECT rather than from SQL Server's SELECT INTO; a name without # makes a permanent
            // table.
            s.InsertRange(0, new[] { Token.Word("CREATE"), Token.Word("TEMP"), Token.Word("TABLE"), table, Token.Word("AS") });
            if (!table.Value.StartsWith("#", StringComparison.Ordinal))
            {
                s.RemoveAt(1);
            }
        }

        /// <summary>
        /// DELETE table WHERE ... gets its FROM; DELETE alias FROM table alias JOIN ... WHERE ...
        /// deletes the rows of the alias's table that the join selects.
        /// </summary>
        private static void RewriteDelete(List<Token> s)
        {
            int from = s.FindIndex(t => t.Is("FROM"));
            if (from < 0)
            {
                s.Insert(1, Token.Word("FROM"));
                return;
            }
            Token alias = s[1];
            Token table = FindTable(s.GetRange(from + 1, s.Count - from - 1), alias.Value)[0];
            List<Token> select = new List<Token> { Token.Word("SELECT"), alias, Token.Symbol("."), Token.Word("rowid") };
            select.AddRange(s.GetRange(from, s.Count - from));
            s.Clear();
            s.AddRange(new[] { Token.Word("DELETE"), Token.Word("FROM"), table, Token.Word("WHERE"), Token.Word("rowid"), Token.Word("IN"), Token.Group(select) });
        }

        /// <summary>
        /// UPDATE target SET ... FROM ... JOIN ... WHERE ..., whose target is any table of the FROM
        /// clause, becomes an UPDATE of that table from a subquery that computes the new values
        /// for each row id.
        /// </summary>
        private static void RewriteUpdate(List<Token> s)
        {
            int from = s.FindIndex(t => t.Is("FROM"));
            if (from < 0 || !s[2].Is("SET"))
            {
                return;
            }
            List<Token> rest = s.GetRange(from + 1, s.Count - from - 1);
            Token[] target = FindTable(rest, s[1].Value);
            List<Token> select = new List<Token> { Token.Word("SELECT"), target[1], Token.Symbol("."), Token.Word("rowid"), Token.Word("AS"), Token.Word("rid__") };
            List<Token> update = new List<Token> { Token.Word("UPDATE"), target[0], Token.Word("AS"), Token.Word("t__"), Token.Word("SET") };
            int n = 0;
            foreach (List<Token> assignment in Split(s.GetRange(3, from - 3), ","))
            {
                int equals = assignment.FindIndex(t => t.IsSymbol("="));
                string value = "v" + n++ + "__";
                select.Add(Token.Symbol(","));
                select.AddRange(assignment.GetRange(equals + 1, assignment.Count - equals - 1));
                select.AddRange(new[] { Token.Word("AS"), Token.Word(value) });
                if (n > 1)
                {
                    update.Add(Token.Symbol(","));
                }
                update.AddRange(new[] { assignment[equals - 1], Token.Symbol("="), Token.Word("j__"), Token.Symbol("."), Token.Word(value) });
            }
            select.Add(Token.Word("FROM"));
            select.AddRange(rest);
            update.AddRange(new[] { Token.Word("FROM"), Token.Group(select), Token.Word("AS"), Token.Word("j__") });
            update.AddRange(Tokenize("WHERE t__.rowid = j__.rid__"));
            s.Clear();
            s.AddRange(update);
        }

        /// <summary>
        /// The table of a FROM clause whose alias or name is given, and the name it goes by there.
        /// </summary>
        private static Token[] FindTable(List<Token> fromClause, string name)
        {
            bool expectTable = true;
            for (int k = 0; k < fromClause.Count && !fromClause[k].Is("WHERE"); k++)
            {
                Token token = fromClause[k];
                if (token.Is("JOIN") || token.IsSymbol(","))
                {
                    expectTable = true;
                    continue;
                }
                if (!expectTable || !token.IsName || NotAliases.Any(token.Is))
                {
                    continue;
                }
                expectTable = false;
                int a = k + 1 < fromClause.Count && fromClause[k + 1].Is("AS") ? k + 2 : k + 1;
                Token alias = a < fromClause.Count && fromClause[a].IsName && !NotAliases.Any(fromClause[a].Is) ? fromClause[a] : token;
                if (string.Equals(alias.Value, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return new[] { token, alias };
                }
            }
            throw new InvalidOperationException("The table '" + name + "' is not in the FROM clause.");
        }

        /// <summary>
        /// CREATE CLUSTERED INDEX loses CLUSTERED; CREATE TABLE #t becomes a TEMP table; text
        /// columns compare case-insensitively, as under SQL Server's default collation.
        /// </summary>
        private static void RewriteCreate(List<Token> s)
        {
            // CLUSTERED and NONCLUSTERED are dropped, so every index becomes an ordinary SQLite
            // index.
            s.RemoveAll(t => t.Is("CLUSTERED") || t.Is("NONCLUSTERED"));
            if (!s[1].Is("TABLE"))
            {
                return;
            }
            if (s[2].Value.StartsWith("#", StringComparison.Ordinal))
            {
                s.Insert(1, Token.Word("TEMP"));
            }
            Token group = s.Last(t => t.Kind == TokenKind.Group);
            List<Token> columns = new List<Token>();
            foreach (List<Token> column in Split(group.Children, ","))
            {
                if (columns.Count > 0)
                {
                    columns.Add(Token.Symbol(","));
                }
                if (column.Count > 1 && TextTypes.Any(column[1].Is))
                {
                    // NOCASE folds only ASCII letters, while SQL Server's case-insensitive
                    // collations also ignore case for non-ASCII letters.
                    column.InsertRange(column.Count > 2 && column[2].Kind == TokenKind.Group ? 3 : 2, new[] { Token.Word("COLLATE"), Token.Word("NOCASE") });
                }
                columns.AddRange(column);
            }
            group.Children = columns;
        }

        #endregion

        #region Column types

        /// <summary>
        /// The SQL type that the first SELECT of the statement gives each named column by CAST or
        /// CONVERT, directly or as the one column of a scalar subquery, or by ISNULL, whose type
        /// is its first column's declared type (given by declaredType(table, column)).
        /// </summary>
        public static Dictionary<string, string> ColumnTypes(List<Token> statement, Func<string, string, string> declaredType)
        {
            Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (statement.Count == 0 || !statement[0].Is("SELECT"))
            {
                return types;
            }
            // Only the first SELECT's list is read, and an ISNULL type is looked up only for a
            // plain column or a table.column whose table is in the FROM clause.
            int from = statement.FindIndex(t => t.Is("FROM"));
            foreach (List<Token> item in SelectItems(statement))
            {
                string name;
                List<Token> expression = SplitAlias(item, out name);
                string type = ExpressionType(expression);
                if (type == null && from > 0 && expression.Count == 2 && expression[0].Is("ISNULL") && expression[1].Kind == TokenKind.Group)
                {
                    List<Token> column = Split(expression[1].Children, ",")[0];
                    List<Token> fromClause = statement.GetRange(from + 1, statement.Count - from - 1);
                    if (column.Count == 3 && column[1].IsSymbol(".") && fromClause.Any(t => t.IsName && string.Equals(t.Value, column[0].Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        type = declaredType(FindTable(fromClause, column[0].Value)[0].Value, column[2].Value);
                    }
                    else if (column.Count == 1 && column[0].IsName && fromClause[0].IsName)
                    {
                        type = declaredType(fromClause[0].Value, column[0].Value);
                    }
                }
                if (name != null && type != null)
                {
                    types[name] = type;
                }
            }
            return types;
        }

        private static List<List<Token>> SelectItems(List<Token> select)
        {
            int k = 1;
            if (k < select.Count && (select[k].Is("DISTINCT") || select[k].Is("ALL")))
            {
                k++;
            }
            if (k < select.Count && select[k].Is("TOP"))
            {
                k += 2;
            }
            int end = k;
            while (end < select.Count && !select[end].Is("FROM") && !select[end].Is("INTO") && !IsCompoundOperator(select[end]))
            {
                end++;
            }
            return Split(select.GetRange(k, end - k), ",");
        }

        private static List<Token> SplitAlias(List<Token> item, out string name)
        {
            int n = item.Count;
            name = null;
            if (n >= 3 && item[n - 2].Is("AS"))
            {
                name = item[n - 1].Value;
                return item.GetRange(0, n - 2);
            }
            if (n >= 2 && item[n - 1].IsName && !item[n - 2].IsSymbol("."))
            {
                name = item[n - 1].Value;
                return item.GetRange(0, n - 1);
            }
            return item;
        }

        private static string ExpressionType(List<Token> expression)
        {
            if (expression.Count == 2 && expression[1].Kind == TokenKind.Group)
            {
                List<Token> args = expression[1].Children;
                if (expression[0].Is("CAST"))
                {
                    int asIndex = args.FindLastIndex(t => t.Is("AS"));
                    return Render(args.GetRange(asIndex + 1, args.Count - asIndex - 1));
                }
                if (expression[0].Is("CONVERT"))
                {
                    return Render(args.GetRange(0, args.FindIndex(t => t.IsSymbol(","))));
                }
            }
            if (expression.Count == 1 && expression[0].Kind == TokenKind.Group && expression[0].Children.Count > 0 && expression[0].Children[0].Is("SELECT"))
            {
                string name;
                return ExpressionType(SplitAlias(SelectItems(expression[0].Children)[0], out name));
            }
            return null;
        }

        #endregion

        #region Helpers

        public static string Render(List<Token> tokens)
        {
            StringBuilder sb = new StringBuilder();
            Token previous = null;
            foreach (Token token in tokens)
            {
                if (previous != null && !previous.IsSymbol(".") && !token.IsSymbol(".") && !token.IsSymbol(","))
                {
                    sb.Append(' ');
                }
                switch (token.Kind)
                {
                    case TokenKind.Group:
                        sb.Append('(').Append(Render(token.Children)).Append(')');
                        break;
                    case TokenKind.Text:
                        sb.Append('\'').Append(token.Value.Replace("'", "''")).Append('\'');
                        break;
                    case TokenKind.Quoted:
                        sb.Append('[').Append(token.Value.Replace("]", "]]")).Append(']');
                        break;
                    default:
                        sb.Append(token.Kind == TokenKind.Word && token.Value.Contains("#") ? "[" + token.Value + "]" : token.Value);
                        break;
                }
                previous = token;
            }
            return sb.ToString();
        }

        private static List<List<Token>> Split(List<Token> tokens, string separator)
        {
            List<List<Token>> parts = new List<List<Token>> { new List<Token>() };
            foreach (Token token in tokens)
            {
                if (token.IsSymbol(separator))
                {
                    parts.Add(new List<Token>());
                }
                else
                {
                    parts[parts.Count - 1].Add(token);
                }
            }
            return parts;
        }

        private static bool IsCompoundOperator(Token token)
        {
            return token.Is("UNION") || token.Is("EXCEPT") || token.Is("INTERSECT");
        }

        private static bool IsComparison(Token token)
        {
            return token.Kind == TokenKind.Symbol && new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(token.Value);
        }

        #endregion
    }
}
