// Stand-in for the host ORM's filter strings: parses the where-clause text that Find/FindFirst
// take (with {n} arguments put in as literals) and tests it on the rows of the host store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Jallevex.Host
{
    /// <summary>
    /// Tokenize turns the text into tokens once. Each {n} becomes the matching argument, or null
    /// past the end of args, and quoted literals have {n} expanded as invariant text. Each Test
    /// then walks those tokens by recursive descent: OR over AND over NOT over a single comparison,
    /// reading column values from the given row.
    /// </summary>
    public class Filter
    {
        enum Kind { Ident, Value, Op, LParen, RParen, Comma, End }
        struct Token { public Kind Kind; public string Text; public object Value; }

        readonly List<Token> tokens = new List<Token>();
        int pos;
        IDictionary<string, object> row;
        ICollection<string> columns;

        public Filter(string text, object[] args)
        {
            Tokenize(text ?? "", args ?? new object[0]);
        }

        /// <summary>Tests the row; a column that the row lacks is null when the entity has it (columns), else an error.</summary>
        public bool Test(IDictionary<string, object> r, ICollection<string> entityColumns)
        {
            row = r; columns = entityColumns; pos = 0;
            bool result = Or();
            if (Peek.Kind != Kind.End) throw new Exception("Incorrect syntax near '" + Peek.Text + "'");
            return result;
        }

        void Tokenize(string s, object[] args)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(') { Add(Kind.LParen, "("); i++; }
                else if (c == ')') { Add(Kind.RParen, ")"); i++; }
                else if (c == ',') { Add(Kind.Comma, ","); i++; }
                else if (c == '{')
                {
                    int end = s.IndexOf('}', i);
                    int n = int.Parse(s.Substring(i + 1, end - i - 1));
                    tokens.Add(new Token { Kind = Kind.Value, Text = s.Substring(i, end - i + 1), Value = n < args.Length ? args[n] : null });
                    i = end + 1;
                }
                else if (c == '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; }
                        else if (s[i] == '\'') { i++; break; }
                        else sb.Append(s[i++]);
                    }
                    string lit = sb.ToString();
                    if (lit.Contains("{")) lit = Regex.Replace(lit, @"\{(\d+)\}", m => Convert.ToString(args[int.Parse(m.Groups[1].Value)], CultureInfo.InvariantCulture));
                    tokens.Add(new Token { Kind = Kind.Value, Text = lit, Value = lit });
                }
                else if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1]) && PrevIsOperator()))
                {
                    int start = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    string num = s.Substring(start, i - start);
                    tokens.Add(new Token { Kind = Kind.Value, Text = num, Value = decimal.Parse(num, CultureInfo.InvariantCulture) });
                }
                else if ("=<>!".IndexOf(c) >= 0)
                {
                    int start = i++;
                    while (i < s.Length && "=<>".IndexOf(s[i]) >= 0) i++;
                    Add(Kind.Op, s.Substring(start, i - start) == "!=" ? "<>" : s.Substring(start, i - start));
                }
                else if (c == '[')
                {
                    int end = s.IndexOf(']', i);
                    Add(Kind.Ident, s.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else if (char.IsLetter(c) || c == '_' || c == '@')
                {
                    int start = i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
                    Add(Kind.Ident, s.Substring(start, i - start));
                }
                else throw new Exception("Incorrect syntax near '" + c + "'");
            }
            Add(Kind.End, "");
        }

        bool PrevIsOperator()
        {
            return tokens.Count == 0 || tokens[tokens.Count - 1].Kind == Kind.Op || tokens[tokens.Count - 1].Kind == Kind.LParen || tokens[tokens.Count - 1].Kind == Kind.Comma;
        }

        void Add(Kind k, string t) { tokens.Add(new Token { Kind = k, Text = t }); }
        Token Peek { get { return tokens[pos]; } }
        bool IsWord(string w) { return Peek.Kind == Kind.Ident && string.Equals(Peek.Text, w, StringComparison.OrdinalIgnoreCase); }
        Token Next() { return tokens[pos++]; }
        void Expect(Kind k) { if (Next().Kind != k) throw new Exception("Incorrect syntax near '" + tokens[pos - 1].Text + "'"); }

        bool Or()
        {
            bool v = And();
            while (IsWord("OR")) { Next(); bool r = And(); v = v || r; }
            return v;
        }

        bool And()
        {
            bool v = Not();
            while (IsWord("AND")) { Next(); bool r = Not(); v = v && r; }
            return v;
        }

        bool Not()
        {
            // Negation here is two-valued: a comparison with a null side is false, so NOT of it is
            // true. SQL Server treats such a test as unknown, and NOT keeps it unknown, so the row
            // is filtered out there.
            if (IsWord("NOT")) { Next(); return !Not(); }
            if (Peek.Kind == Kind.LParen)
            {
                // A parenthesis opens either a nested condition or a parenthesised operand.
                int save = pos;
                Next();
                try
                {
                    bool v = Or();
                    if (Peek.Kind == Kind.RParen) { Next(); if (Peek.Kind != Kind.Op && !IsWord("IS") && !IsWord("LIKE") && !IsWord("IN")) return v; }
                }
                catch (Exception) { }
                pos = save;
            }
            return Comparison();
        }

        bool Comparison()
        {
            object left = Operand();
            if (IsWord("IS"))
            {
                Next();
                bool not = IsWord("NOT"); if (not) Next();
                if (!IsWord("NULL")) throw new Exception("Incorrect syntax near 'IS'");
                Next();
                return (left == null) != not;
            }
            bool negate = IsWord("NOT"); if (negate) Next();
            if (IsWord("LIKE"))
            {
                Next();
                object pattern = Operand();
                if (left == null || pattern == null) return false;
                // Only % and _ become wildcards, and brackets are escaped so they match literally.
                // In SQL Server LIKE, [...] is a character set.
                string re = "^" + Regex.Escape(Text(pattern)).Replace("%", ".*").Replace("_", ".") + "$";
                return Regex.IsMatch(Text(left), re, RegexOptions.IgnoreCase | RegexOptions.Singleline) != negate;
            }
            if (IsWord("IN"))
            {
                Next();
                Expect(Kind.LParen);
                var values = new List<object>();
                while (true)
                {
                    object v = Operand();
                    if (v is System.Collections.IEnumerable list && !(v is string)) values.AddRange(list.Cast<object>());
                    else values.Add(v);
                    if (Peek.Kind == Kind.Comma) { Next(); continue; }
                    Expect(Kind.RParen); break;
                }
                if (left == null) return false;
                return values.Any(v => v != null && Compare(left, v) == 0) != negate;
            }
            if (negate) throw new Exception("Incorrect syntax near 'NOT'");
            // A bare operand with no operator passes when it equals 1, as a bit column would. SQL
            // Server rejects a non-boolean expression in a WHERE clause.
            if (Peek.Kind != Kind.Op) return Truthy(left);
            string op = Next().Text;
            object right = Operand();
            return Apply(op, left, right);
        }

        public static bool Apply(string op, object left, object right)
        {
            if (left == null || right == null || left is DBNull || right is DBNull) return false;
            int c = Compare(left, right);
            switch (op)
            {
                case "=": return c == 0;
                case "<>": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
            }
            throw new Exception("Incorrect syntax near '" + op + "'");
        }

        static bool Truthy(object v)
        {
            return v != null && Compare(v, 1m) == 0;
        }

        object Operand()
        {
            Token t = Next();
            if (t.Kind == Kind.Value) return t.Value;
            if (t.Kind == Kind.LParen) { object v = Operand(); Expect(Kind.RParen); return v; }
            if (t.Kind != Kind.Ident) throw new Exception("Incorrect syntax near '" + t.Text + "'");
            if (string.Equals(t.Text, "NULL", StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(t.Text, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(t.Text, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            string name = t.Text.Contains(".") ? t.Text.Substring(t.Text.LastIndexOf('.') + 1) : t.Text;
            if (!row.TryGetValue(name, out object value) && !columns.Contains(name)) throw new Exception("Invalid column name '" + t.Text + "'.");
            return value is DBNull ? null : value;
        }

        static string Text(object v)
        {
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Compares as SQL Server does: bools as 1/0, numbers by value, dates, strings without case.</summary>
        public static int Compare(object a, object b)
        {
            if (a is bool ba) a = ba ? 1m : 0m;
            if (b is bool bb) b = bb ? 1m : 0m;
            if (a is Enum) a = Convert.ToInt32(a);
            if (b is Enum) b = Convert.ToInt32(b);
            if (IsNumber(a) || IsNumber(b))
            {
                if (TryNumber(a, out decimal da) && TryNumber(b, out decimal db)) return da.CompareTo(db);
            }
            if (a is DateTime || b is DateTime)
            {
                if (TryDate(a, out DateTime ta) && TryDate(b, out DateTime tb)) return ta.CompareTo(tb);
            }
            // Ordinal comparison without case stands in for the database collation, so accented or
            // culture-sensitive ordering can differ from SQL Server.
            return string.Compare(Text(a).TrimEnd(), Text(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        static bool IsNumber(object v)
        {
            return v is int || v is long || v is decimal || v is double || v is float || v is short || v is byte;
        }

        static bool TryNumber(object v, out decimal d)
        {
            if (IsNumber(v)) { d = Convert.ToDecimal(v); return true; }
            return decimal.TryParse(Text(v), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
        }

        static bool TryDate(object v, out DateTime d)
        {
            if (v is DateTime dt) { d = dt; return true; }
            return DateTime.TryParse(Text(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }
    }
}
