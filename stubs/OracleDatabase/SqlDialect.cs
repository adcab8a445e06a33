// Stand-in for the Oracle SQL dialect: turns the Oracle SQL the library sends into SQLite SQL (not the real client).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Rewrites Oracle SQL text into SQLite SQL. Tokenize keeps each token's leading whitespace, so
    /// joining the tokens' ToString rebuilds the text, and each comment becomes one space. Parse
    /// splits a block into statements, and IsCall and Literal read a procedure name and argument
    /// values from one of them. Translate drops owner prefixes, turns Pkg.Func into Pkg_Func and
    /// adds parentheses to parameterless functions. It also puts X before hex strings compared with
    /// RAW columns, and OuterJoin rewrites each (+) into a left join.
    /// </summary>
    internal enum TokenKind { Ident, Str, Num, Param, Sym }

    internal sealed class Token
    {
        public Token(TokenKind kind, string text, string pre = " ")
        {
            Kind = kind;
            Text = text;
            Pre = pre;
        }

        public TokenKind Kind;
        public string Text;
        public string Pre;   // whitespace before the token

        public bool Is(string word) => string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Pre + Text;
    }

    internal static class SqlDialect
    {
        // Package names that stay as the first part of Pkg.Proc; any other leading part is an owner.
        private static readonly HashSet<string> Packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Core", "AdminCore", "Post", "AdminOffice", "BLOBProcess"
        };

        private static readonly HashSet<string> SqlWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "insert", "update", "delete", "with", "merge", "create", "drop", "alter", "commit", "rollback", "null"
        };

        public static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            var pre = new StringBuilder();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                char next = i + 1 < n ? s[i + 1] : '\0';
                if (char.IsWhiteSpace(c))
                {
                    pre.Append(c);
                    i++;
                    continue;
                }
                if (c == '-' && next == '-' || c == '/' && next == '*')
                {
                    int end = c == '-' ? s.IndexOf('\n', i) : s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? n : c == '-' ? end : end + 2;
                    pre.Append(' ');
                    i = end;
                    continue;
                }
                int start = i;
                TokenKind kind;
                if (c == '\'')
                {
                    for (i++; i < n; i++)
                    {
                        if (s[i] != '\'')
                            continue;
                        if (i + 1 < n && s[i + 1] == '\'')
                            i++;
                        else
                            break;
                    }
                    i = Math.Min(i + 1, n);
                    kind = TokenKind.Str;
                }
                else if (c == '"')
                {
                    int end = s.IndexOf('"', i + 1);
                    i = end < 0 ? n : end + 1;
                    kind = TokenKind.Ident;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < n && IsIdentChar(s[i]))
                        i++;
                    kind = TokenKind.Ident;
                }
                else if (char.IsDigit(c) || c == '.' && char.IsDigit(next))
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.'))
                        i++;
                    kind = TokenKind.Num;
                }
                else if (c == ':' && (char.IsLetter(next) || next == '_'))
                {
                    for (i++; i < n && IsIdentChar(s[i]); i++)
                    {
                    }
                    kind = TokenKind.Param;
                }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : null;
                    i += two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "||" || two == ":=" ? 2 : 1;
                    kind = TokenKind.Sym;
                }
                list.Add(new Token(kind, s.Substring(start, i - start), pre.ToString()));
                pre.Clear();
            }
            return list;
        }

        private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

        // Splits a command into statements: an anonymous block "begin ...; ...; end;" gives each of
        // its statements, any other text is one statement (a trailing ';' is dropped).
        public static List<List<Token>> Parse(string text, out bool block)
        {
            var t = Tokenize(text ?? string.Empty);
            block = t.Count > 0 && t[0].Is("begin");
            if (t.Count > 0 && t[t.Count - 1].Text == ";")
                t.RemoveAt(t.Count - 1);
            if (block)
            {
                t.RemoveAt(0);
                if (t.Count > 0 && t[t.Count - 1].Is("end"))
                    t.RemoveAt(t.Count - 1);
            }
            var statements = block ? Split(t, 0, t.Count, x => x.Text == ";") : new List<List<Token>> { t };
            return statements.Where(s => s.Count > 0 && !(s.Count == 1 && s[0].Is("null"))).ToList();
        }

        // A block statement such as Owner.Pkg.Proc('X', 1, null): the name and each argument's tokens.
        public static bool IsCall(List<Token> s, out string name, out List<List<Token>> args)
        {
            name = null;
            args = new List<List<Token>>();
            if (s[0].Kind != TokenKind.Ident || SqlWords.Contains(s[0].Text))
                return false;
            int i = 1;
            while (i + 1 < s.Count && s[i].Text == "." && s[i + 1].Kind == TokenKind.Ident)
                i += 2;
            name = string.Concat(s.Take(i).Select(x => x.Text));
            if (i == s.Count)
                return true;
            if (s[i].Text != "(" || s[s.Count - 1].Text != ")")
                return false;
            args = Split(s, i + 1, s.Count - 1, x => x.Text == ",");
            if (args.Count == 1 && args[0].Count == 0)
                args.Clear();
            return true;
        }

        // Owner.Pkg.Proc -> Pkg.Proc, Owner.Name -> Name when Name is a table, view or routine.
        public static string[] DropOwner(string[] parts, Func<string, bool> isTableOrRoutine)
        {
            var list = parts.ToList();
            while (list.Count > 1 && !Packages.Contains(list[0]) && (list.Count > 2 || isTableOrRoutine(list[1])))
                list.RemoveAt(0);
            return list.ToArray();
        }

        public static string Translate(List<Token> t, OracleStandIn db)
        {
            t = new List<Token>(t);
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind == TokenKind.Ident && (i == 0 || t[i - 1].Text != "."))
                {
                    // Dotted names: drop owners, Pkg.Func becomes the SQLite function Pkg_Func.
                    int j = i;
                    var parts = new List<string> { t[i].Text };
                    while (j + 2 < t.Count && t[j + 1].Text == "." && t[j + 2].Kind == TokenKind.Ident)
                    {
                        parts.Add(t[j + 2].Text);
                        j += 2;
                    }
                    var np = DropOwner(parts.ToArray(), db.IsTableOrRoutine);
                    if (np.Length == 2 && Packages.Contains(np[0]))
                        np = new[] { np[0] + "_" + np[1] };
                    if (np.Length != parts.Count)
                    {
                        var repl = new List<Token>();
                        for (int k = 0; k < np.Length; k++)
                        {
                            if (k > 0)
                                repl.Add(new Token(TokenKind.Sym, ".", ""));
                            repl.Add(new Token(TokenKind.Ident, np[k], k == 0 ? t[i].Pre : ""));
                        }
                        t.RemoveRange(i, j - i + 1);
                        t.InsertRange(i, repl);
                        j = i + repl.Count - 1;
                    }
                    // Functions without arguments may be written without parentheses.
                    if (j == i && db.IsParameterlessFunction(t[i].Text) && (i + 1 == t.Count || t[i + 1].Text != "("))
                        t.InsertRange(i + 1, new[] { new Token(TokenKind.Sym, "(", ""), new Token(TokenKind.Sym, ")", "") });
                    // A RAW column compared with a hex string literal.
                    int v = j + 2;
                    if (v < t.Count && t[j + 1].Text == "=" && t[v].Kind == TokenKind.Str && db.IsRawColumn(t[j].Text) && IsHex(t[v].Text))
                        t[v] = new Token(TokenKind.Str, "X" + t[v].Text, t[v].Pre);
                    // Update T A set -> Update T AS A set
                    if (i > 0 && t[i - 1].Is("update") && j + 2 < t.Count && t[j + 1].Kind == TokenKind.Ident && !t[j + 1].Is("set") && t[j + 2].Is("set"))
                        t.Insert(j + 1, new Token(TokenKind.Ident, "AS"));
                }
                else if (t[i].Kind == TokenKind.Str && t[i].Text == "''")
                {
                    // Oracle keeps '' as NULL.
                    t[i] = new Token(TokenKind.Ident, "NULL", t[i].Pre);
                }
            }
            while (PlusIndex(t) >= 0)
                t = OuterJoin(t);
            return string.Concat(t.Select(x => x.ToString()));
        }

        private static bool IsHex(string literal)
        {
            string s = literal.Substring(1, literal.Length - 2);
            return s.Length > 0 && s.Length % 2 == 0 && s.All(Uri.IsHexDigit);
        }

        private static int PlusIndex(List<Token> t)
        {
            for (int i = 0; i + 2 < t.Count; i++)
                if (t[i].Text == "(" && t[i + 1].Text == "+" && t[i + 2].Text == ")")
                    return i;
            return -1;
        }

        // from T1 V, T2 L where L.ID(+)=V.Target and ... -> from T1 V left join T2 L on L.ID=V.Target where ...
        private static List<Token> OuterJoin(List<Token> t)
        {
            int from = IndexTop(t, 0, "from");
            int where = IndexTop(t, from + 1, "where");
            if (from < 0 || where < 0)
                throw OracleException.Raise(900, "the (+) outer join is supported only as: from T1 A, T2 B where B.col(+)=A.col");
            int end = t.Count;
            foreach (string word in new[] { "order", "group", "union" })
            {
                int k = IndexTop(t, where + 1, word);
                if (k >= 0)
                    end = Math.Min(end, k);
            }
            var conds = Split(t, where + 1, end, x => x.Is("and"));
            var cond = conds.First(c => PlusIndex(c) >= 0);
            conds.Remove(cond);
            int p = PlusIndex(cond);
            if (p < 3 || cond[p - 2].Text != ".")
                throw OracleException.Raise(900, "the (+) outer join needs an alias.column before it");
            string alias = cond[p - 3].Text;
            cond.RemoveRange(p, 3);
            var items = Split(t, from + 1, where, x => x.Text == ",");
            var item = items.FirstOrDefault(it => it.Count > 0 && it[it.Count - 1].Is(alias));
            if (item == null)
                throw OracleException.Raise(904, "\"" + alias + "\": invalid identifier");
            items.Remove(item);
            var r = t.Take(from + 1).ToList();
            r.AddRange(Join(items, ","));
            r.Add(new Token(TokenKind.Ident, "left join"));
            r.AddRange(Join(new[] { item }, null));
            r.Add(new Token(TokenKind.Ident, "on"));
            r.AddRange(Join(new[] { cond }, null));
            if (conds.Count > 0)
            {
                r.Add(new Token(TokenKind.Ident, "where"));
                r.AddRange(Join(conds, "and"));
            }
            r.AddRange(t.Skip(end));
            return r;
        }

        private static IEnumerable<Token> Join(IEnumerable<List<Token>> parts, string separator)
        {
            bool first = true;
            foreach (var part in parts)
            {
                if (!first)
                    yield return new Token(separator == "," ? TokenKind.Sym : TokenKind.Ident, separator, separator == "," ? "" : " ");
                first = false;
                for (int i = 0; i < part.Count; i++)
                    yield return i == 0 ? new Token(part[i].Kind, part[i].Text) : part[i];
            }
        }

        // Index of a word outside parentheses, or -1.
        private static int IndexTop(List<Token> t, int start, string word)
        {
            int depth = 0;
            for (int i = Math.Max(start, 0); i < t.Count; i++)
            {
                depth += t[i].Text == "(" ? 1 : t[i].Text == ")" ? -1 : 0;
                if (depth == 0 && t[i].Is(word))
                    return i;
            }
            return -1;
        }

        // The tokens in [start, end) split at separators outside parentheses.
        private static List<List<Token>> Split(List<Token> t, int start, int end, Func<Token, bool> separator)
        {
            var result = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            for (int i = start; i < end; i++)
            {
                depth += t[i].Text == "(" ? 1 : t[i].Text == ")" ? -1 : 0;
                if (depth == 0 && t[i].Kind != TokenKind.Str && separator(t[i]))
                    result.Add(new List<Token>());
                else
                    result[result.Count - 1].Add(t[i]);
            }
            return result;
        }

        // The value of a literal argument in a block's procedure call.
        public static object Literal(List<Token> arg, Func<string, object> parameter)
        {
            if (arg.Count == 1 && arg[0].Kind == TokenKind.Str)
            {
                string s = arg[0].Text;
                s = s.Substring(1, s.Length - 2).Replace("''", "'");
                return s.Length == 0 ? null : s;
            }
            if (arg.Count == 1 && arg[0].Is("null"))
                return null;
            if (arg.Count == 1 && arg[0].Kind == TokenKind.Param)
                return parameter(arg[0].Text.Substring(1));
            if (arg.Count <= 2 && arg[arg.Count - 1].Kind == TokenKind.Num && (arg.Count == 1 || arg[0].Text == "-"))
                return decimal.Parse(string.Concat(arg.Select(x => x.Text)), NumberStyles.Number, CultureInfo.InvariantCulture);
            throw OracleException.Raise(6550, "unsupported argument " + string.Concat(arg.Select(x => x.ToString())));
        }
    }
}
