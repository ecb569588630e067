/*
 * Opens and writes PMTX packages: zip archives holding an XML job description named document.pmt
 * plus the PDF, stamp and template files it points to. LoadPmtX extracts a package into a fresh
 * GUID-named folder under TempFolder, rewrites the XML's file attributes to absolute paths in that
 * folder and returns the XML as a string; Dispose later deletes that folder. SavePmtX goes the
 * other way. It fills placeholders, gives each referenced file that exists a short name inside the
 * archive, rewrites the attributes to those names and zips the XML with the files. The field cnt
 * numbers archive entries across the helper calls of one save, while crtPath and description carry
 * state between loads and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace PDFMergeCli
{
    /// <summary>
    /// Disposable so the extraction folder made by LoadPmtX is removed; a second LoadPmtX call
    /// replaces expandFolder, and Dispose removes only the folder it then names, so use one
    /// instance per loaded package.
    /// </summary>
    public class PmtX : IDisposable
    {
        /// <summary>
        /// Defaults to the system temp path; LoadPmtX also falls back to it when the property has
        /// been set to an empty string.
        /// </summary>
        private string tempFolder = Path.GetTempPath();

        public string TempFolder
        {
            get { return tempFolder; }
            set { tempFolder = value; }
        }

        /// <summary>
        /// Last package path handed to LoadPmtX or SavePmtX, which GetPath returns; it stays empty
        /// until one of them runs.
        /// </summary>
        string crtPath = "";

        public string GetPath()
        {
            return crtPath;
        }

        /// <summary>
        /// Read from the root element's description attribute on load and written back on save,
        /// where the attribute is created if missing; an empty value is still written.
        /// </summary>
        string description = "";

        /// <summary>
        /// Маленько идиотски дергать description, но так надо
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Absolute path of the folder a package was extracted into; empty until LoadPmtX runs, and
        /// Dispose does nothing while it is empty.
        /// </summary>
        string expandFolder = "";

        /// <summary>
        /// The returned XML has file references pointing into the extraction folder, so callers can
        /// open the files directly; those paths stay valid only until this object is disposed.
        /// </summary>
        public string LoadPmtX(string path)
        {
            crtPath = path;

            if (tempFolder.Length == 0)
                tempFolder = Path.GetTempPath();
            // Trailing backslashes are trimmed so the join yields a single separator, e.g.
            // C:\Temp\ becomes C:\Temp\ followed by a new GUID; the fresh GUID keeps two loads
            // from extracting into the same folder.
            expandFolder = tempFolder.TrimEnd(new char[] { '\\' }) + "\\" + Guid.NewGuid().ToString();
            Directory.CreateDirectory(expandFolder);

            ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();
            // The file filter is a regular expression matching every entry name, so the whole
            // archive is extracted.
            fz.ExtractZip(path, expandFolder, ".*");

            XmlDocument xd = new XmlDocument();
            // The XML must sit at the archive root under this exact name; XmlDocument.Load throws
            // if it is absent.
            string filePath = expandFolder + "\\document.pmt";
            xd.Load(filePath);

            if (xd.DocumentElement.HasAttribute("description"))
                description = xd.DocumentElement.Attributes["description"].Value;

            // Stamp files: the stored value is joined to the folder as it is, and a reference
            // whose file did not come out of the archive is blanked.
            if (xd.DocumentElement["underlay"] != null)
                ChangeSta(xd.DocumentElement["underlay"], expandFolder + "\\");
            if (xd.DocumentElement["overlay"] != null)
                ChangeSta(xd.DocumentElement["overlay"], expandFolder + "\\");

            // Ищем cover page
            XmlElement xe = xd.DocumentElement["CoverPage"];
            // Cover page files are rewritten only when UseCoverPage is exactly yes, and each
            // underlay and overlay only when its own Use flag is also yes; with any flag off the
            // attribute keeps its stored value.
            if (xe != null)
            {
                if (xe.HasAttribute("UseCoverPage"))
                {
                    if (xe.Attributes["UseCoverPage"].Value == "yes")
                    {
                        if (xe.HasAttribute("CoverPageFile"))
                            ChangeFile(xe.Attributes["CoverPageFile"], expandFolder + "\\", false);
                        if (xe.HasAttribute("UseCoverPageUnderlay"))
                            if (xe.Attributes["UseCoverPageUnderlay"].Value == "yes")
                                if (xe.HasAttribute("CoverPageUnderlayFile"))
                                    ChangeFile(xe.Attributes["CoverPageUnderlayFile"], expandFolder + "\\", false);
                        if (xe.HasAttribute("UseCoverPageOverlay"))
                            if (xe.Attributes["UseCoverPageOverlay"].Value == "yes")
                                if (xe.HasAttribute("CoverPageOverlayFile"))
                                    ChangeFile(xe.Attributes["CoverPageOverlayFile"], expandFolder + "\\", false);
                    }
                }
            }

            // Ищем toc
            xe = xd.DocumentElement["TOC"];
            if (xe != null)
            {
                if (xe.HasAttribute("EnableToc"))
                {
                    if (xe.Attributes["EnableToc"].Value == "yes")
                    {
                        // The TOC template is the one reference that gets a .toc extension
                        // appended before lookup, matching what SavePmtX stores.
                        if (xe.HasAttribute("TocTemplate"))
                            ChangeFile(xe.Attributes["TocTemplate"], expandFolder + "\\", true);
                        if (xe.HasAttribute("UseTocUnderlay"))
                            if (xe.Attributes["UseTocUnderlay"].Value == "yes")
                                if (xe.HasAttribute("TocUnderlayFile"))
                                    ChangeFile(xe.Attributes["TocUnderlayFile"], expandFolder + "\\", false);
                        if (xe.HasAttribute("UseTocOverlay"))
                            if (xe.Attributes["UseTocOverlay"].Value == "yes")
                                if (xe.HasAttribute("TocOverlayFile"))
                                    ChangeFile(xe.Attributes["TocOverlayFile"], expandFolder + "\\", false);
                    }
                }
            }

            // Runs last and walks the whole tree, turning every FileName attribute below the root
            // into an extracted path.
            ChangeDir(xd.DocumentElement, expandFolder + "\\");

            return xd.OuterXml;

        }

        /// <summary>
        /// Обновляет путь к файлу в соответствии с распакованным пмтх
        /// </summary>
        private void ChangeFile(XmlAttribute xe, string baseFolder, bool toc)
        {
            // Only the file name part of the stored value is used, so a full path kept by AddFile,
            // e.g. D:\Docs\cover.pdf, resolves to the extraction folder plus cover.pdf; if that
            // file is not there, the original value is left untouched rather than cleared.
            string f = xe.Value;
            if (f.Length > 0)
            {
                // For a TOC template, MyTpl becomes MyTpl.toc, while a value already ending in
                // .toc in any letter case is left as is.
                if (toc)
                    if (!f.ToLower().EndsWith(".toc"))
                        f += ".toc";
                f = baseFolder + Path.GetFileName(f);
                if (File.Exists(f))
                    xe.Value = f;
            }
        }

        /// <summary>
        /// Обновляет путь для файла штампа
        /// </summary>
        private void ChangeSta(XmlElement xe, string baseFolder)
        {
            if (xe.HasAttribute("file"))
            {
                string f = xe.Attributes["file"].Value;
                if (f.Length > 0)
                {
                    // Unlike ChangeFile, the whole stored value is appended, so it must be the
                    // bare entry name SavePmtX wrote, such as 1.pdf; a missing file clears the
                    // attribute to an empty string.
                    f = baseFolder + f;
                    if (File.Exists(f))
                        xe.Attributes["file"].Value = f;
                    else
                        xe.Attributes["file"].Value = "";
                }
            }
        }

        /// <summary>
        /// Обновляет пути файлов в структуре
        /// </summary>
        private void ChangeDir(XmlElement xe, string baseFolder)
        {
            // The two parent checks skip only the document element, whose parent is the
            // XmlDocument with no parent of its own; every element below the root is checked for
            // FileName.
            if (xe.ParentNode != null)
                if (xe.ParentNode.ParentNode != null)
                    if (xe.HasAttribute("FileName"))
                    {
                        string f = xe.Attributes["FileName"].Value;
                        if (f.Length > 0)
                        {
                            // As in ChangeSta, the stored name is appended whole and a missing
                            // file blanks the attribute.
                            f = baseFolder + f;
                            if (File.Exists(f))
                                xe.Attributes["FileName"].Value = f;
                            else
                                xe.Attributes["FileName"].Value = "";
                        }
                    }
            foreach (XmlNode xn in xe.ChildNodes)
                ChangeDir(xn as XmlElement, baseFolder);
        }


        /// <summary>
        /// Next number for archive entry names; SavePmtX resets it to 1 before adding files, and
        /// AddFileEx and AddFiles advance it once per new source path.
        /// </summary>
        int cnt = 1;
        /// <summary>
        /// Registers the file named by attribute attr and rewrites the attribute to its archive
        /// name. A new path gets the counter plus its extension, e.g. with cnt at 1, C:\a\stamp.pdf
        /// becomes 1.pdf and cnt becomes 2; a path already in files, compared ignoring case, reuses
        /// its name without advancing cnt. Empty values and missing files are left as they are.
        /// </summary>
        private void AddFileEx(XmlElement xe, Dictionary<String, String> files, string attr)
        {
            // Дополнительные поля
            if (xe.HasAttribute(attr))
                if (xe.Attributes[attr].Value.Length > 0)
                    if (File.Exists(xe.Attributes[attr].Value))
                    {
                        string n = "";
                        if (files.ContainsKey(xe.Attributes[attr].Value))
                            n = files[xe.Attributes[attr].Value];
                        else
                            n = (cnt++) + Path.GetExtension(xe.Attributes[attr].Value);
                        files[xe.Attributes[attr].Value] = n;
                        xe.Attributes[attr].Value = n;
                    }
        }

        /// <summary>
        /// Unlike AddFileEx, this keeps the source file's own name inside the archive and leaves
        /// the XML attribute untouched, so the document still holds the full source path, which
        /// ChangeFile reduces to its file name on load. A path already registered keeps its earlier
        /// name.
        /// </summary>
        private void AddFile(string path, Dictionary<String, String> files)
        {
            if (path.Length > 0)
                if (File.Exists(path))
                {
                    string n = "";
                    if (files.ContainsKey(path))
                        n = files[path];
                    else
                        n = Path.GetFileName(path);
                    files[path] = n;
                }
        }

        /// <summary>
        /// Добавляет сведения о файлах
        /// </summary>
        /// <param name="xe">Current element</param>
        /// <param name="files">Files list</param>
        private void AddFiles(XmlElement xe, Dictionary<String, String> files)
        {
            // Same numbering as AddFileEx, applied to this element's FileName attribute and then
            // to all descendants; SavePmtX calls it per child of the root, so a FileName on the
            // root itself is not packed.
            string n = "";

            // Ищем сами файлы
            if (xe.HasAttribute("FileName"))
                if (xe.Attributes["FileName"].Value.Length > 0)
                    if (File.Exists(xe.Attributes["FileName"].Value))
                    {
                        if (files.ContainsKey(xe.Attributes["FileName"].Value))
                            n = files[xe.Attributes["FileName"].Value];
                        else
                            n = (cnt++) + Path.GetExtension(xe.Attributes["FileName"].Value);
                        files[xe.Attributes["FileName"].Value] = n;
                        xe.Attributes["FileName"].Value = n;
                    }

            foreach (XmlNode xn in xe.ChildNodes)
                AddFiles(xn as XmlElement, files);
        }

        /// <summary>
        /// Подменяет переменные рекурсивно
        /// </summary>
        /// <param name="e">Элемент</param>
        /// <param name="vars">Переменные</param>
        public static void ReplaceVars(XmlElement e, Dictionary<string, string> vars)
        {
            // Children are handled before this element's own attributes, so each attribute in the
            // subtree is processed once.
            foreach (XmlElement xe in e.ChildNodes)
                ReplaceVars(xe, vars);
            foreach (XmlAttribute xa in e.Attributes)
            {
                string v = xa.Value;
                foreach (string var in vars.Keys)
                    while (true)
                    {
                        // Matching ignores case because the search runs on an upper-cased copy
                        // while the replacement is spliced into the original text at the found
                        // index; keys are expected in upper case. The search restarts after each
                        // splice, so every occurrence is replaced, e.g. with %FILENAME% mapped to
                        // Budget, report_%filename% becomes report_Budget.
                        string s = v.ToUpper();
                        int i = s.IndexOf(var);
                        if (i < 0)
                            break;
                        v = v.Substring(0, i) + vars[var] + v.Substring(i + var.Length);
                    }
                xa.Value = v;
            }
        }

        /// <summary>
        /// Writes xd to path as a package, overwriting any existing file. It changes xd itself:
        /// placeholders, date and time formats, description and every packed file reference are
        /// rewritten in place, so afterwards the document refers to archive entry names rather than
        /// source files.
        /// </summary>
        public void SavePmtX(string path, XmlDocument xd, bool replaceVars)
        {
            crtPath = path;

            XmlElement xe;
            Dictionary<string, string> vars = new Dictionary<string, string>();
            // Placeholder values are the saved file's name without extension, the current user
            // name and the machine name; %DATE% and %TIME% are added once the formats are
            // resolved.
            vars["%FILENAME%"] = Path.GetFileNameWithoutExtension(path);
            vars["%NTUSER%"] = Environment.UserName;
            vars["%WSNAME%"] = Environment.MachineName;

            string dateFormat = "<System short date>";
            // Gfi is reduced to a bare file name without extension, and TocFile is dropped from
            // the saved document.
            if (xd.DocumentElement.HasAttribute("Gfi"))
                xd.DocumentElement.Attributes["Gfi"].Value = Path.GetFileNameWithoutExtension(xd.DocumentElement.Attributes["Gfi"].Value);
            if (xd.DocumentElement.HasAttribute("TocFile"))
                xd.DocumentElement.Attributes.Remove(xd.DocumentElement.Attributes["TocFile"]);

            if (xd.DocumentElement.HasAttribute("description"))
                xd.DocumentElement.Attributes["description"].Value = description;
            else
            {
                XmlAttribute xa = xd.CreateAttribute("description");
                xa.Value = description;
                xd.DocumentElement.Attributes.Append(xa);
            }

            if (xd.DocumentElement.HasAttribute("DateFormat"))
                dateFormat = xd.DocumentElement.Attributes["DateFormat"].Value;
            // The markers for system short and long date become the current culture's patterns;
            // any other value is used as a custom DateTime format string. The resolved pattern is
            // written back only when the attribute exists, so the saved file holds a concrete
            // pattern.
            if (dateFormat == "<System short date>")
                dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            else if (dateFormat == "<System long date>")
                dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
            if (xd.DocumentElement.HasAttribute("DateFormat"))
                xd.DocumentElement.Attributes["DateFormat"].Value = dateFormat;
            vars["%DATE%"] = DateTime.Now.ToString(dateFormat);

            string timeFormat = "<System time>";
            if (xd.DocumentElement.HasAttribute("TimeFormat"))
                timeFormat = xd.DocumentElement.Attributes["TimeFormat"].Value;
            // Only the system time marker is recognised here, mapped to the culture's short time
            // pattern.
            if (timeFormat == "<System time>")
                timeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            if (xd.DocumentElement.HasAttribute("TimeFormat"))
                xd.DocumentElement.Attributes["TimeFormat"].Value = timeFormat;
            vars["%TIME%"] = DateTime.Now.ToString(timeFormat);

            // Filling placeholders before files are registered means placeholders inside file
            // paths are expanded before their existence is checked.
            if (replaceVars)
                ReplaceVars(xd.DocumentElement, vars);

            using (FileStream fileStream = File.Create(path))
            using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipOutput = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(fileStream))
            {

                zipOutput.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.Off;


                // Numbering restarts for each save, so entries are named 1, 2, 3 plus their
                // extensions in the order files are first met; the files map below keys source
                // paths ignoring case, so one file referenced with different letter case is packed
                // once.
                cnt = 1;
                byte[] buffer = new byte[4096];
                zipOutput.SetLevel(9);

                // Put all files in common folder
                Dictionary<String, String> files = new Dictionary<string, string>(StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, true));

                // Добавляем штамп
                if (xd.DocumentElement["underlay"] != null)
                    AddFileEx(xd.DocumentElement["underlay"], files, "file");
                if (xd.DocumentElement["overlay"] != null)
                    AddFileEx(xd.DocumentElement["overlay"], files, "file");


                // Registration order fixes the numbers: stamps first, then FileName references in
                // document order, then cover page and TOC underlays and overlays.
                foreach (XmlNode xn in xd.DocumentElement.ChildNodes)
                    AddFiles(xn as XmlElement, files);

                // Ищем cover page
                xe = xd.DocumentElement["CoverPage"];
                if (xe != null)
                {
                    if (xe.HasAttribute("UseCoverPage"))
                    {
                        if (xe.Attributes["UseCoverPage"].Value == "yes")
                        {
                            // The cover page file keeps its own name in the archive and its
                            // attribute keeps the full source path; its underlay and overlay get
                            // numbered names.
                            if (xe.HasAttribute("CoverPageFile"))
                                AddFile(xe.Attributes["CoverPageFile"].Value, files);
                            if (xe.HasAttribute("UseCoverPageUnderlay"))
                                if (xe.Attributes["UseCoverPageUnderlay"].Value == "yes")
                                    if (xe.HasAttribute("CoverPageUnderlayFile"))
                                        AddFileEx(xe, files, "CoverPageUnderlayFile");
                            if (xe.HasAttribute("UseCoverPageOverlay"))
                                if (xe.Attributes["UseCoverPageOverlay"].Value == "yes")
                                    if (xe.HasAttribute("CoverPageOverlayFile"))
                                        AddFileEx(xe, files, "CoverPageOverlayFile");
                        }
                    }

                }

                // Ищем toc
                xe = xd.DocumentElement["TOC"];
                if (xe != null)
                {
                    if (xe.HasAttribute("EnableToc"))
                    {
                        if (xe.Attributes["EnableToc"].Value == "yes")
                        {
                            // A template ending in .toc, checked case-sensitively here, is packed
                            // from the given path. Any other value is taken as an installed
                            // template under the common application data folder's PDFMerge\Toc
                            // directory, and .toc is appended to the attribute whether or not that
                            // file exists; AddFile skips a missing one.
                            if (xe.HasAttribute("TocTemplate"))
                                if (xe.Attributes["TocTemplate"].Value.EndsWith(".toc"))
                                    AddFile(xe.Attributes["TocTemplate"].Value, files);
                                else
                                {
                                    // Пытаемся взять как уже имеющийся шаблон
                                    AddFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PDFMerge\\Toc\\" + xe.Attributes["TocTemplate"].Value + ".toc", files);
                                    xe.Attributes["TocTemplate"].Value += ".toc";
                                }

                            if (xe.HasAttribute("UseTocUnderlay"))
                                if (xe.Attributes["UseTocUnderlay"].Value == "yes")
                                    if (xe.HasAttribute("TocUnderlayFile"))
                                        AddFileEx(xe, files, "TocUnderlayFile");
                            if (xe.HasAttribute("UseTocOverlay"))
                                if (xe.Attributes["UseTocOverlay"].Value == "yes")
                                    if (xe.HasAttribute("TocOverlayFile"))
                                        AddFileEx(xe, files, "TocOverlayFile");
                        }
                    }
                }

                // Запись
                {
                    // document.pmt is written first, from the XML as it stands after all rewrites,
                    // so its references match the entry names written below.
                    ICSharpCode.SharpZipLib.Zip.ZipEntry newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("document.pmt");

                    using (MemoryStream ms = new MemoryStream())
                    {
                        xd.Save(ms);
                        newEntry.DateTime = DateTime.Now;
                        newEntry.Size = ms.Length;
                        zipOutput.PutNextEntry(newEntry);
                        // Save leaves the stream at its end, so it is rewound before copying.
                        ms.Position = 0;
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(ms, zipOutput, buffer);
                        ms.Close();
                    }
                }

                // Запись
                foreach (string fPath in files.Keys)
                {
                    // Each registered source file becomes one entry named by its mapped value,
                    // carrying the file's last write time and length.
                    ICSharpCode.SharpZipLib.Zip.ZipEntry newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(files[fPath]);
                    FileInfo fi = new FileInfo(fPath);
                    newEntry.DateTime = fi.LastWriteTime;
                    newEntry.Size = fi.Length;
                    zipOutput.PutNextEntry(newEntry);

                    using (FileStream fs = File.OpenRead(fPath))
                    {
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(fs, zipOutput, buffer);
                        fs.Close();
                    }
                    zipOutput.CloseEntry();
                }

                // Finish writes the zip central directory; without it the archive is unreadable.
                zipOutput.Finish();
                zipOutput.Close();

            }
        }

        public void Dispose()
        {
            // Only top-level files are deleted, each failure ignored; Directory.Delete then
            // removes the folder only if it is empty, and its error is swallowed too, so cleanup
            // never throws and a folder still holding anything is left in place.
            if (expandFolder.Length > 0)
            {
                string[] fileList = Directory.GetFiles(expandFolder);
                foreach (string f in fileList)
                    try
                    {
                        File.Delete(f);
                    }
                    catch { };
                try
                {
                    Directory.Delete(expandFolder);
                }
                catch { };
            }

        }
    }
}
