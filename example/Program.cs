// Calls PDFMergeHelper as its host program would:
//   PDFMergeExample.exe IN.pdf OUTFOLDER [AUTOOCR-ADDRESS]
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using Vintasoft.Imaging.Pdf;

namespace PDFMergeCli
{
    class Program
    {
        static void Main(string[] args)
        {
            string outFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(outFolder);
            string stamped = Path.Combine(outFolder, "stamped.pdf");

            // Stamp the first page, 10 mm from the top left, in a 190 x 40 mm rectangle
            using (PdfDocument pdf = new PdfDocument(args[0]))
            {
                Stamp.StampDocument(pdf, 1, "CONFIDENTIAL\r\nExample stamp", "Arial", 24, new RectangleF(10, 10, 190, 40),
                    1, 1, 10, Color.Red, false, true, false, true, false);
                pdf.Save(stamped);
            }
            Console.WriteLine("Stamped: " + stamped);

            // Save a template that references the stamped PDF, then open it again
            string pmtx = Path.Combine(outFolder, "template.pmtx");
            XmlDocument xd = new XmlDocument();
            // The File element lies two levels under the root, so SavePmtX stores it as entry
            // 1.pdf and LoadPmtX points it at the extracted copy; both leave the empty underlay
            // file alone.
            xd.LoadXml("<PDFMerge><underlay file=\"\" /><Documents><File FileName=\"" + stamped + "\" Title=\"%FILENAME%\" /></Documents></PDFMerge>");
            using (PmtX saver = new PmtX())
            {
                saver.Description = "Example template";
                // Saving changes xd in place: FileName becomes 1.pdf, and because the template is
                // template.pmtx, Title %FILENAME% becomes template.
                saver.SavePmtX(pmtx, xd, true);
            }
            // Disposing the loader deletes the extracted files, so the path printed below exists
            // only inside this block.
            using (PmtX loader = new PmtX())
            {
                XmlDocument loaded = new XmlDocument();
                loaded.LoadXml(loader.LoadPmtX(pmtx));
                Console.WriteLine("Template: " + loader.GetPath() + " \"" + loader.Description + "\"");
                XmlElement file = (XmlElement)loaded.DocumentElement["Documents"]["File"];
                Console.WriteLine("Document unzipped to: " + file.GetAttribute("FileName") + ", title " + file.GetAttribute("Title"));
            }

            // Encryption settings as one string
            Security sec = new Security { EPrint = Security.EncryptionPrint.LowRes, ECopy = Security.EncryptionCopy.Accessibility, Open = "open", Master = "owner" };
            Security back = new Security { String = sec.String };
            Console.WriteLine("Security: " + sec.String + " -> print " + back.EPrint + ", changes " + back.EChanges + ", copy " + back.ECopy + ", passwords " + back.Open + "/" + back.Master);

            // The file types the merge takes
            FcPro ocr = new FcPro { Address = args.Length > 2 ? args[2] : "", User = "user", Pw = "password" };
            Console.WriteLine("Extensions: " + string.Join(" ", ocr.GetExtensions()));

            // The AutoOCR service's settings, and OCR of the stamped PDF
            if (args.Length > 2)
            {
                Console.WriteLine("AutoOCR settings: " + string.Join(", ", ocr.GetSettings()));
                ocr.DoEvents += () => Console.Write(".");
                string ocred = Path.Combine(outFolder, "ocr.pdf");
                // When this setting matches none of the service's names, PerformOCR uses the first
                // name the service offers.
                string result = ocr.PerformOCR(stamped, ocred, "");
                Console.WriteLine();
                // PerformOCR returns an empty string only after it has written the output; every
                // failure path returns text.
                Console.WriteLine(result.Length == 0 ? "OCR written: " + ocred : "OCR failed: " + result);
            }
        }
    }
}
