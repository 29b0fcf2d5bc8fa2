/*
 * Packs the current document into a ZIP container or raw PDF, unpacks stored files back into the
 * work folder, and exports the document as PDF, JPG or text files. BuildContainer and LoadDocData
 * are the two halves of the container format: one writes Vellaza.txt, the page files, OCR text and
 * stamp, and the other reads them back into aktFormat, aktPages and WorkDir. The public methods
 * that touch the current document take lockDoc, call EnsureState first and SaveState after
 * changing it. Files exported into LibTempDir are recorded in exportedFiles so ClearFileExport can
 * delete them later. Capture templates are kept in one XML file, always read and rewritten whole
 * under the static lockTemplates.
 */
using LibFunctions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace CysaTia
{
    /// <summary>
    /// Storing and loading documents, export (PDF writing handed on to PDFsharp) and capture
    /// templates of the OpenCVMapper. A stored document file (the name DatabaseManager.GetDocFilename
    /// gives, in dokumentes, cloudUploadCache or queueCloudUploadCache) is a ZIP container with
    /// Vellaza.txt (format, pages), the page images OrgImage_n.jpg or Document.pdf, the page words
    /// OCRPage_n.txt and the document stamp Stamp.jpg. A plain PDF (e.g. from another device) is
    /// loaded as a PDF document too.
    /// </summary>
    public partial class OpenCVMapper
    {
        /// <summary>
        /// Container entry holding "Format=…" and "Pages=…" lines; LoadDocData reads this entry
        /// instead of extracting it to WorkDir.
        /// </summary>
        private const string InfoEntry = "Vellaza.txt";
        /// <summary>
        /// Stamp entry name; LoadDocData skips it, and StampOfDocData reads it directly from the
        /// container bytes.
        /// </summary>
        private const string StampEntry = "Stamp.jpg";

        /// <summary>
        /// Full paths of files that OutputFile wrote into LibTempDir, for ClearFileExport; the list
        /// is also its own lock object, because exports and clearing run from different callers.
        /// </summary>
        private readonly List<string> exportedFiles = new List<string>();

        private static bool IsPdf(byte[] data)
        {
            // Needs more than four bytes and checks only the "%PDF" signature, so any other
            // content, such as a ZIP container, counts as not PDF.
            return data.Length > 4 && Encoding.ASCII.GetString(data, 0, 4) == "%PDF";
        }

        private static int PdfPageCount(byte[] pdf, int nDefault)
        {
            try
            {
                // Import mode is enough here because only the page count is read.
                using (PdfDocument doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
                {
                    return doc.PageCount;
                }
            }
            catch (Exception ex)
            {
                // An unreadable PDF is logged rather than thrown; LoadDocData passes 1, so such a
                // document still loads with one page.
                Tracer.LogException("OpenCVMapper PdfPageCount", ex);
                return nDefault;
            }
        }

        /// <summary>
        /// Changes Document.pdf of the current document (remove or move a page).
        /// </summary>
        private static void ChangePdf(Action<PdfDocument> change)
        {
            // The PDF is read into memory before it is opened, so the source file is not held open
            // and Save can overwrite the same path.
            string sFile = Path.Combine(WorkDir, PdfFile);
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(sFile)), PdfDocumentOpenMode.Modify))
            {
                change(doc);
                doc.Save(sFile);
            }
        }

        private static string DocFile(string sFolder, string sFilename)
        {
            return Path.Combine(DataDir(sFolder), sFilename);
        }

        private static string StampFile(uint AccessKey)
        {
            // The key is written in decimal, e.g. AccessKey 6699 gives StampImage_6699.dat, unlike
            // the hex prefix of document file names.
            return Path.Combine(DataDir("docStamps"), string.Format("StampImage_{0}.dat", AccessKey));
        }

        /// <summary>
        /// The local file of a stored document: in dokumentes, or still waiting for the upload.
        /// </summary>
        private static string LocalDocumentFile(uint AccessKey)
        {
            // Returns null when the database gives no file name for the key, or when the file
            // exists in none of the three folders.
            string sFilename = Db.GetDocFilename(AccessKey);
            if (string.IsNullOrEmpty(sFilename))
            {
                return null;
            }
            // Folders are searched in order, so a copy in dokumentes wins over one still waiting
            // in either upload cache.
            return new[] { "dokumentes", "cloudUploadCache", "queueCloudUploadCache" }.Select(d => DocFile(d, sFilename)).FirstOrDefault(File.Exists);
        }

        private byte[] BuildContainer(byte[] stamp)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so the memory stream outlives the archive; the archive must be
                // disposed first, because that writes the ZIP directory that ToArray then
                // captures.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    // Writes the header that LoadDocData parses with Split('\n') and Split('=');
                    // one key=value pair per line.
                    AddEntry(zip, InfoEntry, Encoding.UTF8.GetBytes(string.Format("Format={0}\nPages={1}\n", aktFormat, aktPages)));
                    if (aktFormat == ImageManager.DocFormat.PDF)
                    {
                        // A PDF document is stored as one Document.pdf entry, so no per-page image
                        // entries are added for it in the loop.
                        AddEntry(zip, PdfFile, File.ReadAllBytes(Path.Combine(WorkDir, PdfFile)));
                    }
                    for (uint nPage = 1; nPage <= aktPages; nPage++)
                    {
                        if (aktFormat == ImageManager.DocFormat.Image)
                        {
                            // Image pages are stored under their bare file names, which
                            // LoadDocData later extracts straight into WorkDir.
                            AddEntry(zip, Path.GetFileName(PageFile(nPage)), File.ReadAllBytes(PageFile(nPage)));
                        }
                        string sText = WorkFile("OCRPage_{0}.txt", nPage);
                        // Pages without recognised text have no OCRPage file and are left out;
                        // loading then simply finds no text for that page.
                        if (File.Exists(sText))
                        {
                            AddEntry(zip, Path.GetFileName(sText), File.ReadAllBytes(sText));
                        }
                    }
                    // A null stamp gives a container without Stamp.jpg; StampOfDocData then
                    // returns null for it.
                    if (stamp != null)
                    {
                        AddEntry(zip, StampEntry, stamp);
                    }
                }
                return stream.ToArray();
            }
        }

        private static void AddEntry(ZipArchive zip, string sName, byte[] data)
        {
            // Only .txt entries are deflated; JPEG and PDF entries are stored as they are.
            ZipArchiveEntry entry = zip.CreateEntry(sName, sName.EndsWith(".txt") ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
            using (Stream stream = entry.Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Makes data (a container or a plain PDF) the current document under AccessKey.
        /// </summary>
        private bool LoadDocData(uint AccessKey, byte[] data)
        {
            // The previous scan stack is parked and a fresh document under AccessKey is started
            // before any file of the new one is written into WorkDir.
            EnsureState();
            ParkScanStack();
            NewDocument(AccessKey);
            if (IsPdf(data))
            {
                File.WriteAllBytes(Path.Combine(WorkDir, PdfFile), data);
                aktFormat = ImageManager.DocFormat.PDF;
                // A plain PDF has no header entry, so the format is set here and the page count
                // comes from the PDF itself.
                aktPages = (uint)PdfPageCount(data, 1);
            }
            else
            {
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entries are flattened to their file names, so any folder paths inside
                        // the container are ignored.
                        string sName = Path.GetFileName(entry.FullName);
                        if (sName == InfoEntry)
                        {
                            using (var reader = new StreamReader(entry.Open()))
                            {
                                // Lines that do not split into exactly two parts, such as blank
                                // ones or values containing "=", are skipped; a key repeated in
                                // the header makes ToDictionary throw, which the public callers
                                // catch and log.
                                var values = reader.ReadToEnd().Split('\n').Select(l => l.Split('=')).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
                                // If the format is missing or unknown, TryParse leaves aktFormat
                                // at the enum's default value.
                                Enum.TryParse(values.GetValueOrDefault("Format"), out aktFormat);
                                // A missing or unparsable Pages line leaves aktPages at 0, so the
                                // method returns false even though the files were extracted.
                                uint.TryParse(values.GetValueOrDefault("Pages"), out aktPages);
                            }
                        }
                        else if (sName != StampEntry)
                        {
                            // Existing files of the same name in WorkDir are overwritten.
                            entry.ExtractToFile(Path.Combine(WorkDir, sName), true);
                        }
                    }
                }
            }
            // Starts on page 1 when there are pages, otherwise on page 0, meaning no page.
            aktPage = aktPages > 0 ? 1u : 0u;
            SaveState();
            return aktPages > 0;
        }

        /// <summary>
        /// The stamp of a stored document file: its Stamp.jpg, or the first page of a plain PDF.
        /// </summary>
        private static byte[] StampOfDocData(byte[] data)
        {
            if (IsPdf(data))
            {
                // A plain PDF has no stamp entry, so its first page rendered as JPEG stands in for
                // the stamp.
                return PdfFirstPageJpeg(data);
            }
            using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = zip.GetEntry(StampEntry);
                if (entry == null)
                {
                    // Containers stored without a stamp give null; callers then either skip the
                    // stamp file or report an error.
                    return null;
                }
                using (var stream = new MemoryStream())
                {
                    using (Stream entryStream = entry.Open())
                    {
                        entryStream.CopyTo(stream);
                    }
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Stores the current document as the file of AccessKey: locally in dokumentes (when
        /// documents are kept locally or there is no cloud), in cloudUploadCache for WorkerCloud,
        /// for bToQueue in queueCloudUploadCache; writes the document stamp and hands the page words
        /// to the full text. The current document then is the stored one.
        /// </summary>
        public bool BuildDokumentAndStore(UInt32 AccessKey, bool bToQueue, ImageManager.DocUpdateMode bUpdate, UInt32 AccessKeyQueue)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    // Nothing is written for an empty document; the method returns whatever
                    // Tracer.Error returns after logging.
                    if (aktPages == 0)
                    {
                        return Tracer.Error("OpenCVMapper BuildDokumentAndStore keine Seiten AccessKey:" + AccessKey);
                    }
                    string sFilename = Db.GetDocFilename(AccessKey);
                    if (string.IsNullOrEmpty(sFilename))
                    {
                        return Tracer.Error("OpenCVMapper BuildDokumentAndStore kein Dateiname AccessKey:" + AccessKey);
                    }
                    Tracer.Info(string.Format("OpenCVMapper BuildDokumentAndStore {0} {1} Queue:{2} Mode:{3} AccessKeyQueue:{4}", AccessKey, sFilename, bToQueue, bUpdate, AccessKeyQueue));
                    // The stamp is built once and used both inside the container and as the
                    // separate StampImage file.
                    byte[] stamp = DocStampJpeg();
                    byte[] data = BuildContainer(stamp);
                    // Without a cloud provider the document always goes to dokumentes, whatever
                    // DokumenteLocalApp says.
                    bool bCloud = Db.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud;
                    if (bToQueue)
                    {
                        Directory.CreateDirectory(DataDir("queueCloudUploadCache"));
                        // The queue path writes only the container; old versions, the stamp file
                        // and the full text are left alone until the document is stored normally.
                        File.WriteAllBytes(DocFile("queueCloudUploadCache", sFilename), data);
                    }
                    else
                    {
                        // Old versions are removed before the new file is written, so the new file
                        // name is the one kept.
                        RemoveOldVersions(AccessKey, sFilename, bCloud);
                        // With a cloud, a local copy is written only when DokumenteLocalApp is
                        // positive; the upload cache copy is written in addition.
                        if (Db.deviceConfig.DokumenteLocalApp > 0 || !bCloud)
                        {
                            Directory.CreateDirectory(DataDir("dokumentes"));
                            File.WriteAllBytes(DocFile("dokumentes", sFilename), data);
                        }
                        if (bCloud)
                        {
                            Directory.CreateDirectory(DataDir("cloudUploadCache"));
                            File.WriteAllBytes(DocFile("cloudUploadCache", sFilename), data);
                        }
                        if (stamp != null)
                        {
                            Directory.CreateDirectory(DataDir("docStamps"));
                            File.WriteAllBytes(StampFile(AccessKey), stamp);
                        }
                    }
                    // From here the current document belongs to AccessKey and counts as unchanged
                    // and not being edited, so later loads of the same key take the shortcut in
                    // LoadFileLocalDocument.
                    aktAccessKey = AccessKey;
                    bChanged = false;
                    bEditing = false;
                    SaveState();
                    if (!bToQueue)
                    {
                        // The native full text reads the page words of the current document (OCRPage_n.txt).
                        uint nTexte = 0;
                        // A failed full-text update is logged, but the document counts as stored
                        // and the method still returns true.
                        if (!Db.databaseMapper.VolltextAddAktDocument(AccessKey, true, ref nTexte))
                        {
                            Tracer.Error("OpenCVMapper BuildDokumentAndStore VolltextAddAktDocument failed AccessKey:" + AccessKey);
                        }
                        // The inbox entry goes once its document is stored; AddRowFromQueue holds the
                        // DB lock, so the mapper is called directly.
                        if (bUpdate == ImageManager.DocUpdateMode.AblageQueueDoc && !Db.databaseMapper.inQueueRemove(AccessKeyQueue))
                        {
                            Tracer.Error("OpenCVMapper BuildDokumentAndStore inQueueRemove failed AccessKeyQueue:" + AccessKeyQueue);
                        }
                    }
                }
                // Runs after lockDoc is released; WritePDF takes the lock again and, with
                // AccessKey 0, exports the current document, which is now the one just stored.
                if (!bToQueue && Db.deviceConfig.PDFFormatStorePublic != 0)
                {
                    string sDir = Db.PublicPathVellaza();
                    Directory.CreateDirectory(sDir);
                    WritePDF(0, sDir, true, DefaultName(AccessKey), 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper BuildDokumentAndStore " + AccessKey, ex);
            }
        }

        /// <summary>
        /// A new version of a document has a new file name; the older files go, and with a cloud a
        /// .DEL file asks WorkerCloud to delete the cloud copy.
        /// </summary>
        private static void RemoveOldVersions(uint AccessKey, string sFilename, bool bCloud)
        {
            // Files of one document share the hex prefix; e.g. AccessKey 0x1A2B gives "00001A2B_",
            // so "00001A2B_*.DAT" matches every stored version.
            string sPrefix = string.Format("{0:X8}_", AccessKey);
            foreach (string sFolder in new[] { "dokumentes", "cloudUploadCache" })
            {
                if (!Directory.Exists(DataDir(sFolder)))
                {
                    continue;
                }
                // Only the file with the new name survives; every other .DAT file with the prefix
                // in either folder is deleted.
                foreach (string sOld in Directory.GetFiles(DataDir(sFolder), sPrefix + "*.DAT").Where(f => Path.GetFileName(f) != sFilename))
                {
                    File.Delete(sOld);
                    if (bCloud && sFolder == "dokumentes")
                    {
                        // The marker is only written for files deleted from dokumentes; it is
                        // named after the old file with .DEL and contains the old file name.
                        File.WriteAllText(Path.Combine(DataDir("cloudUploadCache"), Path.GetFileNameWithoutExtension(sOld) + ".DEL"), Path.GetFileName(sOld));
                    }
                }
            }
        }

        public String StoreFileLocalDocument(UInt32 AccessKey)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    string sFilename = Db.GetDocFilename(AccessKey);
                    // Returns "" both for an empty document and for a key without a file name; the
                    // container is built from the current document, and AccessKey only chooses the
                    // name.
                    if (aktPages == 0 || string.IsNullOrEmpty(sFilename))
                    {
                        return "";
                    }
                    Directory.CreateDirectory(DataDir("dokumentes"));
                    string sFile = DocFile("dokumentes", sFilename);
                    // Only dokumentes is written; the upload caches, the stamp file and the full
                    // text are left as they are.
                    File.WriteAllBytes(sFile, BuildContainer(DocStampJpeg()));
                    return sFile;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("OpenCVMapper StoreFileLocalDocument " + AccessKey, ex);
                return "";
            }
        }

        /// <summary>
        /// StatusFile bits: local (in dokumentes), upload (waiting in cloudUploadCache), stamp.
        /// </summary>
        public UInt32 ExistsFileLocalDocument(UInt32 AccessKey)
        {
            // The bits combine, e.g. a document in dokumentes with a stamp file gives local|stamp;
            // no lock is taken since only file existence is checked.
            uint rc = 0;
            string sFilename = Db.GetDocFilename(AccessKey);
            if (!string.IsNullOrEmpty(sFilename))
            {
                if (File.Exists(DocFile("dokumentes", sFilename)))
                {
                    rc |= (UInt32)StatusFile.local;
                }
                if (File.Exists(DocFile("cloudUploadCache", sFilename)))
                {
                    rc |= (UInt32)StatusFile.upload;
                }
            }
            // The stamp bit is checked even when the key has no file name, because the stamp file
            // is named by the key alone.
            if (File.Exists(StampFile(AccessKey)))
            {
                rc |= (UInt32)StatusFile.stamp;
            }
            return rc;
        }

        /// <summary>
        /// Writes a document file into dokumentes with its stamp; returns the AccessKey its name
        /// starts with (hex), 0 on failure.
        /// </summary>
        public UInt32 RestoreFileLocalDocument(String sFilename, byte[] data)
        {
            try
            {
                if (data == null || data.Length == 0 || string.IsNullOrEmpty(sFilename))
                {
                    return 0;
                }
                string sName = Path.GetFileName(sFilename);
                // The key is the hex part before the first "_" or "." after leading "Q"s; e.g.
                // "Q00001A2B_3.DAT" gives "00001A2B", which is 6699.
                if (!uint.TryParse(sName.TrimStart('Q').Split('_', '.')[0], System.Globalization.NumberStyles.HexNumber, null, out uint AccessKey))
                {
                    return 0;
                }
                Directory.CreateDirectory(DataDir("dokumentes"));
                // The file keeps its given name, including any Q prefix, and is written before the
                // stamp is read, so a file whose stamp cannot be read stays in dokumentes while 0
                // is returned.
                File.WriteAllBytes(DocFile("dokumentes", sName), data);
                byte[] stamp = StampOfDocData(data);
                if (stamp != null)
                {
                    Directory.CreateDirectory(DataDir("docStamps"));
                    File.WriteAllBytes(StampFile(AccessKey), stamp);
                }
                return AccessKey;
            }
            catch (Exception ex)
            {
                Tracer.LogException("OpenCVMapper RestoreFileLocalDocument " + sFilename, ex);
                return 0;
            }
        }

        public bool LoadFileLocalDocument(UInt32 AccessKey)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    // Shortcut: the requested document is already current and has pages, so no
                    // file is read and the work folder stays as it is.
                    if (AccessKey != 0 && AccessKey == aktAccessKey && aktPages > 0)
                    {
                        return true;
                    }
                    string sFile = LocalDocumentFile(AccessKey);
                    // False when no local copy exists; otherwise the result of loading it into the
                    // work folder.
                    return sFile != null && LoadDocData(AccessKey, File.ReadAllBytes(sFile));
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadFileLocalDocument " + AccessKey, ex);
            }
        }

        /// <summary>
        /// A document from the cloud (or another source) in memory; it is not written locally.
        /// </summary>
        public bool LoadMemoryDocument(UInt32 AccessKey, byte[] data)
        {
            try
            {
                lock (lockDoc)
                {
                    // LoadDocData calls EnsureState itself, so it is not repeated here; the data
                    // is unpacked into WorkDir but no document file is stored.
                    return LoadDocData(AccessKey, data);
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadMemoryDocument " + AccessKey, ex);
            }
        }

        /// <summary>
        /// The current document in memory: a PDF document as its PDF (the PDF converters open it),
        /// an image document as a container.
        /// </summary>
        public bool StoreToMemory(ref byte[] data)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    if (aktPages == 0)
                    {
                        return false;
                    }
                    // A PDF document goes out as its Document.pdf alone, without the OCR text and
                    // stamp that a container would carry; image documents are packed as a full
                    // container.
                    data = aktFormat == ImageManager.DocFormat.PDF ? File.ReadAllBytes(Path.Combine(WorkDir, PdfFile)) : BuildContainer(DocStampJpeg());
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper StoreToMemory", ex);
            }
        }

        public bool LoadFromMemory(byte[] data)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    // The loaded data keeps the key of the document that was current, so the
                    // replacement is stored under the same key.
                    return LoadDocData(aktAccessKey, data);
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadFromMemory", ex);
            }
        }

        /// <summary>
        /// A document file fetched in the background (sFilename, or read from dokumentes when data
        /// is null); it is kept locally unless only the stamp is repaired, and its stamp is written.
        /// The current document is not touched.
        /// </summary>
        public bool BackgroudDocLoaded(Byte[] data, UInt32 AccessKey, String sFilename, ImageManager.enBackgroundDocLoadedMode mode)
        {
            try
            {
                if (data == null)
                {
                    // Only dokumentes and cloudUploadCache are searched, not the queue cache;
                    // dokumentes is checked first.
                    string sFile = new[] { "dokumentes", "cloudUploadCache" }.Select(d => DocFile(d, sFilename)).FirstOrDefault(File.Exists);
                    if (sFile == null)
                    {
                        return Tracer.Error("OpenCVMapper BackgroudDocLoaded Datei fehlt " + sFilename);
                    }
                    data = File.ReadAllBytes(sFile);
                }
                else if (mode != ImageManager.enBackgroundDocLoadedMode.RepairStampOnly)
                {
                    Directory.CreateDirectory(DataDir("dokumentes"));
                    File.WriteAllBytes(DocFile("dokumentes", sFilename), data);
                }
                byte[] stamp = StampOfDocData(data);
                // Unlike RestoreFileLocalDocument, a missing stamp is an error here, since writing
                // the stamp is the point of this call.
                if (stamp == null)
                {
                    return Tracer.Error("OpenCVMapper BackgroudDocLoaded kein Stamp " + sFilename);
                }
                Directory.CreateDirectory(DataDir("docStamps"));
                File.WriteAllBytes(StampFile(AccessKey), stamp);
                return true;
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper BackgroudDocLoaded " + sFilename, ex);
            }
        }

        #region export

        /// <summary>
        /// AccessKey 0 (or the loaded one) means the current document; another stored document is
        /// loaded from its local file first.
        /// </summary>
        private bool EnsureDocument(uint AccessKey)
        {
            // Callers hold lockDoc already; LoadFileLocalDocument locks it again, which works
            // because C# locks are reentrant for the same thread.
            EnsureState();
            if (AccessKey == 0 || AccessKey == aktAccessKey)
            {
                // For the current document only page presence is checked; an empty current
                // document makes every export fail.
                return aktPages > 0;
            }
            // Loading another key replaces the current document, so an export of a stored document
            // leaves that document current afterwards.
            return LoadFileLocalDocument(AccessKey);
        }

        private static string SafeFileName(string sName)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Each character invalid on this platform becomes "_", e.g. "A/B" gives "A_B";
                // trimming comes after, so leading or trailing blanks are removed too.
                sName = sName.Replace(c, '_');
            }
            sName = sName.Trim();
            // Long names are cut to 100 characters, leaving room for the suffixes and extensions
            // that callers add.
            return sName.Length > 100 ? sName.Substring(0, 100) : sName;
        }

        private static string DefaultName(uint AccessKey)
        {
            // A missing subject is treated as empty, and an empty or all-blank name falls back to
            // "Dokument".
            string sName = SafeFileName(Db.GetSubject(AccessKey) ?? "");
            return string.IsNullOrEmpty(sName) ? "Dokument" : sName;
        }

        /// <summary>
        /// The file sName in sPath; without bOverWrite an existing file gets a free "name (n)".
        /// </summary>
        private string OutputFile(string sPath, string sName, bool bOverWrite)
        {
            Directory.CreateDirectory(sPath);
            string sFile = Path.Combine(sPath, sName);
            // Numbering starts at 1 and stops at the first free name, e.g. "Brief.pdf" gives
            // "Brief (1).pdf", then "Brief (2).pdf"; with bOverWrite the loop never runs.
            for (int n = 1; !bOverWrite && File.Exists(sFile); n++)
            {
                sFile = Path.Combine(sPath, string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(sName), n, Path.GetExtension(sName)));
            }
            // Paths are compared case-insensitively and without trailing separators, so "…\Temp\"
            // and "…\temp" both count as LibTempDir and the file is recorded for ClearFileExport.
            if (string.Equals(Path.GetFullPath(sPath).TrimEnd('\\', '/'), Path.GetFullPath(Db.LibTempDir()).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                lock (exportedFiles)
                {
                    exportedFiles.Add(sFile);
                }
            }
            return sFile;
        }

        /// <summary>
        /// Writes the document as sPath/sFilename.pdf (".pdf" is always added, so "A.PDF" becomes
        /// "A.PDF.pdf"); image pages become PDF pages at their resolution, a PDF document is written
        /// as it is. nFormat: all callers pass 0, no other format is defined. Returns the file, "" on failure.
        /// </summary>
        public string WritePDF(UInt32 AccessKey, string sPath, bool bOverWrite, string sFilename, UInt32 nFormat)
        {
            try
            {
                lock (lockDoc)
                {
                    if (!EnsureDocument(AccessKey))
                    {
                        Tracer.Error("OpenCVMapper WritePDF kein Dokument AccessKey:" + AccessKey);
                        return "";
                    }
                    // With no name given, the subject of the current document is used; after
                    // EnsureDocument that is the requested document.
                    string sName = string.IsNullOrEmpty(sFilename) ? DefaultName(aktAccessKey) : sFilename;
                    if (!sName.EndsWith(".pdf"))
                    {
                        sName += ".pdf";
                    }
                    string sFile = OutputFile(sPath, sName, bOverWrite);
                    Tracer.Info(string.Format("OpenCVMapper WritePDF {0} Seiten:{1} Format:{2}", sFile, aktPages, nFormat));
                    if (aktFormat == ImageManager.DocFormat.PDF)
                    {
                        // A PDF document is copied byte for byte; overwriting is allowed here
                        // because OutputFile has already picked the final name.
                        File.Copy(Path.Combine(WorkDir, PdfFile), sFile, true);
                        return sFile;
                    }
                    using (var doc = new PdfDocument())
                    {
                        for (uint nPage = 1; nPage <= aktPages; nPage++)
                        {
                            XImage image = PdfImage(File.ReadAllBytes(PageFile(nPage)));
                            // Images without a scan resolution (screen or camera, 72/96 dpi) are laid out at 200 dpi.
                            double dpi = image.HorizontalResolution >= 100 ? image.HorizontalResolution : 200;
                            // Points are 1/72 inch, e.g. a 2480-pixel-wide page scanned at 300 dpi
                            // gives 2480 × 72 / 300 = 595.2 pt, an A4 width; a 1000-pixel camera
                            // image laid out at 200 dpi gives 360 pt.
                            double width = image.PixelWidth * 72 / dpi, height = image.PixelHeight * 72 / dpi;
                            PdfPage page = doc.AddPage();
                            page.Width = XUnit.FromPoint(width);
                            page.Height = XUnit.FromPoint(height);
                            using (XGraphics gfx = XGraphics.FromPdfPage(page))
                            {
                                // The image fills the whole page, so the page size alone sets its
                                // printed size.
                                gfx.DrawImage(image, 0, 0, width, height);
                            }
                        }
                        doc.Save(sFile);
                    }
                    return sFile;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("OpenCVMapper WritePDF " + sFilename, ex);
                return "";
            }
        }

        /// <summary>
        /// PDFsharp takes baseline JPEGs; a page stored in another JPEG form is encoded anew.
        /// </summary>
        private static XImage PdfImage(byte[] jpeg)
        {
            try
            {
                // First try uses the stored bytes unchanged, so pages PDFsharp accepts are
                // embedded without being encoded again.
                return XImage.FromStream(new MemoryStream(jpeg));
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException leads to decoding and encoding again; other
                // errors reach WritePDF's handler and fail the export.
                return XImage.FromStream(new MemoryStream(EncodeJpeg(DecodeImage(jpeg, 0))));
            }
        }

        /// <summary>
        /// One JPG per page: sFilename.jpg for one page, sFilename_n.jpg for more.
        /// </summary>
        public List<String> WriteJPGs(UInt32 AccessKey, string sPath, string sFilename, bool bOverWrite)
        {
            var files = new List<string>();
            try
            {
                lock (lockDoc)
                {
                    if (!EnsureDocument(AccessKey))
                    {
                        return files;
                    }
                    // The extension is stripped, e.g. "Scan.pdf" with three pages gives
                    // Scan_1.jpg, Scan_2.jpg and Scan_3.jpg.
                    string sName = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(sFilename) ? DefaultName(aktAccessKey) : sFilename);
                    for (uint nPage = 1; nPage <= aktPages; nPage++)
                    {
                        string sImage = PageImageFile(nPage);
                        if (sImage == null)
                        {
                            Tracer.Error("OpenCVMapper WriteJPGs kein Bild Seite " + nPage);
                            // A page without an image file is logged and skipped, so the list can
                            // hold fewer files than the document has pages.
                            continue;
                        }
                        string sFile = OutputFile(sPath, aktPages == 1 ? sName + ".jpg" : string.Format("{0}_{1}.jpg", sName, nPage), bOverWrite);
                        File.Copy(sImage, sFile, true);
                        files.Add(sFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the files written so far are still returned.
                Tracer.LogException("OpenCVMapper WriteJPGs " + sFilename, ex);
            }
            return files;
        }

        /// <summary>
        /// The text of page nPage (-1 all pages) as UTF-8 file sFilepath; when sFilepath is a
        /// folder (or empty: the temp folder) the file in it is named after the document's subject.
        /// Returns the file, "" on failure.
        /// </summary>
        public String WriteTextFile(UInt32 AccessKey, int nPage, string sFilepath)
        {
            try
            {
                lock (lockDoc)
                {
                    if (!EnsureDocument(AccessKey))
                    {
                        return "";
                    }
                    string sFile = sFilepath;
                    // A path that is neither empty nor an existing folder is used as the file path
                    // itself and is not recorded for ClearFileExport.
                    if (string.IsNullOrEmpty(sFilepath) || Directory.Exists(sFilepath))
                    {
                        // In the folder case an existing text file of the same name is overwritten
                        // rather than numbered.
                        sFile = OutputFile(string.IsNullOrEmpty(sFilepath) ? Db.LibTempDir() : sFilepath, DefaultName(aktAccessKey) + ".txt", true);
                    }
                    File.WriteAllText(sFile, GetText(nPage), Encoding.UTF8);
                    return sFile;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("OpenCVMapper WriteTextFile", ex);
                return "";
            }
        }

        /// <summary>
        /// Deletes the files exported into the temp folder (LibTempDir).
        /// </summary>
        public void ClearFileExport(bool bEmptyTempDir)
        {
            lock (exportedFiles)
            {
                foreach (string sFile in exportedFiles)
                {
                    try
                    {
                        File.Delete(sFile);
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogException("OpenCVMapper ClearFileExport " + sFile, ex);
                    }
                }
                // The list is cleared even when some deletes failed, so those files are no longer
                // tracked.
                exportedFiles.Clear();
            }
            if (bEmptyTempDir)
            {
                EmptyTempDir();
            }
        }

        /// <summary>
        /// Deletes the files in the temp folder; the mapper's own work folders in it stay.
        /// </summary>
        public bool EmptyTempDir()
        {
            bool rc = true;
            string sDir = Db.LibTempDir();
            if (!Directory.Exists(sDir))
            {
                return true;
            }
            // GetFiles is not recursive, so subfolders and their contents stay.
            foreach (string sFile in Directory.GetFiles(sDir))
            {
                try
                {
                    File.Delete(sFile);
                }
                catch (Exception ex)
                {
                    // A failed delete stores what Tracer.LogException returns in rc, and the
                    // remaining files are still tried.
                    rc = Tracer.LogException("OpenCVMapper EmptyTempDir " + sFile, ex);
                }
            }
            return rc;
        }

        #endregion

        #region capture templates

        /// <summary>
        /// The capture templates (scanner profiles) are kept in the database folder as
        /// CaptureTemplates.xml; Id 1 is the default profile.
        /// </summary>
        private static string TemplateFile => Path.Combine(DataDir("database"), "CaptureTemplates.xml");

        /// <summary>
        /// Static, so all mapper instances share it; every read-modify-write of the XML file
        /// happens under it.
        /// </summary>
        private static readonly object lockTemplates = new object();

        private static List<CaptureTemplate> ReadTemplates()
        {
            if (!File.Exists(TemplateFile))
            {
                // A missing file means no templates, so the first insert creates Id 1.
                return new List<CaptureTemplate>();
            }
            using (var stream = File.OpenRead(TemplateFile))
            {
                // The file is always read and written as a whole list; no single template is
                // stored separately.
                return (List<CaptureTemplate>)new XmlSerializer(typeof(List<CaptureTemplate>)).Deserialize(stream);
            }
        }

        private static void WriteTemplates(List<CaptureTemplate> templates)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TemplateFile));
            using (var stream = File.Create(TemplateFile))
            {
                new XmlSerializer(typeof(List<CaptureTemplate>)).Serialize(stream, templates);
            }
        }

        public bool GetCaptureTemplate(UInt32 Id, ref CaptureTemplate captureTemplate)
        {
            try
            {
                lock (lockTemplates)
                {
                    CaptureTemplate found = ReadTemplates().FirstOrDefault(t => t.m_Id == Id);
                    if (found == null)
                    {
                        // When the Id is unknown, captureTemplate is left unchanged and false is
                        // returned.
                        return false;
                    }
                    captureTemplate = found;
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper GetCaptureTemplate " + Id, ex);
            }
        }

        public bool UpdateCaptureTemplate(CaptureTemplate captureTemplate)
        {
            try
            {
                lock (lockTemplates)
                {
                    var templates = ReadTemplates();
                    int nIndex = templates.FindIndex(t => t.m_Id == captureTemplate.m_Id);
                    if (nIndex < 0)
                    {
                        // Update never adds; an Id not in the file is an error, and new templates
                        // go through InsertCaptureTemplate.
                        return Tracer.Error("OpenCVMapper UpdateCaptureTemplate unbekannte Id " + captureTemplate.m_Id);
                    }
                    templates[nIndex] = captureTemplate;
                    WriteTemplates(templates);
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper UpdateCaptureTemplate", ex);
            }
        }

        /// <summary>
        /// Adds the template under the next Id (set into m_Id); a template of the same name is
        /// replaced and keeps its Id, so the default profile stays Id 1.
        /// </summary>
        public bool InsertCaptureTemplate(CaptureTemplate captureTemplate)
        {
            try
            {
                lock (lockTemplates)
                {
                    var templates = ReadTemplates();
                    int nIndex = templates.FindIndex(t => t.m_Name == captureTemplate.m_Name);
                    if (nIndex >= 0)
                    {
                        // Matching is by name, and the caller's object takes over the existing Id,
                        // so its own m_Id is overwritten.
                        captureTemplate.m_Id = templates[nIndex].m_Id;
                        templates[nIndex] = captureTemplate;
                    }
                    else
                    {
                        // The next Id is one above the highest, e.g. Ids 1, 2 and 5 give 6; gaps
                        // are not reused.
                        captureTemplate.m_Id = templates.Count == 0 ? 1 : templates.Max(t => t.m_Id) + 1;
                        templates.Add(captureTemplate);
                    }
                    WriteTemplates(templates);
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper InsertCaptureTemplate", ex);
            }
        }

        #endregion
    }
}
