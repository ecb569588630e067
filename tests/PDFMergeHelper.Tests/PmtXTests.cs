using System;
using System.IO;
using System.Xml;
using PDFMergeCli;
using Xunit;

namespace PDFMergeHelper.Tests
{
    // A template saved as .pmtx and opened again
    public class PmtXTests
    {
        [Fact]
        public void SavedTemplateOpensWithItsFilesUnzipped()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            string stamp = Path.Combine(dir, "stamp.pdf"), cover = Path.Combine(dir, "cover.pdf");
            string doc1 = Path.Combine(dir, "doc1.pdf"), doc2 = Path.Combine(dir, "sub", "doc2.pdf");
            foreach (string f in new[] { stamp, cover, doc1, doc2 })
                File.WriteAllText(f, "%PDF- " + Path.GetFileName(f));
            string xml = "<PDFMerge><underlay file=\"" + stamp + "\" />" +
                "<CoverPage UseCoverPage=\"yes\" CoverPageFile=\"" + cover + "\" />" +
                "<Folder FileName=\"\"><File FileName=\"" + doc1 + "\" Title=\"%FILENAME%\" />" +
                "<Folder FileName=\"\"><File FileName=\"" + doc2 + "\" /></Folder>" +
                "<File FileName=\"" + Path.Combine(dir, "missing.pdf") + "\" /></Folder></PDFMerge>";

            foreach (bool replaceVars in new[] { true, false })
            {
                string pmtx = Path.Combine(dir, "Saved" + replaceVars + ".pmtx");
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(xml);
                using (PmtX saver = new PmtX())
                {
                    saver.Description = "My template";
                    saver.SavePmtX(pmtx, xd, replaceVars);
                }

                string temp = Path.Combine(dir, "temp" + replaceVars);
                Directory.CreateDirectory(temp);
                PmtX loader = new PmtX();
                loader.TempFolder = temp;
                XmlDocument loaded = new XmlDocument();
                loaded.LoadXml(loader.LoadPmtX(pmtx));
                Assert.Equal("My template", loader.Description);
                Assert.Equal(pmtx, loader.GetPath());

                XmlElement root = loaded.DocumentElement;
                XmlNodeList files = root.GetElementsByTagName("File");
                Assert.Equal(File.ReadAllBytes(stamp), File.ReadAllBytes(root["underlay"].GetAttribute("file")));
                Assert.Equal(File.ReadAllBytes(cover), File.ReadAllBytes(root["CoverPage"].GetAttribute("CoverPageFile")));
                Assert.Equal(File.ReadAllBytes(doc1), File.ReadAllBytes(((XmlElement)files[0]).GetAttribute("FileName")));
                Assert.Equal(File.ReadAllBytes(doc2), File.ReadAllBytes(((XmlElement)files[1]).GetAttribute("FileName")));
                Assert.Equal("", ((XmlElement)files[2]).GetAttribute("FileName"));
                Assert.Equal(replaceVars ? "Saved" + replaceVars : "%FILENAME%", ((XmlElement)files[0]).GetAttribute("Title"));

                loader.Dispose();
                Assert.Empty(Directory.GetFileSystemEntries(temp));
            }
        }
    }
}
