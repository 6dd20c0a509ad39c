// Stand-in for the WQL engine of a WMI service: the Hyper-V host stand-in parses
// SELECT ... FROM ... WHERE ... and tests stored instances against it.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A parsed WQL SELECT: its class, its property list (null for *) and its condition, with
    /// =, &lt;&gt;, !=, &lt;, &gt;, &lt;=, &gt;=, LIKE, IS [NOT] NULL, NOT, AND, OR and parentheses.
    /// Strings compare without regard to case, as WQL does.
    /// </summary>
    internal sealed class WqlQuery
    {
        private readonly List<string> tokens;
        private int position;
        private Func<CimInstance, bool> condition = instance => true;
        private readonly List<string> conditionProperties = new List<string>();

        private WqlQuery(string text)
        {
            this.tokens = Tokenize(text);
        }

        public string ClassName { get; private set; }

        /// <summary>
        /// Gets the selected properties, or null for SELECT *.
        /// </summary>
        public string[] Properties { get; private set; }

        public static WqlQuery Parse(string text)
        {
            var query = new WqlQuery(text ?? string.Empty);
            try
            {
                query.ParseSelect();
            }
            catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException)
            {
                throw new ManagementException("Invalid query: " + text);
            }
            return query;
        }

        /// <summary>
        /// Checks that every property the query names belongs to the class.
        /// </summary>
        public void Check(CimClass cimClass)
        {
            foreach (string name in (this.Properties ?? new string[0]).Concat(this.conditionProperties))
            {
                if (cimClass.GetProperty(name) == null)
                {
                    throw new ManagementException("Invalid query: " + cimClass.Name + " has no property " + name);
                }
            }
        }

        public bool Matches(CimInstance instance)
        {
            return this.condition(instance);
        }

        private static List<string> Tokenize(string text)
        {
            var result = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    // Strings keep their opening quote as a marker; a backslash escapes the next
                    // character.
                    var value = new StringBuilder().Append('\'');
                    for (i++; i < text.Length && text[i] != c; i++)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length)
                        {
                            i++;
                        }
                        value.Append(text[i]);
                    }
                    if (i >= text.Length)
                    {
                        throw new FormatException("Unterminated string");
                    }
                    i++;
                    result.Add(value.ToString());
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.' || (i == start && text[i] == '-')))
                    {
                        i++;
                    }
                    result.Add(text.Substring(start, i - start));
                }
                else
                {
                    string two = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    string op = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? two : c.ToString();
                    result.Add(op);
                    i += op.Length;
                }
            }
            return result;
        }

        private string Peek
        {
            get { return this.position < this.tokens.Count ? this.tokens[this.position] : null; }
        }

        private bool Accept(string keyword)
        {
            if (string.Equals(this.Peek, keyword, StringComparison.OrdinalIgnoreCase))
            {
                this.position++;
                return true;
            }
            return false;
        }

        private string Next()
        {
            if (this.Peek == null)
            {
                throw new FormatException("Unexpected end of query");
            }
            return this.tokens[this.position++];
        }

        private void Expect(string keyword)
        {
            if (!this.Accept(keyword))
            {
                throw new FormatException("Expected " + keyword);
            }
        }

        private void ParseSelect()
        {
            // Only SELECT ... FROM ... with an optional WHERE parses here. A real WMI service's
            // WQL also takes ASSOCIATORS OF and REFERENCES OF queries, which this parser rejects
            // as an invalid query because the first token must be SELECT.
            this.Expect("SELECT");
            if (!this.Accept("*"))
            {
                var properties = new List<string> { this.Next() };
                while (this.Accept(","))
                {
                    properties.Add(this.Next());
                }
                this.Properties = properties.ToArray();
            }
            this.Expect("FROM");
            this.ClassName = this.Next();
            if (this.Accept("WHERE"))
            {
                this.condition = this.ParseOr();
            }
            // Any token left after the condition throws here. This includes the WITHIN, GROUP BY
            // and HAVING clauses that WQL event queries allow on a real WMI service.
            if (this.Peek != null)
            {
                throw new FormatException("Unexpected " + this.Peek);
            }
        }

        private Func<CimInstance, bool> ParseOr()
        {
            var left = this.ParseAnd();
            while (this.Accept("OR"))
            {
                var first = left;
                var second = this.ParseAnd();
                left = instance => first(instance) || second(instance);
            }
            return left;
        }

        private Func<CimInstance, bool> ParseAnd()
        {
            var left = this.ParseNot();
            while (this.Accept("AND"))
            {
                var first = left;
                var second = this.ParseNot();
                left = instance => first(instance) && second(instance);
            }
            return left;
        }

        private Func<CimInstance, bool> ParseNot()
        {
            if (this.Accept("NOT"))
            {
                var inner = this.ParseNot();
                return instance => !inner(instance);
            }
            if (this.Accept("("))
            {
                var inner = this.ParseOr();
                this.Expect(")");
                return inner;
            }
            return this.ParseComparison();
        }

        private Func<CimInstance, bool> ParseComparison()
        {
            string left = this.Next();
            if (this.Accept("IS"))
            {
                bool negate = this.Accept("NOT");
                this.Expect("NULL");
                string name = this.PropertyName(left);
                return instance => (instance[name] == null) != negate;
            }
            bool notLike = this.Accept("NOT");
            if (this.Accept("LIKE"))
            {
                string name = this.PropertyName(left);
                Regex pattern = LikePattern(Literal(this.Next()) as string ?? string.Empty);
                return instance => instance[name] is string && pattern.IsMatch((string)instance[name]) != notLike;
            }
            if (notLike)
            {
                throw new FormatException("Expected LIKE");
            }

            string op = this.Next();
            string right = this.Next();

            // Either side may be the property.
            bool leftIsProperty = IsIdentifier(left);
            string property = this.PropertyName(leftIsProperty ? left : right);
            object literal = Literal(leftIsProperty ? right : left);
            if (!leftIsProperty)
            {
                op = op == "<" ? ">" : op == ">" ? "<" : op == "<=" ? ">=" : op == ">=" ? "<=" : op;
            }

            if (literal == null)
            {
                // WMI reads = NULL and <> NULL as IS NULL and IS NOT NULL.
                bool equals = op == "=";
                return instance => (instance[property] == null) == equals;
            }
            return instance => Compare(instance.Class.GetProperty(property), instance[property], op, literal);
        }

        private string PropertyName(string token)
        {
            if (!IsIdentifier(token))
            {
                throw new FormatException("Expected a property name");
            }
            this.conditionProperties.Add(token);
            return token;
        }

        private static bool IsIdentifier(string token)
        {
            return (char.IsLetter(token[0]) || token[0] == '_') &&
                !new[] { "TRUE", "FALSE", "NULL" }.Contains(token, StringComparer.OrdinalIgnoreCase);
        }

        private static object Literal(string token)
        {
            if (token[0] == '\'')
            {
                return token.Substring(1);
            }
            if (string.Equals(token, "NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (string.Equals(token, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(token, "FALSE", StringComparison.OrdinalIgnoreCase))
            {
                return bool.Parse(token);
            }
            return decimal.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Compare(CimProperty property, object value, string op, object literal)
        {
            if (value == null || value is Array)
            {
                return false;
            }

            int order;
            if (value is bool)
            {
                bool other = literal is bool ? (bool)literal : literal is string ? bool.Parse((string)literal) : (decimal)literal != 0;
                order = ((bool)value).CompareTo(other);
            }
            else if (value is string)
            {
                string text = (string)value;
                string other = Convert.ToString(literal, CultureInfo.InvariantCulture);
                if (property.Type == CimType.Reference)
                {
                    text = new ManagementPath(text).RelativePath;
                    other = new ManagementPath(other).RelativePath;
                }
                order = string.Compare(text, other, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                decimal other;
                if (!decimal.TryParse(Convert.ToString(literal, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out other))
                {
                    return false;
                }
                order = Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(other);
            }

            switch (op)
            {
                case "=": return order == 0;
                case "<>":
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                case ">=": return order >= 0;
                default: throw new ManagementException("Invalid query: operator " + op);
            }
        }

        /// <summary>
        /// Turns a LIKE pattern (% any run, _ one character, [set], [^set]) into a regular
        /// expression.
        /// </summary>
        private static Regex LikePattern(string pattern)
        {
            var text = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int close = c == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (c == '%')
                {
                    text.Append(".*");
                }
                else if (c == '_')
                {
                    text.Append('.');
                }
                else if (close > i)
                {
                    string set = pattern.Substring(i + 1, close - i - 1);
                    bool negate = set.StartsWith("^", StringComparison.Ordinal);
                    text.Append(negate ? "[^" : "[").Append(Regex.Escape(negate ? set.Substring(1) : set).Replace("]", @"\]")).Append(']');
                    i = close;
                }
                else
                {
                    text.Append(Regex.Escape(c.ToString()));
                }
            }
            return new Regex(text.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
