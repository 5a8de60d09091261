// Part of the stand-in for the WiX Burn engine (see BurnEngine.cs): Burn's condition language over
// the engine's variables: names, quoted strings, numbers, v1.2 versions, = <> < > <= >=, NOT, AND,
// OR and parentheses.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    class BurnCondition
    {
        private static readonly Regex Token = new Regex("\\s*(\"[^\"]*\"|<>|<=|>=|=|<|>|\\(|\\)|[^\\s\"<>=()]+)");
        private readonly List<string> _tokens = new List<string>();
        private readonly Func<string, object> _lookup;
        private int _next;

        private BurnCondition(string condition, Func<string, object> lookup)
        {
            _lookup = lookup;
            foreach (Match match in Token.Matches(condition))
            {
                _tokens.Add(match.Groups[1].Value);
            }
        }

        /// <summary>
        /// An empty condition is true; a name alone is true when it is set to something other than
        /// 0 or an empty string.
        /// </summary>
        public static bool Evaluate(string condition, Func<string, object> lookup)
        {
            BurnCondition parser = new BurnCondition(condition ?? "", lookup);
            if (parser._tokens.Count == 0)
            {
                return true;
            }
            bool result = parser.Or();
            if (parser._next != parser._tokens.Count)
            {
                throw new FormatException("Unexpected '" + parser._tokens[parser._next] + "' in condition: " + condition);
            }
            return result;
        }

        private string Peek()
        {
            return _next < _tokens.Count ? _tokens[_next] : null;
        }

        private bool Accept(string keyword)
        {
            if (string.Equals(Peek(), keyword, StringComparison.OrdinalIgnoreCase))
            {
                _next++;
                return true;
            }
            return false;
        }

        private bool Or()
        {
            bool result = And();
            while (Accept("OR"))
            {
                result = And() || result;
            }
            return result;
        }

        private bool And()
        {
            bool result = Not();
            while (Accept("AND"))
            {
                result = Not() && result;
            }
            return result;
        }

        private bool Not()
        {
            if (Accept("NOT"))
            {
                return !Not();
            }
            if (Accept("("))
            {
                bool result = Or();
                if (!Accept(")"))
                {
                    throw new FormatException("Missing ')' in condition.");
                }
                return result;
            }

            object left = Operand();
            string op = Peek();
            // Only these six operators are read. Burn also accepts the ~ forms, which compare
            // strings without regard to case. Here "~" stops the parse, so such a condition throws
            // FormatException.
            if (op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">=")
            {
                _next++;
                int order = Compare(left, Operand());
                switch (op)
                {
                    case "=": return order == 0;
                    case "<>": return order != 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<=": return order <= 0;
                    default: return order >= 0;
                }
            }
            return left != null && !(left is long && (long)left == 0) && left.ToString() != "";
        }

        private object Operand()
        {
            string token = Peek();
            if (token == null)
            {
                throw new FormatException("Condition ends too early.");
            }
            _next++;
            long number;
            if (token.StartsWith("\""))
            {
                return token.Substring(1, token.Length - 2);
            }
            if (long.TryParse(token, out number))
            {
                return number;
            }
            if (Regex.IsMatch(token, "^[vV]\\d+(\\.\\d+){0,3}$"))
            {
                return ToVersion(token.Substring(1));
            }
            return _lookup(token);
        }

        private static int Compare(object left, object right)
        {
            if (left is Version || right is Version)
            {
                return ToVersion(left).CompareTo(ToVersion(right));
            }
            long l, r;
            if (left != null && right != null && long.TryParse(left.ToString(), out l) && long.TryParse(right.ToString(), out r))
            {
                return l.CompareTo(r);
            }
            return string.CompareOrdinal(left == null ? "" : left.ToString(), right == null ? "" : right.ToString());
        }

        private static Version ToVersion(object value)
        {
            Version version = value as Version;
            if (version == null)
            {
                string text = value == null ? "0" : value.ToString().TrimStart('v', 'V');
                version = new Version(text.Contains(".") ? text : text + ".0");
            }
            return Engine.NormalizeVersion(version);
        }
    }
}
