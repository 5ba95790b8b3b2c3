/*
 * Static helpers for an Excel add-in: fitting an image in a picture box, turning drag points into
 * a rectangle, converting and deriving colors, reading numbers and dates out of OCR-style text,
 * and picking UI strings by language. Number text first has split separators merged and Unicode
 * signs replaced. ExtractNumbers then splits on whitespace, while SumNumbersFromText and
 * TryBuildSumFormula blank dates and scan with a regex. Every token then passes through
 * TryParseNumberToken, which strips parentheses, signs and currency before
 * NormalizeNumericSeparators decides which of ',' and '.' is the decimal mark. The only state is
 * readonly defaults and a color cache the caller passes in.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace ExcelAddIn1
{


    public static class Utils
    {
        /// <summary>
        /// Note text color is black at alpha 220 of 255, so it is slightly translucent.
        /// </summary>
        public static readonly Color DefaultNoteTextColor = Color.FromArgb(220, 0, 0, 0);
        public const int DefaultNoteOpacityPercent = 70;
        /// <summary>
        /// 70 percent maps through OpacityPercentToAlpha to alpha 179 (70 × 255 / 100 = 178.5,
        /// rounded away from zero), giving a semi-transparent white; since
        /// DefaultNoteOpacityPercent is a const, field order does not affect this initializer.
        /// </summary>
        public static readonly Color DefaultNoteBackgroundColor = Color.FromArgb(OpacityPercentToAlpha(DefaultNoteOpacityPercent), 255, 255, 255);
        public const float DefaultNoteFontSize = 12f;
        /// <summary>
        /// Exact patterns that TryParseDateToken uses only after both general DateTime.TryParse
        /// attempts fail; both day-first and month-first layouts are listed.
        /// </summary>
        private static readonly string[] CommonOcrDateFormats =
        {
            "d/M/yyyy", "dd/MM/yyyy", "M/d/yyyy", "MM/dd/yyyy",
            "d-M-yyyy", "dd-MM-yyyy", "yyyy-MM-dd",
            "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "dd.MM.yy",
            "d MMM yyyy", "dd MMM yyyy", "MMM d, yyyy", "MMMM d, yyyy",
            "d/M/yy", "dd/MM/yy"
        };
        /// <summary>
        /// One number-like run in free text: an optional prefix of parentheses, currency symbols,
        /// signs and the listed characters, optional spaces, a digit followed by digits, commas and
        /// dots, then trailing spaces and an optional closing parenthesis. The matches are only
        /// candidates, and TryParseNumberToken decides whether each is a number.
        /// </summary>
        private const string NumberLikeTokenPattern = @"[()\p{Sc}S5+\-]*\s*\d[\d,\.]*\s*\)?";

        /// <summary>
        /// Finds where the image is drawn when it is scaled to fit the control, keeping its aspect
        /// ratio and centered: the limiting side fills the control and the other is padded equally
        /// on both sides. Example: an 800×400 image in a 300×300 box has aspect 2 &gt; 1, so it is
        /// drawn 300×150 at y = (300 − 150) / 2 = 75. Returns an empty rectangle when no image is
        /// set.
        /// </summary>
        public static Rectangle GetImageRectangle(PictureBox pb)
        {
            if (pb.Image == null)
                return Rectangle.Empty;

            float imageAspect = (float)pb.Image.Width / pb.Image.Height;
            float controlAspect = (float)pb.Width / pb.Height;

            if (imageAspect > controlAspect)
            {
                int displayedWidth = pb.Width;
                int displayedHeight = (int)(pb.Width / imageAspect);
                int x = 0;
                int y = (pb.Height - displayedHeight) / 2;
                return new Rectangle(x, y, displayedWidth, displayedHeight);
            }
            else
            {
                int displayedHeight = pb.Height;
                int displayedWidth = (int)(pb.Height * imageAspect);
                int x = (pb.Width - displayedWidth) / 2;
                int y = 0;
                return new Rectangle(x, y, displayedWidth, displayedHeight);
            }
        }

        /// <summary>
        /// Orders the corners with Min and Max so the size is never negative; dragging from
        /// bottom-right to top-left gives the same rectangle as the reverse, which
        /// ViewerState.UpdateSelection relies on.
        /// </summary>
        public static Rectangle GetRectangle(Point p1, Point p2)
        {
            return Rectangle.FromLTRB(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
        }

        // ── Color utilities ──────────────────────────────────────────────────

        public static string ToHex(Color c)
        {
            // Color.Empty yields an empty string instead of "#00000000"; otherwise the format is
            // #AARRGGBB, which the 8-character branch of TryParseHex reads back.
            if (c.IsEmpty) return string.Empty;
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Accepts surrounding whitespace and an optional '#'. Eight hex digits are read as
        /// AARRGGBB, and six as RRGGBB with full alpha. Any other length is handed to
        /// ColorTranslator.FromHtml. Any parse exception is caught and reported as false, with
        /// color still Empty because the assignment never completed.
        /// </summary>
        public static bool TryParseHex(string hex, out Color color)
        {
            color = Color.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return false;
                hex = hex.Trim();
                if (hex.StartsWith("#")) hex = hex.Substring(1);
                if (hex.Length == 8)
                {
                    color = Color.FromArgb(
                        byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    return true;
                }
                if (hex.Length == 6)
                {
                    color = Color.FromArgb(
                        255,
                        byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    return true;
                }
                color = ColorTranslator.FromHtml("#" + hex);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Hue in degrees is reduced modulo 360 and scaled to 0–1, while s and l are fractions in
        /// 0–1. With s ≤ 0 every channel equals l; l = 0.5 gives 127.5, which Math.Round's default
        /// round-to-even turns into 128.
        /// </summary>
        public static Color FromHsl(double hDeg, double s, double l)
        {
            // standard HSL -> RGB conversion
            double h = (hDeg % 360.0) / 360.0;
            double r = 0, g = 0, b = 0;
            if (s <= 0.0) { r = g = b = l; }
            else
            {
                // q and p are the top and bottom of each channel's ramp; HueToRgb samples it at
                // the hue shifted by +1/3, 0 and −1/3 for red, green and blue.
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                r = HueToRgb(p, q, h + 1.0 / 3.0);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3.0);
            }
            return Color.FromArgb(255, (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }

        /// <summary>
        /// Wraps t once into 0–1, then follows a piecewise-linear curve: it rises from p to q over
        /// the first sixth, stays at q up to one half, falls back to p by two thirds, and stays at
        /// p after that. For h in [0, 1) the shifted inputs lie in (−1/3, 4/3), so one wrap is
        /// enough.
        /// </summary>
        private static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
            return p;
        }

        public static Color GetContrastColor(Color background)
        {
            // Simple luminance-based contrast
            var lum = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255.0;
            // Weighted luminance above 0.6 picks black. Example: yellow (255,255,0) gives (76.2 +
            // 149.7) / 255 ≈ 0.886, so black; pure blue gives 0.114, so white.
            return lum > 0.6 ? Color.Black : Color.White;
        }

        /// <summary>
        /// Compares two Colors including alpha channel (A, R, G, B).
        /// Do not use == for Color in tests; use this method instead.
        /// </summary>
        public static bool ColorsEqual(Color a, Color b)
        {
            // ToArgb packs all four channels into one int, so a named color and an unnamed color
            // with the same ARGB values compare equal here.
            return a.ToArgb() == b.ToArgb();
        }

        /// <summary>
        /// Converts a note-background opacity percent (0–100) to ARGB alpha (0–255), rounded.
        /// </summary>
        public static int OpacityPercentToAlpha(decimal percent)
        {
            // Clamps first, so 150 gives 255 and −5 gives 0; decimal arithmetic keeps 178.5 exact
            // so it rounds to 179, away from zero.
            decimal clamped = Math.Max(0m, Math.Min(100m, percent));
            return (int)Math.Round(clamped * 255m / 100m, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Inverse of <see cref="OpacityPercentToAlpha"/> (rounded).
        /// </summary>
        public static int AlphaToOpacityPercent(int alpha)
        {
            int a = Math.Max(0, Math.Min(255, alpha));
            // Clamped like its inverse. Round-trip example: 179 × 100 / 255 ≈ 70.2 rounds to 70,
            // recovering the default opacity.
            return (int)Math.Round(a * 100.0 / 255.0, MidpointRounding.AwayFromZero);
        }

        public static Color WithAlpha(Color color, int alpha)
        {
            // Clamping keeps out-of-range alpha from reaching Color.FromArgb, which rejects values
            // outside 0–255.
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B);
        }

        /// <summary>
        /// Blends toward white for table cell fill so text stays readable; alpha is always opaque.
        /// </summary>
        public static Color SoftenForCellFill(Color color, float whiteBlend = 0.78f)
        {
            // An empty color is passed back unchanged, so "no color" stays distinguishable from
            // white.
            if (color.IsEmpty)
                return color;
            // Each channel moves the fraction b of the way toward 255. Example with the default
            // 0.78 on pure red: green and blue become 0 + 255 × 0.78 = 198.9, which rounds to 199,
            // and red stays 255, giving (255, 199, 199).
            float b = Math.Max(0f, Math.Min(1f, whiteBlend));
            int r = (int)Math.Round(color.R + (255 - color.R) * b);
            int g = (int)Math.Round(color.G + (255 - color.G) * b);
            int bl = (int)Math.Round(color.B + (255 - color.B) * b);
            return Color.FromArgb(255, r, g, bl);
        }

        /// <summary>
        /// Deterministically derive a pleasing, non-monochrome color from a Range (uses sheet+cell R1C1)
        /// Produces vivid hues (higher saturation and mid-light) and caches per-cell color.
        /// </summary>
        public static Color DeterministicColorForCell(Range cell, IDictionary<string, Color> cache)
        {
            // The cache is checked first, so the hash runs at most once per key while the caller
            // keeps passing the same dictionary.
            var key = GetCellKey(cell);
            if (cache.TryGetValue(key, out Color cached)) return cached;

            // compute three numbers from the key for hue / sat / light
            using (var sha = SHA256.Create())
            {
                // The SHA-256 digest of the key gives a stable, well-spread seed; its first three
                // 4-byte words drive hue, saturation and lightness.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                uint a = BitConverter.ToUInt32(hash, 0);
                uint b = BitConverter.ToUInt32(hash, 4);
                uint c = BitConverter.ToUInt32(hash, 8);

                // a % 360 gives whole degrees from 0 to 359; dividing b and c by uint.MaxValue
                // maps them to 0–1 before scaling into narrow bands, so results are neither washed
                // out nor very dark.
                double hue = (a % 360);
                double sat = 0.6 + ((b / (double)uint.MaxValue) * 0.25); // 0.6 .. 0.85
                double lig = 0.45 + ((c / (double)uint.MaxValue) * 0.15); // 0.45 .. 0.6

                var vivid = FromHsl(hue, sat, lig);
                // Stored under the same key, so later calls for this cell return the identical
                // color without hashing.
                cache[key] = vivid;
                return vivid;
            }
        }

        /// <summary>
        /// Combines the workbook name, sheet name and row/column into a key such as
        /// "Book1|Sheet1|R3C2"; renaming the workbook or sheet yields a different key and therefore
        /// a different color.
        /// </summary>
        private static string GetCellKey(Range cell)
        {
            var worksheet = cell.Worksheet;
            var workbook = (Workbook)worksheet.Parent;
            return $"{workbook.Name}|{worksheet.Name}|R{cell.Row}C{cell.Column}";
        }

        /// <summary>
        /// Separator fragments are merged before splitting, so "1 , 234" stays one token. Each
        /// token goes through TryParseNumberToken, and tokens it rejects, dates included, are
        /// dropped. Blank input returns an empty list, not null.
        /// </summary>
        public static List<double> ExtractNumbers(string text)
        {
            var numbers = new List<double>();
            if (string.IsNullOrWhiteSpace(text)) return numbers;
            text = MergeSplitThousandsFragments(text);
            text = NormalizeNumericSignCharacters(text);
            string[] tokens = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                var parsed = TryParseNumberToken(token);
                if (parsed.HasValue)
                {
                    numbers.Add(parsed.Value);
                }
            }
            return numbers;
        }

        /// <summary>
        /// Unlike ExtractNumbers, this scans with a regex instead of splitting on whitespace, so
        /// numbers touching other text still count. It returns null for blank input, for no
        /// matches, or when no match parses.
        /// </summary>
        public static double? SumNumbersFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            text = MergeSplitThousandsFragments(text);
            text = NormalizeNumericSignCharacters(text);
            // Numeric dates such as 12/03/2025 are blanked first, so their parts are not summed.
            text = Regex.Replace(text, @"(?<!\d)\d{1,4}[/\-\.]\d{1,2}[/\-\.]\d{1,4}(?!\d)", " ");
            // A hyphen between two digits becomes a space, so "10-5" yields 10 and 5 (sum 15); a
            // minus after a space, as in "10 -5", stays a sign and the sum is 5.
            string formulaSanitizedText = Regex.Replace(text, @"(?<=\d)-(?=\d)", " ");
            var matches = Regex.Matches(formulaSanitizedText, NumberLikeTokenPattern);
            if (matches.Count == 0)
                return null;

            double sum = 0;
            int parsedCount = 0;
            foreach (Match match in matches)
            {
                var raw = match?.Value;
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var parsed = TryParseNumberToken(raw);
                if (!parsed.HasValue) continue;
                sum += parsed.Value;
                parsedCount++;
            }

            // parsedCount separates "nothing parsed" (null) from a real total of 0.
            return parsedCount > 0 ? sum : (double?)null;
        }

        /// <summary>
        /// Uses the same preprocessing and token scan as SumNumbersFromText, but writes the terms
        /// as formula text instead of adding them. Example: "1,198.50 (200) 2.5" gives "= 1198.5 -
        /// 200 + 2.5".
        /// </summary>
        public static bool TryBuildSumFormula(string text, out string formula)
        {
            formula = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = MergeSplitThousandsFragments(text);
            text = NormalizeNumericSignCharacters(text);
            text = Regex.Replace(text, @"(?<!\d)\d{1,4}[/\-\.]\d{1,2}[/\-\.]\d{1,4}(?!\d)", " ");
            string formulaSanitizedText = Regex.Replace(text, @"(?<=\d)-(?=\d)", " ");
            var matches = Regex.Matches(formulaSanitizedText, NumberLikeTokenPattern);
            if (matches.Count == 0)
                return false;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int validCount = 0;
            foreach (Match match in matches)
            {
                var raw = match?.Value;
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var parsed = TryParseNumberToken(raw);
                if (!parsed.HasValue) continue;

                double value = parsed.Value;
                // Magnitudes use the invariant culture and at most two decimals, so 0.1234 is
                // written as 0.12. The sign is written separately, as an operator.
                string magnitude = Math.Abs(value).ToString("0.##", CultureInfo.InvariantCulture);
                if (validCount == 0)
                {
                    // The first term carries its own sign. Later terms are joined by " + " or " -
                    // ", so −200 appears as " - 200" and never as "+ -200".
                    sb.Append(value < 0 ? "-" + magnitude : magnitude);
                }
                else
                {
                    if (value < 0)
                    {
                        sb.Append(" - ");
                        sb.Append(magnitude);
                    }
                    else
                    {
                        sb.Append(" + ");
                        sb.Append(magnitude);
                    }
                }
                validCount++;
            }

            // Every match can still fail TryParseNumberToken, so a formula is produced only when
            // at least one term was written.
            if (validCount == 0)
                return false;

            // Prefixed with "=" as Excel formulas are.
            formula = "= " + sb.ToString();
            return true;
        }

        /// <summary>
        /// Maps the Unicode hyphen, dash and minus variants and the fullwidth plus to ASCII '-' and
        /// '+', so the later regexes and the sign checks in TryParseNumberToken see them. Every
        /// other character passes through, so the length does not change.
        /// </summary>
        private static string NormalizeNumericSignCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '‐':
                    case '‑':
                    case '‒':
                    case '–':
                    case '—':
                    case '―':
                    case '−':
                    case '﹣':
                    case '－':
                        sb.Append('-');
                        break;
                    case '＋':
                        sb.Append('+');
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins fragments that were split in OCR, e.g. "5 . 882 , 15" → "5.882,15", "1 , 234" → "1,234".
        /// Applied before token splitting so numbers stay as one token.
        /// </summary>
        private static string MergeSplitThousandsFragments(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            // "d ," before space+digit (e.g. "1 , 234" → "1,234", "5 , 15" → "5,15")
            string result = Regex.Replace(text, @"(?<=\d)\s+,\s*(?=\d)", ",");
            // "d, 234" → "d,234" so we don't treat ", 234" as decimal (space after comma)
            result = Regex.Replace(result, @"(?<=\d),\s+(?=\d{3}\b)", ",");
            // European: "5 .882" or "5" + space + "." + "882" → "5.882"
            result = Regex.Replace(result, @"(?<=\d)\s+\.\s*(?=\d{3}\s*,)", ".");
            // Covers the same join when the space follows the dot, as in "5. 882,15" → "5.882,15";
            // both dot rules need a comma after the three digits, so other dots followed by a
            // space are left alone.
            result = Regex.Replace(result, @"(?<=\d)\.\s+(?=\d{3}\s*,)", ".");
            // Join any remaining "digit , space digit" (fallback)
            result = Regex.Replace(result, @"(?<=\d)\s+,(?=\s*\d)", ",");
            return result;
        }

        /// <summary>
        /// Parses one token into a double, or returns null. The order matters: dates are rejected
        /// before any separator is removed, parentheses mark accounting negatives, spaces after a
        /// sign are removed, currency prefixes are stripped, and only then does
        /// NormalizeNumericSeparators pick the decimal mark for an invariant-culture parse.
        /// </summary>
        public static double? TryParseNumberToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            string s = NormalizeNumericSignCharacters(token).Trim();
            if (LooksLikeDateToken(s))
                return null; // Don't parse dates as numbers (e.g. 2/3/2025 must not become 23 via token normalization)

            bool parenthesesNegative = false;
            // "(1,234)" becomes −1234 at the end; requiring more than two characters keeps "()"
            // from being stripped to an empty string.
            if (s.Length > 2 && s.StartsWith("(", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal))
            {
                parenthesesNegative = true;
                s = s.Substring(1, s.Length - 2).Trim();
            }
            // Normalize special spacing without digit-comma damage (e.g. " - 19800" or " + 5").
            s = Regex.Replace(s, @"^([+-])\s+(?=\d)", "$1");

            // Strip currency prefixes such as $, S, $-, $1,198.50, or $ -4,102.13.
            if (s.Length > 1 && (s[0] == '-' || s[0] == '+'))
            {
                // Handles a sign placed before the currency mark: "-$1,198.50" becomes
                // "-1,198.50", keeping the sign and dropping the symbol.
                string rest = s.Substring(1).TrimStart();
                if (rest.Length > 0 && (char.GetUnicodeCategory(rest[0]) == UnicodeCategory.CurrencySymbol || rest[0] == 'S'))
                    s = s[0] + rest.Substring(1).TrimStart();
            }
            // Strips any run of leading currency symbols, so "$ -4,102.13" becomes "-4,102.13" and
            // parses to −4102.13.
            while (s.Length > 0 && (char.GetUnicodeCategory(s[0]) == UnicodeCategory.CurrencySymbol || "$€£¥₹₩₽₺₫".IndexOf(s[0]) >= 0))
            {
                s = s.Substring(1).TrimStart();
            }
            // A single leading 'S' left after the symbols is dropped the same way.
            if (s.Length > 0 && s[0] == 'S')
            {
                s = s.Substring(1).TrimStart();
            }

            s = NormalizeNumericSeparators(s);
            if (string.IsNullOrWhiteSpace(s)) return null;
            // NumberStyles.Number with the invariant culture accepts a leading or trailing sign
            // and '.' as the decimal point; anything it cannot parse returns null.
            if (!double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out double val)) return null;
            // Parentheses negate only a positive value, so "(-5)" stays −5 and "(0)" stays 0.
            return parenthesesNegative && val > 0 ? -val : val;
        }

        /// <summary>
        /// Normalizes spacing used by OCR around numeric separators/signs.
        /// Examples:
        /// "1 , 198.50" -> "1,198.50"
        /// "$ -  4102.13" -> "$-4102.13"
        /// </summary>
        private static string NormalizeNumericSeparators(string s)
        {
            // Blank input is returned as is, and TryParseNumberToken then rejects it.
            if (string.IsNullOrWhiteSpace(s))
                return s;

            // Core separators/signs spacing
            s = Regex.Replace(s, @"\s*([.,])\s*", "$1");
            // Remove internal spaces inside numeric groups (e.g. "50. 000, 00" -> "50000,00").
            s = Regex.Replace(s, @"(?<=\d)[\s\u00A0\u202F](?=\d)", string.Empty);

            // Both separator kinds are counted after the spacing cleanup to choose among the three
            // cases below.
            int commaCount = 0, dotCount = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ',') commaCount++;
                else if (s[i] == '.') dotCount++;
            }

            // When both ',' and '.' appear, whichever comes last is the decimal mark: "5.882,15" →
            // "5882.15", and "1,198.50" → "1198.50".
            if (commaCount > 0 && dotCount > 0)
            {
                int lastComma = s.LastIndexOf(',');
                int lastDot = s.LastIndexOf('.');
                bool commaIsDecimal = lastComma > lastDot;
                char decimalSep = commaIsDecimal ? ',' : '.';
                char thousandSep = commaIsDecimal ? '.' : ',';
                // Every thousands separator is removed wherever it sits, before a decimal comma is
                // turned into '.'.
                s = s.Replace(thousandSep.ToString(), string.Empty);
                if (decimalSep == ',')
                    s = s.Replace(',', '.'); // Invariant parsing expects '.'
                return s;
            }

            if (commaCount > 0)
                return NormalizeSingleSeparatorNumber(s, ',');
            if (dotCount > 0)
                return NormalizeSingleSeparatorNumber(s, '.');
            return s;
        }

        /// <summary>
        /// Handles a string with a single separator type: either grouping (e.g. 1,198,50) or decimal (e.g. 7,9615).
        /// </summary>
        private static string NormalizeSingleSeparatorNumber(string s, char sep)
        {
            // Uses digit counts to decide whether a single kind of separator is grouping or
            // decimal, and returns a string that uses only '.' as its decimal mark.
            int firstSep = s.IndexOf(sep);
            int lastSep = s.LastIndexOf(sep);
            if (firstSep < 0) return s;

            // Multiple separators: digits after last separator must be 1–2 to be decimal (e.g. 1,198,50).
            // Exactly 3 digits after last comma = group-of-3 (e.g. 19,800,000) → all commas are thousands.
            if (firstSep != lastSep)
            {
                // Counts only the digits directly after the last separator, stopping at a ')' or
                // any other non-digit.
                int trailingDigits = CountTrailingDigits(s, lastSep + 1);
                // Example: "1,198,50" has 2 trailing digits, so it becomes "119850" and a dot goes
                // in 2 places from the end, giving "1198.50".
                if (trailingDigits >= 1 && trailingDigits <= 2)
                {
                    // Thousands by sep, last sep is decimal (e.g. 1,198,50)
                    string withoutSep = s.Replace(sep.ToString(), string.Empty);
                    int decPos = withoutSep.Length - trailingDigits;
                    // decPos is 0 only when nothing comes before the trailing digits; then the
                    // digits are returned without a dot.
                    if (decPos > 0 && decPos < withoutSep.Length)
                        return withoutSep.Insert(decPos, ".");
                    return withoutSep;
                }
                // Otherwise: pure thousands (e.g. 19,800,000) — strip all commas
                return s.Replace(sep.ToString(), string.Empty);
            }

            // Single sep: optional sign (and currency) then the value
            int leadingDigits = CountLeadingDigits(s, firstSep - 1);
            // A sign before the digits stops the leading count, so "-1,234" has 1 leading digit; a
            // separator at position 0 gives a count of 0.
            int trailingDigitsSingle = CountTrailingDigits(s, firstSep + 1);
            string prefix = firstSep > 0 ? s.Substring(0, firstSep) : string.Empty;

            // A separator with no digit after it is dropped, so "12," → "12".
            if (trailingDigitsSingle <= 0)
                return s.Replace(sep.ToString(), string.Empty);

            // One or two digits after a single separator mean decimal, so "5,88" → "5.88". This
            // check runs before the zero-prefix and thousands checks.
            if (trailingDigitsSingle <= 2)
            {
                // Decimal: comma or dot as decimal (e.g. 5,88)
                return s.Replace(sep, '.');
            }

            // Fractional part 0: "0.xxx" or "-0.xxx" or "+0.xxx" — always decimal, not thousands (e.g. +0.143)
            if ((prefix == "0" || prefix == "-0" || prefix == "+0") && trailingDigitsSingle > 0)
            {
                return s.Replace(sep, '.');
            }

            // Exactly 3 trailing digits and leading (after sign) 1–3 digits = possible thousands. But if leading is 0 and we have a real decimal part (e.g. +0.143), already handled above.
            if (trailingDigitsSingle == 3 && leadingDigits >= 1 && leadingDigits <= 3)
            {
                // Thousands-style: strip all commas
                return s.Replace(sep.ToString(), string.Empty);
            }

            // The thousands branch above turns "1,234" and "1.234" alike into 1234. Whatever is
            // left is read as decimal: four or more trailing digits ("7,9615" → "7.9615"), or
            // three after four or more leading digits ("1234.567").
            return s.Replace(sep, '.');
        }

        /// <summary>
        /// Counts consecutive digits forward from startIndex, stopping at the first non-digit or
        /// the end; a start at or past the end gives 0.
        /// </summary>
        private static int CountTrailingDigits(string s, int startIndex)
        {
            int c = 0;
            for (int i = startIndex; i < s.Length && char.IsDigit(s[i]); i++)
                c++;
            return c;
        }

        /// <summary>
        /// Counts digits backward from endIndex; an endIndex of −1 gives 0 because the loop
        /// condition fails at once.
        /// </summary>
        private static int CountLeadingDigits(string s, int endIndex)
        {
            int c = 0;
            for (int i = endIndex; i >= 0 && char.IsDigit(s[i]); i--)
                c++;
            return c;
        }

        /// <summary>
        /// Checks that comma-separated groups are exactly 3 digits (e.g. 1,234,567), so we do not
        /// split "5,88" or "0,9615" (2-digit decimal part is not thousands).
        /// </summary>
        public static bool HasValidThousandsPattern(string value)
        {
            // Only the part before the first '.' is checked; the fraction is ignored. Examples:
            // "1,198.50" splits into "1" and "198", so true; "5,88" has the 2-digit group "88", so
            // false; a leading sign or currency symbol makes the first group non-numeric, so
            // false.
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            int decIdx = value.IndexOf('.');
            string intPart = decIdx >= 0 ? value.Substring(0, decIdx) : value;
            if (intPart.Length == 0) return false;
            string[] groups = intPart.Split(',');
            // First group: 1–3 digits (e.g. 1 in "1,198.50")
            if (groups[0].Length < 1 || groups[0].Length > 3) return false;
            foreach (char c in groups[0])
            {
                if (!char.IsDigit(c)) return false;
            }
            // Subsequent groups: exactly 3 digits each (thousands separators)
            for (int i = 1; i < groups.Length; i++)
            {
                if (groups[i].Length != 3) return false;
                foreach (char c in groups[i])
                {
                    if (!char.IsDigit(c)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects text that starts with "=" and anything LooksLikeDateToken does not flag. It then
        /// tries, in order, the current culture, the invariant culture (skipped when the current
        /// culture already is invariant), and the exact CommonOcrDateFormats under each culture.
        /// The first success wins, so the current culture's day/month order decides ambiguous input
        /// such as 03/04/2025.
        /// </summary>
        public static DateTime? TryParseDateToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            string s = token.Trim();
            if (s.StartsWith("=", StringComparison.Ordinal)) return null;
            if (!LooksLikeDateToken(s)) return null;

            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime parsed))
                return parsed;
            if (!CultureInfo.CurrentCulture.Equals(CultureInfo.InvariantCulture) &&
                DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;
            if (DateTime.TryParseExact(s, CommonOcrDateFormats, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                return parsed;
            if (DateTime.TryParseExact(s, CommonOcrDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// Shape test shared by date and number parsing. It flags a month abbreviation as a whole
        /// word, three digit groups split by '/', '-' or '.', or a day, a 3–9 character word and a
        /// year; the middle word is not checked against month names.
        /// </summary>
        private static bool LooksLikeDateToken(string s)
        {
            if (Regex.IsMatch(s, @"\b(jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)\b", RegexOptions.IgnoreCase))
                return true;
            if (Regex.IsMatch(s, @"\d{1,4}[/\-\.]\d{1,2}[/\-\.]\d{1,4}"))
                return true;
            if (Regex.IsMatch(s, @"\d{1,2}\s+\w{3,9}\s+\d{2,4}"))
                return true;
            return false;
        }

        /// <summary>
        /// Builds an Excel number format from the current culture's short date pattern. The short
        /// time pattern is added only when the time of day is nonzero, so midnight values show as a
        /// date alone.
        /// </summary>
        public static string GetExcelDateNumberFormat(DateTime value)
        {
            var dtFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            bool hasTime = value.TimeOfDay.TotalSeconds > 0;
            return hasTime
                ? dtFormat.ShortDatePattern + " " + dtFormat.ShortTimePattern
                : dtFormat.ShortDatePattern;
        }
    }

    /// <summary>
    /// Picks between English, German and Dutch UI strings using the UiLanguage user setting.
    /// </summary>
    internal static class UiLocalization
    {
        public static string GetLanguageCode()
        {
            // A null setting falls back to "en". Matching is by case-insensitive prefix, so
            // "de-AT" or "DE" gives "de", and any other value gives "en".
            string lang = (Properties.Settings.Default.UiLanguage ?? "en").Trim();
            if (lang.StartsWith("de", StringComparison.OrdinalIgnoreCase)) return "de";
            if (lang.StartsWith("nl", StringComparison.OrdinalIgnoreCase)) return "nl";
            return "en";
        }

        /// <summary>
        /// The caller passes all three translations. GetLanguageCode runs on every call, so a
        /// changed setting applies to the next lookup.
        /// </summary>
        public static string T(string english, string german, string dutch)
        {
            switch (GetLanguageCode())
            {
                case "de": return german;
                case "nl": return dutch;
                default: return english;
            }
        }
    }
}
