using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LibFunctions
{
    /// <summary>
    /// WebDAV-Cloud (Box, MagentaCLOUD, STRATO HiDrive, WEB.DE, GMX, MyDrive, IONOS HiDrive,
    /// Nextcloud, ownCloud und jeder andere WebDAV-Server). Anmeldung mit Benutzer und Passwort
    /// (Basic) über WebDavLoginPage und InstallLogin; die Adresse tippt der Benutzer ein, bei den
    /// bekannten Anbietern ist sie vorbelegt. Adresse, Benutzer und Passwort stehen wie die Tokens
    /// der anderen Anbieter in der Konfigurationsdatei. Documents, Database und Queue liegen im
    /// Ordner Vellaza unter der Adresse. Die Revision einer Datei ist ihr ETag.
    /// </summary>
    class WebDAV : eAREST
    {
        private const string AppFolder = "Vellaza";
        private const string PropfindBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/><d:getetag/><d:getlastmodified/><d:getcontentlength/></d:prop></d:propfind>";
        private static readonly XNamespace DAV = "DAV:";

        private readonly CloudProvider.ProviderTypes providerType;
        private string sUrl = "";
        private string sPassword = "";
        private Boolean bIgnoreCertificate = false;
        // ETag of the lock file as last read or written by this client (as OneDrive's sLockCTag).
        private string sLockCTag = "";

        /// <summary>
        /// Eine Antwort aus einem PROPFIND (multistatus).
        /// </summary>
        private class DavEntry
        {
            public string Href;
            public Boolean IsCollection;
            public string ETag = "";
            public string LastModified = "";
            public int ContentLength;
        }

        public WebDAV(CloudProvider.ProviderTypes Type) : base()
        {
            providerType = Type;
            sProvider = new CloudProvider(Type).Name();
            // There is no token: refreshToken never has to ask a token endpoint.
            tokenValidUntil = DateTime.MaxValue;
        }

        public override CloudProvider.ProviderTypes ProviderType
        {
            get
            {
                return providerType;
            }
        }

        protected override string configFilename()
        {
            return "eAREST" + providerType.ToString() + ".DAT";
        }

        protected override bool setConfigData()
        {
            // User and password are stored base64 encoded, because the file is written as ASCII.
            AddConfigDataInt(1);
            AddConfigDataString(sUrl);
            AddConfigDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(userName ?? "")));
            AddConfigDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(sPassword)));
            AddConfigDataInt(bIgnoreCertificate ? 1 : 0);
            return true;
        }

        protected override bool readConfigData()
        {
            readConfigDataInt();
            sUrl = readConfigDataString();
            userName = Encoding.UTF8.GetString(Convert.FromBase64String(readConfigDataString()));
            sPassword = Encoding.UTF8.GetString(Convert.FromBase64String(readConfigDataString()));
            bIgnoreCertificate = readConfigDataInt() == 1;
            SetClientEmail();
            return true;
        }

        /// <summary>
        /// Die gespeicherte Adresse, sonst die WebDAV-Adresse des bekannten Anbieters.
        /// </summary>
        public override string sBaseUrl()
        {
            if (!string.IsNullOrEmpty(sUrl))
                return sUrl;
            switch (providerType)
            {
                case CloudProvider.ProviderTypes.Box: return "https://dav.box.com/dav";
                case CloudProvider.ProviderTypes.MagentaCloud: return "https://magentacloud.de/remote.php/webdav";
                case CloudProvider.ProviderTypes.StratoHiDrive: return "https://webdav.hidrive.strato.com";
                case CloudProvider.ProviderTypes.WebDE: return "https://webdav.smartdrive.web.de";
                case CloudProvider.ProviderTypes.GMX: return "https://webdav.mc.gmx.net";
                case CloudProvider.ProviderTypes.MyDrive: return "https://webdav.mydrive.ch";
                case CloudProvider.ProviderTypes.ionosHiDrive: return "https://webdav.hidrive.ionos.com";
            }
            return "";
        }

        private void SetClientEmail()
        {
            // The sign-in name of these services is the mail address where it contains an '@'.
            ClientEmail = (userName != null && userName.Contains("@")) ? userName : "";
        }

        /// <summary>
        /// Anmeldung aus WebDavLoginPage. Prüft Adresse und Zugangsdaten, speichert sie und legt
        /// bei bInstall wie Install die Ordner und die Lockdatei an.
        /// </summary>
        public override async Task<Boolean> InstallLogin(string User, string Password, string sUserUrl, Boolean bIgnoreCertifikate, Vellaza.ProgressDialog pd, Boolean bInstall = true)
        {
            ResetLastError();
            string sNewUrl = string.IsNullOrWhiteSpace(sUserUrl) ? sBaseUrl() : sUserUrl.Trim();
            sNewUrl = sNewUrl.TrimEnd('/');
            Uri uri;
            // The progress window (shown by WebDavLoginPage before this call) is hidden on every way out.
            if (!Uri.TryCreate(sNewUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                if (pd != null) await pd.Hide();
                return SetLastError(enError.UngueltigeDaten, $"Die Adresse {sNewUrl} ist ungültig", "InstallLogin");
            }

            sUrl = sNewUrl;
            userName = User;
            sPassword = Password;
            bIgnoreCertificate = bIgnoreCertifikate;
            SetClientEmail();
            WriteInfo("InstallLogin", $"{sProvider} {sUrl} User:{userName}");

            if (pd != null)
            {
                pd.Show();
                pd.updateText("Cloudverbindung einrichten ...");
            }
            // Address and credentials are checked before anything is stored.
            if (!await CheckCloudConnect())
            {
                if (pd != null) await pd.Hide();
                return false;
            }
            writeConfig();

            Boolean rc = true;
            if (bInstall)
            {
                rc = await InitStorage(User, ClientEmail, User, Password);
            }
            else
            {
                await checkFolders();
                Tracer.Info($"InstallLogin neue Zugangsdaten erfolgreich gespeichert. {sProvider}");
            }
            if (pd != null) await pd.Hide();
            return rc;
        }

        /// <summary>
        /// Basic authentication has no token to renew.
        /// </summary>
        protected override async Task<Boolean> refreshToken(Boolean ForceRefresh = false)
        {
            return true;
        }

        /// <summary>
        /// Erreichbarkeit und Zugangsdaten: PROPFIND auf die Adresse.
        /// </summary>
        public override async Task<Boolean> CheckCloudConnect()
        {
            ResetLastError();
            return await Propfind("", "0", "CheckCloudConnect", true, true) != null;
        }

        public override async Task<string> userinfoLesen()
        {
            if (await CheckCloudConnect())
                return userName;
            return LastError;
        }

        /// <summary>
        /// A 404 on PROPFIND means the file is missing, as a 404 on GET does; 507 means the storage
        /// is full.
        /// </summary>
        protected override Boolean SetLastErrorMapper(string sMethode, HttpStatusCode statusCode, string sError, string Function, string sTechnicalDetails, string sStatusDescription, Boolean NoLogNotFound = false)
        {
            if (statusCode == HttpStatusCode.NotFound && sMethode.Equals("PROPFIND", StringComparison.OrdinalIgnoreCase))
                return SetLastError(enError.NoDataFound, sError, Function, sTechnicalDetails, NoLogNotFound);
            if (statusCode == HttpStatusCode.InsufficientStorage)
                return SetLastError(enError.NoSpace, sError, Function, sTechnicalDetails, NoLogNotFound);
            return base.SetLastErrorMapper(sMethode, statusCode, sError, Function, sTechnicalDetails, sStatusDescription, NoLogNotFound);
        }

        public override async Task<Boolean> checkFolders()
        {
            ResetLastError();
            List<DavEntry> entries = await Propfind("/", "1", "checkFolders", false);
            if (entries != null)
            {
                string[] aFolders = entries.Where(e => e.IsCollection).Select(e => EntryName(e.Href)).ToArray();
                if (aFolders.Contains(Folders.Documents.ToString()) && aFolders.Contains(Folders.Database.ToString()) && aFolders.Contains(Folders.Queue.ToString()))
                    return true;
            }
            // Not all folders are there (or the request failed): Install and InstallLogin create them.
            if (LastErrorId != enError.NoError)
                return false;
            return SetLastError(enError.CloudNewInstalled, "", "checkFolders");
        }

        public override async Task<Boolean> createFolders()
        {
            // The app folder first, then Documents, Database and Queue inside it.
            await createFolder("");
            return await base.createFolders();
        }

        public override async Task<Boolean> createFolder(string Folder)
        {
            WriteInfo("createFolder " + Folder);
            try
            {
                HttpWebRequest request = CreateRequest("MKCOL", string.IsNullOrEmpty(Folder) ? "/" : "/" + Folder + "/");
                using (WebResponse response = await request.GetResponseAsync())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                // 405 Method Not Allowed: the folder exists already.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.MethodNotAllowed)
                    return true;
                return await ErrorHandler(ex, "createFolder");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("createFolder ", ex);
            }
        }

        public override async Task<Boolean> fileInfo(KnownFiles File, Folders folder = Folders.Documents, string fileName = "", Boolean LogNotFoundError = true)
        {
            ResetLastError();
            AktFileInfo.Reset();
            string sPath = BuildPath(File, folder, fileName);
            List<DavEntry> entries = await Propfind(sPath, "0", "fileInfo", LogNotFoundError);
            if (entries == null)
                return false;
            if (entries.Count == 0 || entries[0].IsCollection)
                return SetLastError(enError.UngueltigeDaten, $"{sPath} ist keine Datei", "fileInfo");
            SetFileInfo(sPath, entries[0].ETag, entries[0].LastModified);
            return true;
        }

        public override async Task<Boolean> uploadFile(byte[] data, KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            return await PutFile(data, File, folder, fileName, "");
        }

        /// <summary>
        /// PUT; with sIfMatch only if the file still has this ETag (else 412, ETagWrong). Known files
        /// are read back afterwards, so AktFileInfo carries the same revision a later fileInfo
        /// returns.
        /// </summary>
        private async Task<Boolean> PutFile(byte[] data, KnownFiles File, Folders folder, string fileName, string sIfMatch)
        {
            ResetLastError();
            AktFileInfo.Reset();
            string sPath = BuildPath(File, folder, fileName);
            WriteInfo("uploadFile " + data.Length.ToString() + " bytes " + sPath);
            try
            {
                HttpWebRequest request = CreateRequest("PUT", sPath);
                request.ContentType = "application/octet-stream";
                request.ContentLength = data.Length;
                if (!string.IsNullOrEmpty(sIfMatch))
                    request.Headers.Add("If-Match", sIfMatch);
                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(data, 0, data.Length);
                }
                using (WebResponse response = await request.GetResponseAsync())
                {
                    SetFileInfo(sPath, response.Headers["ETag"], response.Headers["Last-Modified"]);
                }
            }
            catch (WebException ex)
            {
                return await ErrorHandler(ex, "uploadFile");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("uploadFile " + sPath, ex);
            }
            if (File != KnownFiles.ByFilename)
                return await fileInfo(File, folder, fileName, true);
            return true;
        }

        public override async Task<byte[]> downloadFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            ResetLastError();
            AktFileInfo.Reset();
            string sPath = BuildPath(File, folder, fileName);
            WriteInfo("downloadFile " + sPath);
            try
            {
                HttpWebRequest request = CreateRequest("GET", sPath);
                using (WebResponse response = await request.GetResponseAsync())
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream memStrm = new MemoryStream())
                {
                    await stream.CopyToAsync(memStrm);
                    // A size that differs from Content-Length gives null and not partial data.
                    if (response.ContentLength >= 0 && memStrm.Length != response.ContentLength)
                    {
                        WriteError($"downloadFile finish Error Size totalBytesRead:{memStrm.Length} Filesize:{response.ContentLength}");
                        return null;
                    }
                    SetFileInfo(sPath, response.Headers["ETag"], response.Headers["Last-Modified"]);
                    WriteInfo($"downloadFile finish {sPath} Read {memStrm.Length} Bytes");
                    return memStrm.ToArray();
                }
            }
            catch (WebException ex)
            {
                await ErrorHandler(ex, "downloadFile");
            }
            catch (Exception ex)
            {
                SetLastError(enError.UnknownException, "downloadFile", "downloadFile", ex.Message);
            }
            return null;
        }

        public override async Task<Boolean> moveFile(KnownFiles file, KnownFiles newFile, Folders folder = Folders.Documents, Folders newFolder = Folders.Documents, string fileName = "", string newFileName = "")
        {
            ResetLastError();
            AktFileInfo.Reset();
            string filePath = BuildPath(file, folder, fileName);
            string newFilePath = BuildPath(newFile, newFolder, newFileName);
            WriteInfo("moveFile " + filePath + "->" + newFilePath);
            try
            {
                HttpWebRequest request = CreateRequest("MOVE", filePath);
                request.Headers.Add("Destination", DavUrl(newFilePath));
                request.Headers.Add("Overwrite", "T");
                using (WebResponse response = await request.GetResponseAsync())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                return await ErrorHandler(ex, "moveFile");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("moveFile ", ex);
            }
        }

        public override async Task<Boolean> deleteFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            ResetLastError();
            AktFileInfo.Reset();
            string sPath = BuildPath(File, folder, fileName);
            WriteInfo("deleteFile " + sPath);
            try
            {
                HttpWebRequest request = CreateRequest("DELETE", sPath);
                using (WebResponse response = await request.GetResponseAsync())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                Boolean bOK = await ErrorHandler(ex, "deleteFile");
                // Deleting a file that is already gone counts as success.
                if (!bOK && LastErrorId == enError.NoDataFound)
                    return true;
                return bOK;
            }
            catch (Exception ex)
            {
                return Tracer.LogException("deleteFile ", ex);
            }
        }

        public override async Task<List<FileListItem>> FilesInFolder(Folders folder = Folders.Documents)
        {
            WriteInfo("FilesInFolder " + BuildPathTrace(KnownFiles.ByFilename, folder));
            List<DavEntry> entries = await Propfind("/" + folder.ToString() + "/", "1", "FilesInFolder", false);
            if (entries == null)
                return null;
            List<FileListItem> liFiles = new List<FileListItem>();
            foreach (DavEntry entry in entries.Where(e => !e.IsCollection))
            {
                FileListItem item = new FileListItem(EntryName(entry.Href));
                item.LastAccess = ParseDate(entry.LastModified);
                item.FileSize = entry.ContentLength;
                liFiles.Add(item);
            }
            return liFiles;
        }

        /// <summary>
        /// Merkt sich den ETag der gelesenen Lockdatei für das nächste WriteLockFile.
        /// </summary>
        public override async Task<byte[]> ReadLockFile(Boolean bAutoUnlock)
        {
            byte[] data = await base.ReadLockFile(bAutoUnlock);
            sLockCTag = AktFileInfo.FileRevision;
            return data;
        }

        /// <summary>
        /// Schreibt die Lockdatei nur, wenn sie seit dem letzten Lesen oder eigenen Schreiben
        /// (sLockCTag) unverändert ist; sonst VersionError. sRevisionRead ist beim Freigeben
        /// (DeleteLockFile) die Revision vor dem eigenen Schreiben und wird deshalb nicht benutzt.
        /// </summary>
        public override async Task<CloudLockReturn> WriteLockFile(string sData, string sRevisionRead, Boolean bCreate = false)
        {
            // A weak ETag never matches If-Match, so only a strong one is sent.
            string sIfMatch = !sLockCTag.StartsWith("W/") ? sLockCTag : "";
            if (await PutFile(Encoding.UTF8.GetBytes(sData), KnownFiles.LockFile, Folders.Documents, "", sIfMatch))
            {
                sLockCTag = AktFileInfo.FileRevision;
                return CloudLockReturn.NoError;
            }
            if (LastErrorId == enError.ETagWrong)
                return CloudLockReturn.VersionError;
            return CloudLockReturn.TechnicalError;
        }

        #region WebDAV requests

        /// <summary>
        /// Full address of a path below the app folder; each path segment is escaped.
        /// </summary>
        private string DavUrl(string sPath)
        {
            string sEscaped = string.Join("/", sPath.Split('/').Select(s => Uri.EscapeDataString(s)));
            return sUrl + "/" + AppFolder + sEscaped;
        }

        private HttpWebRequest CreateRequest(string sMethod, string sPath, Boolean bAppFolder = true)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(bAppFolder ? DavUrl(sPath) : sUrl + "/");
            request.Method = sMethod;
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + sPassword)));
            if (bIgnoreCertificate)
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            return request;
        }

        /// <summary>
        /// PROPFIND with Depth 0 or 1. Returns null on error (LastError is set, a 404 only when
        /// LogNotFoundError). bBaseUrl asks the address itself instead of the app folder.
        /// </summary>
        private async Task<List<DavEntry>> Propfind(string sPath, string sDepth, string sFunction, Boolean LogNotFoundError, Boolean bBaseUrl = false)
        {
            try
            {
                HttpWebRequest request = CreateRequest("PROPFIND", sPath, !bBaseUrl);
                request.Headers.Add("Depth", sDepth);
                request.ContentType = "application/xml; charset=utf-8";
                byte[] bodyBytes = Encoding.UTF8.GetBytes(PropfindBody);
                request.ContentLength = bodyBytes.Length;
                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                }
                string sResponse;
                using (WebResponse response = await request.GetResponseAsync())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    sResponse = await reader.ReadToEndAsync();
                }
                return ReadMultistatus(sResponse);
            }
            catch (WebException ex)
            {
                await ErrorHandler(ex, sFunction, LogNotFoundError);
            }
            catch (Exception ex)
            {
                SetLastError(enError.UngueltigeDaten, "Der Server liefert ungültige Daten", sFunction, ex.Message);
            }
            return null;
        }

        private List<DavEntry> ReadMultistatus(string sResponse)
        {
            List<DavEntry> entries = new List<DavEntry>();
            XDocument doc = XDocument.Parse(sResponse);
            foreach (XElement response in doc.Descendants(DAV + "response"))
            {
                DavEntry entry = new DavEntry();
                entry.Href = (string)response.Element(DAV + "href") ?? "";
                // Only the properties of the propstat with status 200 are valid.
                foreach (XElement propstat in response.Elements(DAV + "propstat"))
                {
                    string sStatus = (string)propstat.Element(DAV + "status") ?? "";
                    XElement prop = propstat.Element(DAV + "prop");
                    if (prop == null || !sStatus.Contains(" 200"))
                        continue;
                    XElement resourcetype = prop.Element(DAV + "resourcetype");
                    if (resourcetype != null && resourcetype.Element(DAV + "collection") != null)
                        entry.IsCollection = true;
                    entry.ETag = (string)prop.Element(DAV + "getetag") ?? entry.ETag;
                    entry.LastModified = (string)prop.Element(DAV + "getlastmodified") ?? entry.LastModified;
                    int.TryParse((string)prop.Element(DAV + "getcontentlength"), out entry.ContentLength);
                }
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Last segment of an href, unescaped: "/dav/Vellaza/Documents/a%20b.pdf" gives "a b.pdf".
        /// </summary>
        private static string EntryName(string sHref)
        {
            string sPath = sHref.TrimEnd('/');
            return Uri.UnescapeDataString(sPath.Substring(sPath.LastIndexOf('/') + 1));
        }

        private static DateTime ParseDate(string sDate)
        {
            DateTime result;
            if (DateTime.TryParse(sDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return DateTime.MinValue;
        }

        /// <summary>
        /// The path is the file id, the ETag its revision.
        /// </summary>
        private void SetFileInfo(string sPath, string sETag, string sLastModified)
        {
            AktFileInfo.FileId = sPath;
            AktFileInfo.FileRevision = sETag ?? "";
            AktFileInfo.sLastUpdate = sLastModified ?? "";
            AktFileInfo.LastUpdate = ParseDate(AktFileInfo.sLastUpdate);
        }

        #endregion
    }
}
