// Stand-in for the outside OCR worker: word boxes from Debian's tesseract-ocr (TSV output) and
// poppler-utils (pdfinfo, pdftotext -bbox-layout, pdftoppm), laid out into lines and tables.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace CysaFen.OcrWorkerStandIn
{
    internal sealed class Word
    {
        public string Text;
        public float MinX;
        public float MinY;
        public float MaxX;
        public float MaxY;
        public float Confidence;
        public float Cx => (MinX + MaxX) / 2f;
        public float Cy => (MinY + MaxY) / 2f;
        public float Height => MaxY - MinY;
    }

    internal static class Ocr
    {
        /// <summary>Pages without a text layer are rasterised at this resolution for OCR.</summary>
        private const int RasterDpi = 150;
        private const float PointsPerInch = 72f;

        /// <summary>
        /// Word boxes in pixels of the image. Page segmentation mode 6 (one block) suits snips,
        /// 3 (automatic) whole pages.
        /// </summary>
        public static List<Word> RecognizeImage(string imagePath, int pageSegMode)
        {
            RequireFile(imagePath);
            string tsv = Run("tesseract", Quote(imagePath) + " stdout --psm " + pageSegMode + " tsv");
            var words = new List<Word>();
            foreach (string line in tsv.Split('\n').Skip(1))
            {
                // level page block par line word left top width height conf text
                string[] cols = line.TrimEnd('\r').Split('\t');
                if (cols.Length < 12 || cols[0] != "5" || string.IsNullOrWhiteSpace(cols[11]))
                {
                    continue;
                }

                float left = ParseFloat(cols[6]);
                float top = ParseFloat(cols[7]);
                words.Add(new Word
                {
                    Text = cols[11].Trim(),
                    MinX = left,
                    MinY = top,
                    MaxX = left + ParseFloat(cols[8]),
                    MaxY = top + ParseFloat(cols[9]),
                    Confidence = Math.Max(0f, ParseFloat(cols[10])) / 100f
                });
            }

            return words;
        }

        public static int GetPdfPageCount(string pdfPath)
        {
            RequireFile(pdfPath);
            foreach (string line in Run("pdfinfo", Quote(pdfPath)).Split('\n'))
            {
                if (line.StartsWith("Pages:", StringComparison.Ordinal))
                {
                    return int.Parse(line.Substring("Pages:".Length).Trim(), CultureInfo.InvariantCulture);
                }
            }

            throw new InvalidDataException("pdfinfo gave no page count for " + pdfPath);
        }

        /// <summary>
        /// The PDF's own words on pages first..last, in PDF points from the top left corner. The
        /// list has one entry per page, empty for a page without a text layer.
        /// </summary>
        public static List<List<Word>> ReadPdfWords(string pdfPath, int first, int last)
        {
            RequireFile(pdfPath);
            string xhtml = Run("pdftotext", "-bbox-layout -enc UTF-8 -f " + first + " -l " + last + " " + Quote(pdfPath) + " -");
            var pages = new List<List<Word>>();
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xhtml), settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    if (reader.LocalName == "page")
                    {
                        pages.Add(new List<Word>());
                    }
                    else if (reader.LocalName == "word" && pages.Count > 0)
                    {
                        var word = new Word
                        {
                            MinX = ParseFloat(reader.GetAttribute("xMin")),
                            MinY = ParseFloat(reader.GetAttribute("yMin")),
                            MaxX = ParseFloat(reader.GetAttribute("xMax")),
                            MaxY = ParseFloat(reader.GetAttribute("yMax")),
                            Confidence = 1f
                        };
                        word.Text = reader.ReadElementContentAsString().Trim();
                        if (word.Text.Length > 0)
                        {
                            pages[pages.Count - 1].Add(word);
                        }
                    }
                }
            }

            while (pages.Count < last - first + 1)
            {
                pages.Add(new List<Word>());
            }

            return pages;
        }

        /// <summary>
        /// Rasterises one page with pdftoppm and OCRs it; the boxes come back in PDF points.
        /// </summary>
        public static List<Word> RecognizePdfPage(string pdfPath, int page)
        {
            string prefix = Path.Combine(Path.GetTempPath(), "cysafen-ocr-" + Guid.NewGuid().ToString("N"));
            string png = prefix + ".png";
            try
            {
                Run("pdftoppm", "-r " + RasterDpi + " -f " + page + " -l " + page + " -png -singlefile " + Quote(pdfPath) + " " + Quote(prefix));
                List<Word> words = RecognizeImage(png, 3);
                const float scale = PointsPerInch / RasterDpi;
                foreach (Word w in words)
                {
                    w.MinX *= scale;
                    w.MinY *= scale;
                    w.MaxX *= scale;
                    w.MaxY *= scale;
                }

                return words;
            }
            finally
            {
                try { File.Delete(png); } catch { }
            }
        }

        /// <summary>
        /// OcrData as the add-in reads it: {full_text, elements: [{text, bbox: {x1..y4}, confidence,
        /// _type}]}, one element a word, in reading order. The corners run top left, top right,
        /// bottom right, bottom left.
        /// </summary>
        public static JsonObject ToOcrData(List<Word> words, string type)
        {
            var elements = new JsonArray();
            var lines = new List<string>();
            foreach (List<Word> row in GroupRows(words))
            {
                foreach (Word w in row)
                {
                    elements.Add(new JsonObject
                    {
                        ["text"] = w.Text,
                        ["bbox"] = new JsonObject
                        {
                            ["x1"] = Round(w.MinX), ["y1"] = Round(w.MinY),
                            ["x2"] = Round(w.MaxX), ["y2"] = Round(w.MinY),
                            ["x3"] = Round(w.MaxX), ["y3"] = Round(w.MaxY),
                            ["x4"] = Round(w.MinX), ["y4"] = Round(w.MaxY)
                        },
                        ["confidence"] = Round(w.Confidence),
                        ["_type"] = type
                    });
                }

                lines.Add(string.Join(" ", row.Select(w => w.Text)));
            }

            return new JsonObject { ["full_text"] = string.Join("\n", lines), ["elements"] = elements };
        }

        public static string ToText(List<Word> words)
        {
            return string.Join("\n", GroupRows(words).Select(row => string.Join(" ", row.Select(w => w.Text))));
        }

        /// <summary>
        /// Rows of words, top to bottom, each left to right. A word joins the current row while its
        /// centre lies within 0.6 of the median word height of the row's centre line.
        /// </summary>
        public static List<List<Word>> GroupRows(List<Word> words)
        {
            var rows = new List<List<Word>>();
            if (words.Count == 0)
            {
                return rows;
            }

            float tolerance = 0.6f * Median(words.Select(w => w.Height));
            List<Word> current = null;
            float currentCy = 0f;
            foreach (Word w in words.OrderBy(w => w.Cy))
            {
                if (current == null || w.Cy - currentCy > tolerance)
                {
                    current = new List<Word>();
                    rows.Add(current);
                }

                current.Add(w);
                currentCy = current.Average(x => x.Cy);
            }

            return rows.Select(r => r.OrderBy(w => w.MinX).ToList()).ToList();
        }

        /// <summary>
        /// One table from the words of a snip: rows as in GroupRows, cells split where the gap
        /// between words exceeds twice the median word height, and columns taken from the row with
        /// the most cells; every other cell goes to the column whose centre is nearest. The shape
        /// is the one ExcelService.WriteTableData reads, with synthetic headers C1..Cn.
        /// </summary>
        public static JsonObject BuildTable(List<Word> words)
        {
            var result = new JsonObject { ["tables_found"] = 0, ["tables"] = new JsonArray() };
            List<List<Word>> rows = GroupRows(words);
            if (rows.Count == 0)
            {
                return result;
            }

            float gapThreshold = 2f * Median(words.Select(w => w.Height));
            List<List<List<Word>>> rowCells = rows.Select(r => SplitCells(r, gapThreshold)).ToList();
            List<float> centres = rowCells
                .OrderByDescending(c => c.Count)
                .First()
                .Select(cell => (cell.Min(w => w.MinX) + cell.Max(w => w.MaxX)) / 2f)
                .ToList();

            var headers = new JsonArray();
            for (int c = 0; c < centres.Count; c++)
            {
                headers.Add("C" + (c + 1));
            }

            var data = new JsonArray();
            foreach (List<List<Word>> cells in rowCells)
            {
                var texts = new string[centres.Count];
                foreach (List<Word> cell in cells)
                {
                    float cx = (cell.Min(w => w.MinX) + cell.Max(w => w.MaxX)) / 2f;
                    int col = Enumerable.Range(0, centres.Count).OrderBy(i => Math.Abs(centres[i] - cx)).First();
                    string text = string.Join(" ", cell.Select(w => w.Text));
                    texts[col] = texts[col] == null ? text : texts[col] + " " + text;
                }

                var row = new JsonObject();
                for (int c = 0; c < centres.Count; c++)
                {
                    row["C" + (c + 1)] = texts[c] ?? string.Empty;
                }

                data.Add(row);
            }

            result["tables_found"] = 1;
            result["tables"] = new JsonArray
            {
                new JsonObject
                {
                    ["rows"] = rowCells.Count,
                    ["columns"] = centres.Count,
                    ["headers"] = headers,
                    ["synthetic_headers"] = true,
                    ["data"] = data
                }
            };
            return result;
        }

        private static List<List<Word>> SplitCells(List<Word> row, float gapThreshold)
        {
            var cells = new List<List<Word>>();
            float right = float.NegativeInfinity;
            foreach (Word w in row)
            {
                if (cells.Count == 0 || w.MinX - right > gapThreshold)
                {
                    cells.Add(new List<Word>());
                }

                cells[cells.Count - 1].Add(w);
                right = Math.Max(right, w.MaxX);
            }

            return cells;
        }

        private static float Median(IEnumerable<float> values)
        {
            List<float> sorted = values.OrderBy(v => v).ToList();
            if (sorted.Count == 0)
            {
                return 0f;
            }

            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2f;
        }

        /// <summary>Two decimals; decimal keeps the JSON short (56.8, not 56.799999999999997).</summary>
        private static decimal Round(float value)
        {
            return Math.Round((decimal)value, 2);
        }

        private static float ParseFloat(string value)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
        }

        private static void RequireFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("File not found: " + path);
            }
        }

        private static string Quote(string arg)
        {
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>Runs a tool and returns its standard output; a non-zero exit throws with its stderr.</summary>
        private static string Run(string tool, string arguments)
        {
            var psi = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(psi))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(tool + " failed (exit " + process.ExitCode + "): " + stderr.Result.Trim());
                }

                return stdout;
            }
        }
    }
}
