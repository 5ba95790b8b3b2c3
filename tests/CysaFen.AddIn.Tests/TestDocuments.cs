/*
 * Makes the input files the tests load: a unique temp folder, a minimal PDF assembled as text, and
 * a PNG drawn with GDI+. Pdf numbers its objects in a fixed order that the page tree relies on. It
 * records each object's byte offset while appending, then writes the cross-reference table and
 * trailer from those offsets.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CysaFen.AddIn.Tests
{
    /// <summary>Documents the tests make for themselves: PDFs with real text, PNGs with printed text.</summary>
    internal static class TestDocuments
    {
        public static string NewFolder()
        {
            // A random name under a shared "cysafen-tests" parent gives each call its own folder;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "cysafen-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A letter-size PDF, one page per array; each line is set in 14pt Helvetica from the
        /// top left, 24pt apart, so pdfium and pdftotext read the words back.</summary>
        public static string Pdf(string path, params string[][] pages)
        {
            // Object numbers are list index plus one: 1 catalog, 2 page tree, 3 font, then page i
            // is 4+2i and its content stream 5+2i. With two pages, Kids is "4 0 R 6 0 R" and the
            // contents are objects 5 and 7.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Length; i++)
            {
                // Font F1 at size 14, first baseline at 72,720, leading 24; each T* below moves
                // one leading down.
                var content = new StringBuilder("BT /F1 14 Tf 72 720 Td 24 TL\n");
                foreach (string line in pages[i])
                    content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                // The length counts characters, which equals the stream's bytes because the file
                // is written with Encoding.ASCII at one byte per character.
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Offsets are taken before each object is appended; they are byte positions for
                // the same one-byte-per-character reason.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the free-list head, so both the xref count and /Size are the object count
            // plus one.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            // Offsets are zero-padded to ten digits with the invariant culture, as each xref line
            // requires.
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
            return path;
        }

        /// <summary>A white PNG with the lines printed in black, large enough for OCR.</summary>
        public static string Png(string path, params string[] lines)
        {
            // 60-pixel top margin and a 70-pixel line pitch; two lines give a 260-pixel-high image
            // with text at y 60 and 130.
            using (var bitmap = new Bitmap(1200, 120 + 70 * lines.Length))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 32, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], font, Brushes.Black, 60, 60 + 70 * i);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }
}
