// Plain stand-in for the shop's COM server (ProgID MercatorIshop.MercatorIshop), a host program that
// can't be had here. It holds only what the library calls on the server before the licence check, and
// releasefromaspx. Its memory variables (m.NAME) are the environment variables of the same names; its
// tunnel evaluates the few expressions that the library sends when it starts an instance. It answers
// nothing past the licence check and computes no licence.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MercatorIshop
{
    public class MercatorIshop
    {
        private readonly Tunnel tunnelObject = new Tunnel();

        public object tunnel
        {
            get { return tunnelObject; }
        }

        /// <summary>
        /// Writes the message to the console, the host's log
        /// </summary>
        public void _init_asp(string message)
        {
            Console.WriteLine(message);
        }

        public void releasefromaspx()
        {
        }
    }

    public class Tunnel
    {
        public object eval(string expr)
        {
            return Expression.Evaluate(expr);
        }
    }

    /// <summary>
    /// An expression with FoxPro's meaning: string and number literals, m.NAME, _vfp.ProcessID, the
    /// functions iif, type, val, addbs and empty, the operators !, *, =, &lt;&gt; and "and", and
    /// parentheses. Parsed and evaluated in one pass; where live is false it is only parsed, as in the
    /// branch of iif that is not returned and the right side of "and" after a false left side.
    /// </summary>
    internal class Expression
    {
        private readonly string text;
        private int pos;

        private Expression(string text)
        {
            this.text = text;
        }

        internal static object Evaluate(string text)
        {
            Expression e = new Expression(text);
            object value = e.And(true);
            if (e.Peek() != '\0') throw e.Error();
            return value;
        }

        private object And(bool live)
        {
            object value = Not(live);
            while (Word("and"))
            {
                bool left = live && (bool)value;
                object right = Not(left);
                if (live) value = left && (bool)right;
            }
            return value;
        }

        private object Not(bool live)
        {
            if (!Take('!')) return Comparison(live);
            object value = Not(live);
            return live ? (object)!(bool)value : null;
        }

        private object Comparison(bool live)
        {
            object left = Product(live);
            bool equal = Take('=');
            if (!equal && !Take("<>")) return left;
            object right = Product(live);
            if (!live) return null;
            if (left.GetType() != right.GetType()) throw new InvalidOperationException("Operator/operand type mismatch.");
            // With SET EXACT OFF, a string equals any string that begins with it
            bool same = left is string ? ((string)left).StartsWith((string)right, StringComparison.Ordinal) : left.Equals(right);
            return same == equal;
        }

        private object Product(bool live)
        {
            object value = Primary(live);
            while (Take('*'))
            {
                object right = Primary(live);
                if (live) value = (double)value * (double)right;
            }
            return value;
        }

        private object Primary(bool live)
        {
            char c = Peek();
            if (Take('('))
            {
                object value = And(live);
                Expect(')');
                return value;
            }
            if (c == '\'' || c == '"')
            {
                int end = text.IndexOf(c, pos + 1);
                if (end == -1) throw Error();
                string value = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                return value;
            }
            Match m = new Regex(@"\G(\d+(\.\d*)?|\.\d+)").Match(text, pos);
            if (m.Success)
            {
                pos += m.Length;
                return double.Parse(m.Value, CultureInfo.InvariantCulture);
            }
            m = new Regex(@"\G[A-Za-z_]\w*(\.[A-Za-z_]\w*)?").Match(text, pos);
            if (!m.Success) throw Error();
            pos += m.Length;
            string name = m.Value.ToLower();
            if (Take('(')) return Function(name, live);
            if (!live) return null;
            if (name == "_vfp.processid") return (double)Process.GetCurrentProcess().Id;
            string variable = name.StartsWith("m.") ? Environment.GetEnvironmentVariable(name.Substring(2).ToUpper()) : null;
            if (variable == null) throw new InvalidOperationException("Variable '" + m.Value + "' is not found.");
            return variable;
        }

        private object Function(string name, bool live)
        {
            object value;
            if (name == "iif")
            {
                object condition = And(live);
                bool yes = live && (bool)condition;
                Expect(',');
                object whenTrue = And(yes);
                Expect(',');
                object whenFalse = And(live && !yes);
                value = yes ? whenTrue : whenFalse;
            }
            else
            {
                object arg = And(live);
                if (!live) value = null;
                else if (name == "type") value = TypeOf((string)arg);
                else if (name == "val") value = double.Parse("0" + Regex.Match((string)arg, @"^\s*(\d*(\.\d*)?)").Groups[1].Value, CultureInfo.InvariantCulture);
                else if (name == "addbs") value = ((string)arg).EndsWith("\\") || ((string)arg).EndsWith("/") ? arg : arg + "\\";
                else if (name == "empty") value = arg is string ? ((string)arg).Trim() == "" : arg is double ? (double)arg == 0 : !(bool)arg;
                else throw new InvalidOperationException("File '" + name + ".prg' does not exist.");
            }
            Expect(')');
            return value;
        }

        /// <summary>
        /// Type of the expression in the string: C, N or L, and U when it can't be evaluated
        /// </summary>
        private static string TypeOf(string expr)
        {
            try
            {
                object value = Evaluate(expr);
                return value is string ? "C" : value is double ? "N" : "L";
            }
            catch
            {
                return "U";
            }
        }

        private char Peek()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            return pos < text.Length ? text[pos] : '\0';
        }

        private bool Take(char c)
        {
            if (Peek() != c) return false;
            pos++;
            return true;
        }

        private bool Take(string s)
        {
            Peek();
            if (string.CompareOrdinal(text, pos, s, 0, s.Length) != 0) return false;
            pos += s.Length;
            return true;
        }

        private bool Word(string word)
        {
            Peek();
            if (string.Compare(text, pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            int end = pos + word.Length;
            if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) return false;
            pos = end;
            return true;
        }

        private void Expect(char c)
        {
            if (!Take(c)) throw Error();
        }

        private Exception Error()
        {
            return new InvalidOperationException("Syntax error at " + (pos + 1) + " in: " + text);
        }
    }
}
