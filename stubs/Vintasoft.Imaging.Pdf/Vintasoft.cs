// Replacement for Vintasoft.Imaging.Pdf, which NuGet does not serve: only the members that Stamp.cs
// calls, plus opening and saving a document, drawn for real with iTextSharp.LGPLv2.Core.
// Coordinates are PDF points, y upwards from the bottom of the page.
using System;
using System.Drawing;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Vintasoft.Imaging.Pdf.Content;
using Vintasoft.Imaging.Pdf.Drawing;
using Vintasoft.Imaging.Pdf.Tree;
using PdfFont = Vintasoft.Imaging.Pdf.Tree.Fonts.PdfFont;

namespace Vintasoft.Imaging
{
    public class AffineMatrix
    {
        internal float M11 = 1, M12 = 0, M21 = 0, M22 = 1, OffsetX = 0, OffsetY = 0;

        /// <summary>Rotates by angle degrees about (x, y) before the transform the matrix already holds</summary>
        public void RotateAtPrepend(double angle, double x, double y)
        {
            float cs = (float)Math.Cos(angle * Math.PI / 180), sn = (float)Math.Sin(angle * Math.PI / 180);
            float ox = (float)(x - x * cs + y * sn), oy = (float)(y - x * sn - y * cs);
            float m11 = cs * M11 + sn * M21, m12 = cs * M12 + sn * M22;
            float m21 = -sn * M11 + cs * M21, m22 = -sn * M12 + cs * M22;
            OffsetX = ox * M11 + oy * M21 + OffsetX;
            OffsetY = ox * M12 + oy * M22 + OffsetY;
            M11 = m11; M12 = m12; M21 = m21; M22 = m22;
        }
    }
}

namespace Vintasoft.Imaging.Pdf
{
    public class PdfDocument : IDisposable
    {
        readonly byte[] source;
        internal readonly PdfReader Reader;
        MemoryStream output;
        internal PdfStamper Stamper;

        public PdfDocument(string filename)
        {
            source = File.ReadAllBytes(filename);
            Reader = new PdfReader(source);
            Pages = new PdfPageCollection(this);
            FontManager = new PdfFontManager();
        }

        public PdfPageCollection Pages { get; private set; }
        public PdfFontManager FontManager { get; private set; }

        internal PdfContentByte GetOverContent(int pageNumber)
        {
            if (Stamper == null)
                Stamper = new PdfStamper(Reader, output = new MemoryStream());
            return Stamper.GetOverContent(pageNumber);
        }

        /// <summary>Writes the document, with what was drawn on it, to a file</summary>
        public void Save(string filename)
        {
            if (Stamper == null)
            {
                File.WriteAllBytes(filename, source);
                return;
            }
            Stamper.Close();
            Stamper = null;
            File.WriteAllBytes(filename, output.ToArray());
        }

        public void Dispose()
        {
            Reader.Close();
        }
    }

    public class PdfFontManager
    {
        public PdfFont CreateSimpleFontFromTrueTypeFont(string fontFilename)
        {
            return new PdfFont(BaseFont.CreateFont(fontFilename, BaseFont.WINANSI, BaseFont.EMBEDDED));
        }
    }
}

namespace Vintasoft.Imaging.Pdf.Tree
{
    public class PdfPageCollection
    {
        readonly PdfDocument document;
        internal PdfPageCollection(PdfDocument document) { this.document = document; }

        public int Count { get { return document.Reader.NumberOfPages; } }
        public PdfPage this[int index] { get { return new PdfPage(document, index + 1); } }
    }

    public class PdfPage
    {
        readonly PdfDocument document;
        readonly int number;
        internal PdfPage(PdfDocument document, int number) { this.document = document; this.number = number; }

        /// <summary>Width and height in points, as the page is shown</summary>
        public SizeF Size
        {
            get
            {
                iTextSharp.text.Rectangle r = document.Reader.GetPageSizeWithRotation(number);
                return new SizeF(r.Width, r.Height);
            }
        }

        public PdfGraphics GetGraphics() { return new PdfGraphics(document.GetOverContent(number)); }
    }
}

namespace Vintasoft.Imaging.Pdf.Tree.Fonts
{
    public class PdfFont
    {
        internal readonly BaseFont Font;
        internal PdfFont(BaseFont font) { Font = font; }
    }
}

namespace Vintasoft.Imaging.Pdf.Content
{
    public enum TextRenderingMode
    {
        Fill = PdfContentByte.TEXT_RENDER_MODE_FILL,
        Stroke = PdfContentByte.TEXT_RENDER_MODE_STROKE
    }
}

namespace Vintasoft.Imaging.Pdf.Drawing
{
    public class PdfPen : IDisposable
    {
        public PdfPen(System.Drawing.Color color) : this(color, 1) { }
        public PdfPen(System.Drawing.Color color, float width) { Color = color; Width = width; }
        public System.Drawing.Color Color { get; private set; }
        public float Width { get; private set; }
        public void Dispose() { }
    }

    public class PdfBrush
    {
        public PdfBrush(System.Drawing.Color color) { Color = color; }
        public System.Drawing.Color Color { get; private set; }
    }

    /// <summary>Draws on a page; disposing it ends the drawing</summary>
    public class PdfGraphics : IDisposable
    {
        readonly PdfContentByte cb;
        TextRenderingMode textMode = TextRenderingMode.Fill;
        PdfPen textPen = new PdfPen(System.Drawing.Color.Black);

        internal PdfGraphics(PdfContentByte cb)
        {
            this.cb = cb;
            cb.SaveState();
        }

        static BaseColor ToBaseColor(System.Drawing.Color c) { return new BaseColor(c.R, c.G, c.B); }

        /// <summary>Width of the text and height of its line box, from descent to ascent, in points</summary>
        public void MeasureString(string text, PdfFont font, float size, out float width, out float height)
        {
            width = font.Font.GetWidthPoint(text, size);
            height = font.Font.GetFontDescriptor(BaseFont.ASCENT, size) - font.Font.GetFontDescriptor(BaseFont.DESCENT, size);
        }

        /// <summary>Draws one line whose line box has its lower-left corner at location; a null brush strokes it with the pen</summary>
        public void DrawString(string text, PdfFont font, float size, PdfBrush brush, PointF location)
        {
            cb.BeginText();
            cb.SetFontAndSize(font.Font, size);
            if (brush != null)
            {
                cb.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_FILL);
                cb.SetColorFill(ToBaseColor(brush.Color));
            }
            else
            {
                cb.SetTextRenderingMode((int)textMode);
                cb.SetColorStroke(ToBaseColor(textPen.Color));
                cb.SetLineWidth(textPen.Width);
            }
            cb.SetTextMatrix(location.X, location.Y - font.Font.GetFontDescriptor(BaseFont.DESCENT, size));
            cb.ShowText(text);
            cb.EndText();
        }

        public void SetTextRenderingMode(TextRenderingMode mode) { textMode = mode; }

        public void SetPen(PdfPen pen) { textPen = pen; }

        public void DrawLine(PdfPen pen, PointF p1, PointF p2)
        {
            cb.SetColorStroke(ToBaseColor(pen.Color));
            cb.SetLineWidth(pen.Width);
            cb.MoveTo(p1.X, p1.Y);
            cb.LineTo(p2.X, p2.Y);
            cb.Stroke();
        }

        public void DrawRectangle(PdfPen pen, RectangleF rect)
        {
            cb.SetColorStroke(ToBaseColor(pen.Color));
            cb.SetLineWidth(pen.Width);
            cb.Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
            cb.Stroke();
        }

        /// <summary>Applies the matrix to what is drawn after it</summary>
        public void MultiplyTransform(AffineMatrix m)
        {
            cb.ConcatCtm(m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY);
        }

        public void Dispose()
        {
            cb.RestoreState();
        }
    }
}
