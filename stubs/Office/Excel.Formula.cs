// Stand-in for Excel's calculation of a cell's formula: plain arithmetic (+ - * / ^, parentheses),
// numbers, cell and range references on the same or a named sheet, and SUM/MIN/MAX/AVERAGE/COUNT/
// COUNTA/ROUND. Anything else yields the error text #NAME?; references loop to #REF!.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class FormulaEvaluator
    {
        [ThreadStatic] private static HashSet<Cell> _active;
        private readonly Worksheet _sheet;
        private readonly string _text;
        private int _pos;

        private FormulaEvaluator(Worksheet sheet, string text) { _sheet = sheet; _text = text; }

        public static object Evaluate(Worksheet sheet, Cell cell)
        {
            var active = _active ?? (_active = new HashSet<Cell>());
            // A cell that reaches itself gives #REF! in this stub, whereas Excel warns of a
            // circular reference and does not give #REF!.
            if (!active.Add(cell))
                return "#REF!";
            try
            {
                var e = new FormulaEvaluator(sheet, cell.Formula.Substring(1));
                object result = e.Sum();
                e.Skip();
                if (e._pos != e._text.Length)
                    return "#NAME?";
                return result is List<object> list ? list.FirstOrDefault() : result;
            }
            catch (Exception)
            {
                // Every failure here yields #NAME?, including division by zero, AVERAGE of no
                // numbers, an unknown sheet or an error text used in arithmetic. Excel instead
                // gives the specific error, such as #DIV/0!, #REF! or #VALUE!, or passes on the
                // error it met.
                return "#NAME?";
            }
            finally
            {
                active.Remove(cell);
            }
        }

        private void Skip() { while (_pos < _text.Length && _text[_pos] == ' ') _pos++; }
        private bool Eat(char c) { Skip(); if (_pos < _text.Length && _text[_pos] == c) { _pos++; return true; } return false; }

        private object Sum()
        {
            object left = Product();
            while (true)
            {
                if (Eat('+')) left = Num(left) + Num(Product());
                else if (Eat('-')) left = Num(left) - Num(Product());
                else if (Eat('&')) left = Str(left) + Str(Product());
                else return left;
            }
        }

        private object Product()
        {
            object left = Power();
            while (true)
            {
                if (Eat('*')) left = Num(left) * Num(Power());
                else if (Eat('/')) { double d = Num(Power()); if (d == 0) throw new DivideByZeroException(); left = Num(left) / d; }
                else return left;
            }
        }

        private object Power()
        {
            object left = Unary();
            // Only one ^ is taken per operand, so 2^3^2 leaves text unread and ends as #NAME?.
            // Excel reads it left to right as (2^3)^2, which is 64.
            return Eat('^') ? Math.Pow(Num(left), Num(Unary())) : left;
        }

        private object Unary()
        {
            if (Eat('-')) return -Num(Unary());
            if (Eat('+')) return Num(Unary());
            return Atom();
        }

        private object Atom()
        {
            Skip();
            if (Eat('('))
            {
                object inner = Sum();
                if (!Eat(')')) throw new FormatException();
                return inner;
            }
            if (Eat('"'))
            {
                int end = _text.IndexOf('"', _pos);
                string s = _text.Substring(_pos, end - _pos);
                _pos = end + 1;
                return s;
            }
            int start = _pos;
            if (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
            {
                while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.' || _text[_pos] == 'E' || _text[_pos] == 'e'
                       || ((_text[_pos] == '+' || _text[_pos] == '-') && (_text[_pos - 1] == 'E' || _text[_pos - 1] == 'e'))))
                    _pos++;
                return double.Parse(_text.Substring(start, _pos - start), CultureInfo.InvariantCulture);
            }
            // A reference (optionally Sheet! or 'Sheet'!) or a function name.
            if (_pos < _text.Length && _text[_pos] == '\'')
            {
                _pos = _text.IndexOf("'!", _pos + 1, StringComparison.Ordinal) + 1;
            }
            while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || "$_.!:".IndexOf(_text[_pos]) >= 0))
                _pos++;
            string token = _text.Substring(start, _pos - start);
            if (Eat('('))
                return Call(token.ToUpperInvariant());
            return Reference(token);
        }

        private object Call(string name)
        {
            var args = new List<object>();
            if (!Eat(')'))
            {
                do { args.Add(Sum()); } while (Eat(','));
                if (!Eat(')')) throw new FormatException();
            }
            IEnumerable<object> flat = args.SelectMany(a => a is List<object> l ? l : new List<object> { a });
            List<double> nums = flat.OfType<double>().ToList();
            switch (name)
            {
                case "SUM": return nums.Sum();
                case "MIN": return nums.Count == 0 ? 0d : nums.Min();
                case "MAX": return nums.Count == 0 ? 0d : nums.Max();
                case "AVERAGE": return nums.Average();
                case "COUNT": return (double)nums.Count;
                case "COUNTA": return (double)flat.Count(v => v != null);
                case "ROUND": return Math.Round(Num(args[0]), (int)Num(args[1]), MidpointRounding.AwayFromZero);
                default: throw new FormatException(name);
            }
        }

        private object Reference(string token)
        {
            Worksheet sheet = _sheet;
            int bang = token.LastIndexOf('!');
            if (bang > 0)
            {
                sheet = _sheet.Workbook.FindSheet(RangeAddress.UnquoteSheetName(token.Substring(0, bang)))
                    ?? throw new FormatException(token);
                token = token.Substring(bang + 1);
            }
            if (!RangeAddress.TryParseArea(token, out CellRect rect))
                throw new FormatException(token);
            var values = new List<object>();
            foreach (var p in Worksheet.Enumerate(rect))
            {
                Cell c = sheet.GetCell(p.Key, p.Value, false);
                values.Add(c?.Value ?? (c?.Formula != null ? Evaluate(sheet, c) : null));
            }
            return rect.Rows == 1 && rect.Cols == 1 ? values[0] : values;
        }

        private static double Num(object v)
        {
            switch (v)
            {
                case null: return 0;
                case double d: return d;
                case bool b: return b ? 1 : 0;
                case List<object> l: return Num(l.FirstOrDefault());
                case string s when s.StartsWith("#"): throw new FormatException(s);
                default: return double.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
            }
        }

        private static string Str(object v) =>
            v is double d ? d.ToString(CultureInfo.CurrentCulture) : v is List<object> l ? Str(l.FirstOrDefault()) : Convert.ToString(v, CultureInfo.CurrentCulture);
    }
}
