using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PDFMergeCli;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace PDFMergeHelper.Tests
{
    // Stamps a blank A4 page (595 x 842 pt) and reads it back with PdfPig
    public class StampTests
    {
        static string BlankPdf()
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            builder.AddPage(PageSize.A4);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        static string StampBlank(int page, string text, string fontName, RectangleF rectMm, int horz, int vert, float rotation,
            bool outline = false, bool underline = false, bool strikeout = false)
        {
            string path = BlankPdf();
            using (Vintasoft.Imaging.Pdf.PdfDocument pdf = new Vintasoft.Imaging.Pdf.PdfDocument(path))
            {
                Stamp.StampDocument(pdf, page, text, fontName, 20, rectMm, horz, vert, rotation, Color.Blue, outline, false, false, underline, strikeout);
                pdf.Save(path + ".out.pdf");
            }
            return path;
        }

        static List<Letter> Letters(string stamped, out List<PdfPath> paths)
        {
            using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(stamped + ".out.pdf"))
            {
                Page page = doc.GetPage(1);
                paths = page.Paths.Where(p => p.IsStroked).ToList();
                return page.Letters.ToList();
            }
        }

        // The rectangle in PDF points, y upwards
        static PdfRectangle Points(RectangleF mm)
        {
            double k = 72 / 25.4;
            return new PdfRectangle(mm.Left * k, 842 - mm.Bottom * k, mm.Right * k, 842 - mm.Top * k);
        }

        static void AssertInside(PdfRectangle r, Letter l)
        {
            foreach (PdfPoint p in new[] { l.BoundingBox.BottomLeft, l.BoundingBox.BottomRight, l.BoundingBox.TopLeft, l.BoundingBox.TopRight })
                Assert.True(p.X >= r.Left - 0.5 && p.X <= r.Right + 0.5 && p.Y >= r.Bottom - 0.5 && p.Y <= r.Top + 0.5, l.Value + " at " + p + " outside " + r);
        }

        static List<List<Letter>> Lines(List<Letter> letters)
        {
            return letters.GroupBy(l => Math.Round(l.StartBaseLine.Y)).OrderByDescending(g => g.Key).Select(g => g.OrderBy(l => l.StartBaseLine.X).ToList()).ToList();
        }

        [Fact]
        public void TwoLinesCentredAndMiddleLieInsideTheRectangle()
        {
            RectangleF mm = new RectangleF(20, 30, 150, 60);
            PdfRectangle r = Points(mm);
            List<PdfPath> paths;
            List<Letter> letters = Letters(StampBlank(1, "Two lines\r\nCentred", "Arial", mm, 1, 1, 0), out paths);

            List<List<Letter>> lines = Lines(letters);
            Assert.Equal(new[] { "Twolines", "Centred" }, lines.Select(l => string.Concat(l.Where(c => c.Value != " ").Select(c => c.Value))));
            foreach (Letter l in letters)
                AssertInside(r, l);
            foreach (List<Letter> line in lines)
                Assert.Equal((r.Left + r.Right) / 2, (line.First().StartBaseLine.X + line.Last().EndBaseLine.X) / 2, 0);
            double top = letters.Max(l => l.BoundingBox.Top), bottom = letters.Min(l => l.BoundingBox.Bottom);
            Assert.InRange((top + bottom) / 2 - (r.Top + r.Bottom) / 2, -2, 2);
        }

        [Fact]
        public void RightAlignedLinesEndAtTheRightEdge()
        {
            RectangleF mm = new RectangleF(20, 30, 150, 60);
            List<PdfPath> paths;
            List<List<Letter>> lines = Lines(Letters(StampBlank(1, "Short\r\nA longer line", "Arial", mm, 2, 0, 0), out paths));

            Assert.Equal(2, lines.Count);
            foreach (List<Letter> line in lines)
                Assert.Equal(Points(mm).Right, line.Last().EndBaseLine.X, 0);
        }

        [Fact]
        public void RotatedStampStaysInsideTheRectangle()
        {
            RectangleF mm = new RectangleF(20, 20, 100, 120);
            List<PdfPath> paths;
            List<Letter> letters = Letters(StampBlank(1, "Rotated\r\nstamp", "Arial", mm, 0, 0, 90), out paths);

            Assert.Equal(12, letters.Count);
            foreach (Letter l in letters)
                AssertInside(Points(mm), l);
        }

        [Fact]
        public void OutlineTextIsStrokedWithUnderlineAndStrikeout()
        {
            List<PdfPath> paths;
            List<Letter> letters = Letters(StampBlank(1, "Outline", "Arial", new RectangleF(20, 30, 150, 60), 0, 0, 0, true, true, true), out paths);

            Assert.Equal(7, letters.Count);
            Assert.All(letters, l => Assert.Equal(TextRenderingMode.Stroke, l.RenderingMode));
            double baseline = letters[0].StartBaseLine.Y, top = letters.Max(l => l.BoundingBox.Top);
            List<PdfRectangle> rules = paths.Select(p => p.GetBoundingRectangle().Value).OrderBy(b => b.Bottom).ToList();
            Assert.Equal(2, rules.Count);
            Assert.True(rules[0].Top < baseline, "underline below the baseline");
            Assert.InRange(rules[1].Bottom, baseline, top);
        }

        [Fact]
        public void UnknownFontFallsBackToArialAndAPageOutOfRangeChangesNothing()
        {
            List<PdfPath> paths;
            List<Letter> letters = Letters(StampBlank(1, "Fallback", "No Such Font", new RectangleF(20, 30, 150, 60), 0, 0, 0), out paths);
            Assert.All(letters, l => Assert.Contains("LiberationSans", l.FontName));

            foreach (int page in new[] { 0, 2 })
            {
                string path = StampBlank(page, "Nothing", "Arial", new RectangleF(20, 30, 150, 60), 0, 0, 0);
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(path + ".out.pdf"));
            }
        }
    }
}
