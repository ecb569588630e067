/*
 * Draws a multi-line text stamp onto one page of a PDF document. StampDocument finds a TrueType
 * font file through the Windows font registry, splits the text into StampLine records, then
 * measures and stacks them and aligns the block inside a rectangle. It rotates the block about its
 * own centre, moving edge-aligned sides inward so the rotated box still fits, and draws filled or
 * outlined text with optional underline and strikeout bars. Layout is done in inches from the
 * top-left and converted to PDF points from the bottom-left only when drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Vintasoft.Imaging;
using Vintasoft.Imaging.Pdf;
using Vintasoft.Imaging.Pdf.Drawing;
using Vintasoft.Imaging.Pdf.Content;
using Vintasoft.Imaging.Pdf.Tree;
using Vintasoft.Imaging.Pdf.Tree.Fonts;
using Microsoft.Win32;

namespace PDFMergeCli
{
    /// <summary>
    /// Sizes are in inches. w is the width used for horizontal placement, and w1 is the measured
    /// width kept for the bars. dy is the distance from the block top to the line's drawing point,
    /// set during layout.
    /// </summary>
    class StampLine
    {
        internal String text;
        internal float w;
        internal float w1;
        internal float h;
        internal float dy;

        internal StampLine(String text, float w, float h, float dy)
        {
            this.text = text;
            this.w1 = this.w = w;
            this.h = h;
        }
    }
    public class Stamp
    {
        /// <summary>
        /// Standard 2D rotation by angle degrees; e.g. (1,0) about the origin by 90 gives (0,1).
        /// </summary>
        static PointF Rotate(PointF point, PointF center, float angle)
        {
            angle = (float)(angle * Math.PI / 180);
            float sn = (float)Math.Sin(angle);
            float cs = (float)Math.Cos(angle);
            float tx = point.X - center.X;
            float ty = point.Y - center.Y;
            
            return new PointF(
                cs * tx - sn * ty + center.X,
                sn * tx + cs * ty + center.Y);
        }

        /// <summary>
        /// Tries "Family Bold Italic (TrueType)"-style value names, then the plain family entry.
        /// Returns the file name joined to the system Fonts folder, or an empty string.
        /// </summary>
        static string GetFontFile(string familyName, bool bold, bool italic)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                string fontName = familyName;
                if (bold)
                    fontName += " Bold";
                if (italic)
                    fontName += " Italic";
                fontName += " (TrueType)";
                string file = rk.GetValue(fontName, "").ToString();
                if (file.Length == 0)
                    file = rk.GetValue(familyName + " (TrueType)", "").ToString();
                if (file.Length > 0)
                    file = Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + '\\' + file;
                return file;
            }
        }

        /// <summary>
        /// page is 1-based and rect is in millimetres. Alignment values 0, 1 and 2 mean left,
        /// centre, right and top, middle, bottom. rotation is in degrees, and a fontSize of 0 picks
        /// a size from the page.
        /// </summary>
        public static void StampDocument(
                PdfDocument pdf,
                int page,
                String text,
                String fontName,
                float fontSize,
                RectangleF rect,
                int horzAlignment,
                int vertAlignment,
                float rotation,
                Color foreColor,
                bool outline,
                bool bold,
                bool italic,
                bool underline,
                bool strikeout)
        
        {
            // An out-of-range page, or no font file even after falling back to Arial, ends the
            // call without drawing.
            if (pdf == null || page < 1 || page > pdf.Pages.Count)
                return;

            // Millimetres to inches; later values are multiplied by 72 to get points.
            rect.X /= 25.4f; rect.Y /= 25.4f; rect.Width /= 25.4f; rect.Height /= 25.4f; 
            PdfFont font = null;
            string file = GetFontFile(fontName, bold, italic);
            if (file.Length == 0)
                file = GetFontFile("Arial", bold, italic);
            if (file.Length == 0)
                return;
            // Uses a tenth of the page's shorter side, e.g. 59.5 for a 595 x 842 page.
            if (fontSize == 0)
            {
                fontSize = Math.Min(pdf.Pages[page - 1].Size.Width, pdf.Pages[page - 1].Size.Height) / 10;
            }
            font = pdf.FontManager.CreateSimpleFontFromTrueTypeFont(file);
            using (PdfGraphics g = pdf.Pages[page - 1].GetGraphics())
            {
                // Split text by lines
                List<StampLine> lines = new List<StampLine>();
                String s = text;
                // Splits only on CRLF.
                for (; ; )
                {
                    int p = s.IndexOf("\r\n");
                    if (p < 0)
                    {
                        lines.Add(new StampLine(s, 0, 0, 0));
                        break;
                    }
                    lines.Add(new StampLine(s.Substring(0, p), 0, 0, 0));
                    s = s.Substring(p + 2);
                }
                // Trailing empty lines are dropped; if nothing is left, nothing is drawn.
                while (lines.Count > 0 && lines[lines.Count - 1].text.Length == 0)
                {
                    lines.RemoveAt(lines.Count - 1);
                }
                if (lines.Count == 0)
                    return;
                // Calculate each line measures
                float maxh = 0;
                float mindy = 0;
                for (int i = 0; i < lines.Count; i++)
                {
                    float lw = 0;
                    float lh = 0;
                    String txt = lines[i].text;
                    // An empty inner line is measured as "a" so it still gets a height.
                    if (txt.Length == 0) txt = "a"; 
                    g.MeasureString(txt, font, fontSize, out lw, out lh);
                    lines[i].w1 = lines[i].w = lw / 72;
                    lines[i].h = lh / 72;
                    if (maxh < lines[i].h)
                        maxh = lines[i].h;
                }
                // Calculate common stamp width
                float maxw = 0;
                // Every line is spaced by the tallest height: the first drawing point is maxh
                // below the top, and each next one is 1.25 maxh further down. E.g. three lines
                // with maxh 0.2 get dy 0.2, 0.45 and 0.7, and mindy ends as the block height 0.7.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (i == 0)
                        mindy += maxh;
                    else
                        mindy += maxh * 5 / 4;
                    lines[i].dy = mindy;
                    if (maxw < lines[i].w)
                        maxw = lines[i].w;
                }
                float ph = pdf.Pages[page - 1].Size.Height / 72;
                float sx = rect.X;
                float sy = rect.Y;
                // For left alignment each w becomes maxw, which zeroes the per-line offset (w -
                // maxw) / 2 so all lines start at sx. Centre and right keep their own widths, so
                // shorter lines shift by half or all of the difference.
                if (horzAlignment == 0)
                {
                    foreach (StampLine st in lines)
                        st.w = maxw;
                }
                if (horzAlignment == 1)
                    sx = rect.X + rect.Width / 2 - maxw / 2;
                if (horzAlignment == 2)
                    sx = rect.Right - maxw;
                if (vertAlignment == 1)
                    sy = rect.Y + rect.Height / 2 - mindy / 2;
                if (vertAlignment == 2)
                    sy = rect.Bottom - mindy;
                // Only the size of the rotated corners' bounding box is used, so this centre does
                // not affect rx or ry.
                PointF center = new PointF(0, ph);
                PointF p1 = Rotate(new PointF(sx, sy), center, -rotation);
                PointF p2 = Rotate(new PointF(sx + maxw, sy), center, -rotation);
                PointF p3 = Rotate(new PointF(sx + maxw, sy - mindy), center, -rotation);
                PointF p4 = Rotate(new PointF(sx, sy - mindy), center, -rotation);
                float x1 = Math.Min(p1.X, p2.X);
                float x2 = Math.Max(p1.X, p2.X);
                float y1 = Math.Min(p1.Y, p2.Y);
                float y2 = Math.Max(p1.Y, p2.Y);
                x1 = Math.Min(x1, p3.X);
                x2 = Math.Max(x2, p3.X);
                y1 = Math.Min(y1, p3.Y);
                y2 = Math.Max(y2, p3.Y);
                x1 = Math.Min(x1, p4.X);
                x2 = Math.Max(x2, p4.X);
                y1 = Math.Min(y1, p4.Y);
                y2 = Math.Max(y2, p4.Y);
                // rx and ry are half the growth that rotation adds to the box; at 90 degrees the
                // box is mindy wide and maxw tall, so rx = (mindy - maxw) / 2. Left and top blocks
                // move inward by that amount, right and bottom blocks move the other way, and
                // centred blocks stay put.
                float rx = (x2 - x1 - maxw) / 2;
                float ry = (y2 - y1 - mindy) / 2;
                if (horzAlignment == 0)
                    sx += rx;
                if (horzAlignment == 2)
                    sx -= rx;
                if (vertAlignment == 0)
                    sy += ry;
                if (vertAlignment == 2)
                    sy -= ry;

                // Rotates all later drawing about the block centre, given in points with y flipped
                // to the page bottom (ph - y).
                AffineMatrix mx = new AffineMatrix();
                mx.RotateAtPrepend(rotation, (sx + maxw / 2) * 72, (ph - sy - mindy / 2) * 72);
                g.MultiplyTransform(mx);                
                // Outline mode strokes the glyphs with the pen and no brush; otherwise they are
                // filled.
                if (outline)
                {
                    using (PdfPen pen = new PdfPen(foreColor))
                    {
                        g.SetTextRenderingMode(TextRenderingMode.Stroke);
                        g.SetPen(pen);
                        for (int i = 0; i < lines.Count; i++)
                        {
                            // Right alignment shifts each line by its full width difference from
                            // maxw; the others shift by half.
                            if (horzAlignment == 2)
                                g.DrawString(lines[i].text, font, fontSize, null, new PointF((sx - (lines[i].w - maxw)) * 72, (ph - sy - lines[i].dy) * 72));
                            else
                                g.DrawString(lines[i].text, font, fontSize, null, new PointF((sx - (lines[i].w - maxw) / 2) * 72, (ph - sy - lines[i].dy) * 72));
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (horzAlignment == 2)
                            g.DrawString(lines[i].text, font, fontSize, new PdfBrush(foreColor), new PointF((sx - (lines[i].w - maxw)) * 72, (ph - sy - lines[i].dy) * 72));
                        else
                            g.DrawString(lines[i].text, font, fontSize, new PdfBrush(foreColor), new PointF((sx - (lines[i].w - maxw) / 2) * 72, (ph - sy - lines[i].dy) * 72));
                    }
                }
                // Bars are inset fontSize/12 at each end of the measured width w1 and are
                // fontSize/24 thick. Underline sits maxh/10 and strikeout 7/15 of the line height
                // from the drawing point.
                if (underline || strikeout)
                {
                    // Outline mode draws hollow rectangles; fill mode draws lines whose pen width
                    // equals the bar thickness.
                    if (outline)
                    {
                        using (PdfPen pen = new PdfPen(foreColor))
                        {
                            if (underline)
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    if (horzAlignment == 2)
                                        g.DrawRectangle(pen, new RectangleF((sx - (lines[i].w - maxw)) * 72 + fontSize / 12, (ph - sy - lines[i].dy + maxh / 10) * 72, lines[i].w1 * 72 - fontSize / 6, fontSize / 24));
                                    else
                                        g.DrawRectangle(pen, new RectangleF((sx - (lines[i].w - maxw) / 2) * 72 + fontSize / 12, (ph - sy - lines[i].dy + maxh / 10) * 72, lines[i].w1 * 72 - fontSize / 6, fontSize / 24));
                                }
                            if (strikeout)
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    if (horzAlignment == 2)
                                        g.DrawRectangle(pen, new RectangleF((sx - (lines[i].w - maxw)) * 72 + fontSize / 12, (ph - sy - lines[i].dy + lines[i].h * 7 / 15) * 72, lines[i].w1 * 72 - fontSize / 6, fontSize / 24));
                                    else
                                        g.DrawRectangle(pen, new RectangleF((sx - (lines[i].w - maxw) / 2) * 72 + fontSize / 12, (ph - sy - lines[i].dy + lines[i].h * 7 / 15) * 72, lines[i].w1 * 72 - fontSize / 6, fontSize / 24));
                                }
                        }
                    }
                    else
                    {
                        using (PdfPen pen = new PdfPen(foreColor, fontSize / 24))
                        {
                            if (underline)
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    if (horzAlignment == 2)
                                        g.DrawLine(pen, new PointF((sx - (lines[i].w - maxw)) * 72 + fontSize / 12, (ph - sy - lines[i].dy + maxh / 10) * 72), new PointF((sx - (lines[i].w - maxw)) * 72 + lines[i].w1 * 72 - fontSize / 12, (ph - sy - lines[i].dy + maxh / 10) * 72));
                                    else
                                        g.DrawLine(pen, new PointF((sx - (lines[i].w - maxw) / 2) * 72 + fontSize / 12, (ph - sy - lines[i].dy + maxh / 10) * 72), new PointF((sx - (lines[i].w - maxw) / 2) * 72 + lines[i].w1 * 72 - fontSize / 12, (ph - sy - lines[i].dy + maxh / 10) * 72));
                                }
                            if (strikeout)
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    if (horzAlignment == 2)
                                        g.DrawLine(pen, new PointF((sx - (lines[i].w - maxw)) * 72 + fontSize / 12, (ph - sy - lines[i].dy + lines[i].h * 7 / 15) * 72), new PointF((sx - (lines[i].w - maxw)) * 72 + lines[i].w1 * 72 - fontSize / 12, (ph - sy - lines[i].dy + lines[i].h * 7 / 15) * 72));
                                    else
                                        g.DrawLine(pen, new PointF((sx - (lines[i].w - maxw) / 2) * 72 + fontSize / 12, (ph - sy - lines[i].dy + lines[i].h * 7 / 15) * 72), new PointF((sx - (lines[i].w - maxw) / 2) * 72 + lines[i].w1 * 72 - fontSize / 12, (ph - sy - lines[i].dy + lines[i].h * 7 / 15) * 72));
                                }
                        }
                    }
                }
            }
        }
    }
}
