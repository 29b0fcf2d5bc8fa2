/*
 * Maps file storage onto CloudKit web services: each file is a record of one record type, with its
 * filename and folder held as fields and its content held as an asset. fileInfo finds a record by
 * filename, and ReadAktFileInfo copies that record's id, change tag, modification time and
 * download URL into shared state. downloadFile, moveFile and deleteFile then use that state, so a
 * lookup must come before each of those requests. uploadFile gets an upload token, posts the bytes
 * and then creates the record. A single LogFile record acts as a lock: WriteLockFile writes it and
 * ReadLockFileRecord reads it back, while DownLoadData copies whole cloud folders to local disk.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Linq;

namespace LibFunctions
{
    /// <summary>
    /// Every request URL carries authCode as the web auth token, so authCode must be set and
    /// URL-escaped before any record call, as DownLoadData does. CheckCloudConnect, readToken and
    /// createFolder report success without contacting the service.
    /// </summary>
    class eARESTiCloud : eAREST
    {
        /// <summary>
        /// Download URL of the record that ReadAktFileInfo read most recently. downloadFile relies
        /// on fileInfo having refreshed it just before its GET, and any later lookup or listing
        /// overwrites it.
        /// </summary>
        String AktDownloadUrl = "";
        /// <summary>
        /// Lock text shared by the lock methods. ReadLockFileRecord stores the LogInfo value here,
        /// but WriteLockFile stores the recordName from its response, so the content depends on
        /// which of the two ran last. ReadLockFile returns it as bytes.
        /// </summary>
        String sLockValue;

        /// <summary>
        /// Sets the provider name and client values for the base class, plus the public-database
        /// users/caller endpoint. userinfoLesen appends authCode to that endpoint as the web auth
        /// token.
        /// </summary>
        public eARESTiCloud()
        {
            sProvider = "iCloud";
            sLockValue = "";

            //iCloud
            client_secret = "YOUR_CLIENT_SECRET";
            client_id = "YOUR_CLOUDKIT_API_TOKEN";
            userinfoEndpoint = "https://api.apple-cloudkit.com/database/1/iCloud.Vellaza/production/public/users/caller?ckAPIToken=YOUR_CLOUDKIT_API_TOKEN&ckWebAuthToken=";
        }


        public override CloudProvider.ProviderTypes ProviderType { get { return CloudProvider.ProviderTypes.iCloud; } }

        protected override String configFilename()
        {
            return "iCloud.DAT";
        }

        /// <summary>
        /// Writes the persisted values in a fixed order, led by format version 1. readConfigData
        /// reads them back by position in the same order and types, so a new value has to be
        /// appended in both methods at the same place.
        /// </summary>
        protected override bool setConfigData()
        {
            AddConfigDataInt(1);
            AddConfigDataDateTime(tokenValidUntil);
            AddConfigDataString(authCode);
            AddConfigDataString(access_token);
            AddConfigDataString(refresh_token);

            return true;
        }

        protected override bool readConfigData()
        {
            // The version number is read and discarded; it must still be consumed so the following
            // reads line up with what setConfigData wrote.
            readConfigDataInt(); // CurrentConfigVersion
            tokenValidUntil = readConfigDataDateTime();
            authCode = readConfigDataString();
            access_token = readConfigDataString();
            refresh_token = readConfigDataString();

            return true;
        }

        /// <summary>
        /// Builds a private-database endpoint: sFunctionPart becomes the path segment, for example
        /// "records/query", and authCode is appended unchanged as the ckWebAuthToken query value,
        /// so it must already be escaped.
        /// </summary>
        protected String BuildURL(String sFunctionPart)
        {
            string sURL = String.Format("https://api.apple-cloudkit.com/database/1/iCloud.Vellaza/production/private/{0}?ckAPIToken=YOUR_CLOUDKIT_API_TOKEN&ckWebAuthToken={1}"
                                                    ,sFunctionPart,authCode);
            return sURL;
        }

        /// <summary>
        /// Sends a plain GET and returns the response body, logging each response header on its own
        /// line. A WebException that carries a response is treated as a redirect answer: its body
        /// is parsed as JSON and the redirectURL value is returned. If that parse fails, or any
        /// other exception occurs, the result is an empty string.
        /// </summary>
        public String SendTokenRequest(String sURL)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(sURL);
                request.Method = "GET";
                var response = request.GetResponse();

                for (int i = 0; i < response.Headers.Count; i++)
                    Tracer.Info(String.Format("    Header Name:{0}, Header value :{1}", response.Headers.Keys[i], response.Headers[i]));

                using (var responseReader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var sData = responseReader.ReadToEnd();
                    return sData;
                }
                
            }
            catch (WebException ex)
            {
                // Only an HTTP error that came with a response is examined; a failure without one
                // falls through to the empty-string result.
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (var reader = new System.IO.StreamReader(errorResponse.GetResponseStream()))
                    {

                        try
                        {
                            // The raw error body is kept in ErrorTextBlock before parsing, so it
                            // stays available even when the JSON parse throws.
                            ErrorTextBlock = reader.ReadToEnd();
                            JsonBase retData = new JsonBase();
                            retData.Read(ErrorTextBlock);
                            return retData.root.GetValueString("redirectURL", false);
                        }
                        catch (Exception iex)
                        {
                            Tracer.LogException("iCloud authorizationRequest reader.ReadToEndAsync() failed", iex);
                            ErrorTextBlock = iex?.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("iCloud authorizationRequest failed", ex);
            }
            return "";
        }

        /// <summary>
        /// Public entry to the protected authorizationRequest, returning its URL unchanged.
        /// </summary>
        public String SupportAuthorizationRequest()
        {
            return authorizationRequest();
        }

        /// <summary>
        /// Copies the Database and Documents listings into sPath\iCloud\Database and
        /// sPath\iCloud\dokumentes. A failed listing returns false, and any files already written
        /// stay on disk. A failed single download or an unusable file name is logged to checkerLog
        /// and skipped, so true means both listings succeeded, not that every file arrived.
        /// Progress text goes to the TextBlock, so callers must run this where that control may be
        /// updated.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DownLoadData(String authToken, String sPath, TextBlock textblock, DatabaseManager.CheckerLog checkerLog)
        {
            Tracer.Info(String.Format("DownLoadData {0}", sPath));

            // The token becomes authCode, escaped for a query string: "ab+c/d=" turns into
            // "ab%2Bc%2Fd%3D". Only these three characters are replaced, and BuildURL appends the
            // result verbatim to every request.
            authCode = authToken;
            authCode = authCode.Replace("+", "%2B");
            authCode = authCode.Replace("/", "%2F");
            authCode = authCode.Replace("=", "%3D");

            textblock.Text = "Database Dir lesen";
            Tracer.Info(textblock.Text);
            // The listing also overwrites AktDownloadUrl and AktFileInfo for each record it
            // parses. downloadFile looks every file up again, so those leftovers do not affect the
            // downloads here.
            List<FileListItem> FileList = await FilesInFolder(Folders.Database);
            if (FileList == null)
                return false;

            String iCloudPathName = System.IO.Path.Combine(sPath, "iCloud");
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // the same tree and overwrite files with the same name.
            System.IO.Directory.CreateDirectory(iCloudPathName);

            String pathName = System.IO.Path.Combine(iCloudPathName, "Database");
            System.IO.Directory.CreateDirectory(pathName);

            int nFiles = FileList.Count;
            int nFile = 1;
            checkerLog.Info(String.Format("{0} Database Files found.", FileList.Count));

            // The MainDB.dat entries are counted first because the renaming below depends on the
            // total. A single copy keeps its name; with two or more, every copy is renamed by its
            // timestamp.
            int CountMainDBFiles = 0;
            foreach (FileListItem fileInList in FileList)
            {
                if (fileInList.Filename.Equals("MainDB.dat", StringComparison.OrdinalIgnoreCase))
                    CountMainDBFiles++;
            }

            foreach (FileListItem file in FileList)
            {
                // nFile++ yields the current 1-based position and then advances, giving "1 von 3",
                // "2 von 3", "3 von 3" for three files.
                textblock.Text = String.Format("Database Files laden. {0} von {1} {2}", nFile++, nFiles, file.Filename);
                Tracer.Info(textblock.Text);
                byte[] buffer = await downloadFile(KnownFiles.ByFilename, Folders.Database, file.Filename);
                if (buffer == null)
                {
                    checkerLog.Info(String.Format("{0} skipped, download failed.", file.Filename));
                    continue;
                }
                checkerLog.Info(String.Format("{0} LastAccess:{1} Size:{2}", file.Filename, file.LastAccess.ToString(),buffer.Length));
                // LocalTargetPath returns null when the name would resolve outside pathName; such
                // entries are caught by the null check below and skipped instead of written.
                String outFileName = LocalTargetPath(pathName, file.Filename);
                // With several MainDB.dat records, each is written as MainDB_ followed by its
                // LastAccess in yyyyMMddHHmmss form, so copies modified in different seconds end
                // up side by side.
                if (file.Filename.Equals("MainDB.dat", StringComparison.OrdinalIgnoreCase) && CountMainDBFiles>1)
                    outFileName = LocalTargetPath(pathName, String.Format("MainDB_{0}.dat", file.LastAccess.ToString("yyyyMMddHHmmss")));

                if (outFileName == null)
                {
                    checkerLog.Info(String.Format("{0} skipped, invalid file name.", file.Filename));
                    continue;
                }

                System.IO.File.WriteAllBytes(outFileName, buffer);
            }

            textblock.Text = "Documents Dir lesen";
            Tracer.Info(textblock.Text);
            // Same flow for the Documents listing, without the MainDB renaming.
            FileList = await FilesInFolder(Folders.Documents);
            if (FileList == null)
                return false;

            pathName = System.IO.Path.Combine(iCloudPathName, "dokumentes");
            System.IO.Directory.CreateDirectory(pathName);

            nFiles = FileList.Count;
            nFile = 1;
            checkerLog.Info(String.Format("{0} Documents Files found.", FileList.Count));

            foreach (FileListItem file in FileList)
            {
                textblock.Text = String.Format("Documents Files laden. {0} von {1} {2}", nFile++, nFiles, file.Filename);
                Tracer.Info(textblock.Text);
                // downloadFile finds the record through fileInfo, whose query filters on filename
                // only, so the record is located by name whatever folder value is passed.
                byte[] buffer = await downloadFile(KnownFiles.ByFilename, Folders.Database, file.Filename);
                if (buffer == null)
                {
                    checkerLog.Info(String.Format("{0} skipped, download failed.", file.Filename));
                    continue;
                }
                checkerLog.Info(String.Format("{0} LastAccess:{1} Size:{2}", file.Filename, file.LastAccess.ToString(), buffer.Length));
                String outFileName = LocalTargetPath(pathName, file.Filename);
                if (outFileName == null)
                {
                    checkerLog.Info(String.Format("{0} skipped, invalid file name.", file.Filename));
                    continue;
                }
                System.IO.File.WriteAllBytes(outFileName, buffer);
            }

            return true;
        }

        /// <summary>
        /// Resolves fileName under baseFolder and returns the full path only if it stays inside
        /// that folder, comparing without regard to case. The separator is appended first so the
        /// prefix test covers whole folder names: base C:\x\Database\ rejects C:\x\Database2\a. A
        /// name like ..\a resolves to C:\x\a and yields null. A rooted name also yields null,
        /// because Path.Combine then returns the rooted name itself.
        /// </summary>
        private static String LocalTargetPath(String baseFolder, String fileName)
        {
            String basePath = System.IO.Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                basePath += System.IO.Path.DirectorySeparatorChar;
            String fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, fileName));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// Queries users/current without a web auth token. The handled outcome is an HTTP error
        /// whose JSON body carries redirectURL, and that value is returned. A successful response
        /// is read and discarded; that case, like any failure, ends by returning the users/current
        /// request URL itself.
        /// </summary>
        protected override String authorizationRequest()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("https://api.apple-cloudkit.com/database/1/iCloud.Vellaza/production/private/users/current?ckAPIToken=YOUR_CLOUDKIT_API_TOKEN");
                request.Method = "GET";
                var response = request.GetResponse();

                using (var responseReader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var sData = responseReader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (var reader = new System.IO.StreamReader(errorResponse.GetResponseStream()))
                    {

                        try
                        {
                            ErrorTextBlock = reader.ReadToEnd();
                            JsonBase retData = new JsonBase();
                            retData.Read(ErrorTextBlock);
                            return retData.root.GetValueString("redirectURL", false);
                        }
                        catch (Exception iex)
                        {
                            Tracer.LogException("iCloud authorizationRequest reader.ReadToEndAsync() failed", iex);
                            ErrorTextBlock = iex?.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("iCloud authorizationRequest failed", ex);
            }
            String sURL = "https://api.apple-cloudkit.com/database/1/iCloud.Vellaza/production/private/users/current?ckAPIToken=YOUR_CLOUDKIT_API_TOKEN";
            return sURL;
        }

        /// <summary>
        /// Reports a connection without contacting the service, so problems only show up when a
        /// later request fails.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> CheckCloudConnect()
        {
            // iCloud soll immer connected sein.
            return true;
        }
        

        /// <summary>
        /// No token is fetched here; requests use whatever authCode holds, set by DownLoadData or
        /// restored by readConfigData.
        /// </summary>
        protected override async System.Threading.Tasks.Task<bool> readToken()
        {
            return true;
        }


        /// <summary>
        /// Lists the records whose folder field equals the enum name of folder (Folders.Documents
        /// filters on "Documents"), asking only for the filename field. Each record becomes a
        /// FileListItem with its filename, its size and its modification time. Records without
        /// fields or filename are skipped after an error is recorded. Any exception yields null,
        /// which DownLoadData treats as failure; an empty list means the query succeeded with no
        /// matches.
        /// </summary>
        public override async System.Threading.Tasks.Task<List<FileListItem>> FilesInFolder(Folders folder = Folders.Documents)
        {
            List<FileListItem> Files = new List<FileListItem>();
            HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/query"));
            try
            {
                Request.Method = "POST";
                Request.ContentType = "application/json";
                ResetRequestParameter();

                // The JSON body is assembled from fragments across these calls. Braces, brackets
                // and commas have to balance over the whole sequence, so a field added here needs
                // its separator supplied by the fragment before it.
                AddRequestParameterJsonValue("{\"query\":{");
                AddRequestParameterJsonValue(JsonParaValue("recordType", "Vellaza", ","));
                AddRequestParameterJsonValue("\"filterBy\":[{");
                AddRequestParameterJsonValue(JsonParaValue("fieldName", "folder", ","));
                AddRequestParameterJsonValue(JsonParaValue("comparator", "EQUALS", ","));
                AddRequestParameterJsonValue("\"fieldValue\":");
                AddRequestParameterJsonValue(JsonParaValueGeklammert ("value", folder.ToString()));
                AddRequestParameterJsonValue("}],");
                AddRequestParameterJsonValue("\"desiredKeys\":[\"filename\"]");
                AddRequestParameterJsonValue("}}");

                // ContentLength must equal the encoded byte count. Encoding.ASCII writes one byte
                // per character and replaces any non-ASCII character with '?'.
                byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;

                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse userinfoResponse = await Request.GetResponseAsync();
                using (System.IO.StreamReader userinfoResponseReader = new System.IO.StreamReader(userinfoResponse.GetResponseStream()))
                {
                    var sData = await userinfoResponseReader.ReadToEndAsync();

                    JsonBase retData = new JsonBase();
                    retData.Read(sData);

                    // ReadAktFileInfo runs for each record to obtain its timestamp, so after the
                    // loop AktFileInfo and AktDownloadUrl describe the last record in the result.
                    foreach (JsonBase.JsonItem item in retData.root.GetValue("records").Items)
                    {
                        ReadAktFileInfo(item);

                        JsonBase.JsonItem fields = item.GetValue("fields");
                        if (fields != null)
                        {
                            JsonBase.JsonItem filename = fields.GetValue("filename");
                            if (filename != null)
                            {
                                FileListItem elem = new FileListItem(filename.GetValueString("value", false));
                                // If the size is missing or not an integer, TryParse writes 0, so
                                // FileSize is 0 for such records.
                                Int32.TryParse(item.GetValueString("size", true), out elem.FileSize);
                                elem.LastAccess = AktFileInfo.LastUpdate;
                                Files.Add(elem);
                            }
                            else
                                SetLastError(enError.UngueltigeDaten, "filename nicht gefunden", "FilesInFolder", sData);
                        }
                        else
                            SetLastError(enError.UngueltigeDaten, "fields nicht gefunden", "FilesInFolder", sData);
                    }
                    userinfoResponse.Close();
                    return Files;
                }
            }
            catch (WebException wex)
            {
                await ErrorHandler(wex, "FilesInFolder");
            }
            catch (Exception ex)
            {
                Tracer.LogException("FilesInFolder ", ex);
            }
            return null;
        }


        /// <summary>
        /// Folders here are only the folder field on each record, so there is nothing to create;
        /// the call logs and succeeds.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> createFolder(String Folder)
        {
            // Gibt es bei iCloud nicht
            WriteInfo("createFolder " + Folder);
            return true;
        }

        /// <summary>
        /// Downloads one file's content. For a known file, the name comes from KnownFileName and
        /// the folder is forced to Database. fileInfo must find the record first because it fills
        /// AktDownloadUrl; the asset URL is then fetched with a plain GET. Returns null when the
        /// record is missing, on any exception, or when the byte count differs from the
        /// Content-Length.
        /// </summary>
        public override async System.Threading.Tasks.Task<byte[]> downloadFile(KnownFiles file, Folders folder = Folders.Documents, string fileName = "")
        {
            ResetLastError();
            WriteInfo("downloadFile " + BuildPathTrace(file, folder, fileName));

            AktFileInfo.Reset();
            if (file != eAREST.KnownFiles.ByFilename)
            {
                fileName = KnownFileName(file);
                folder = Folders.Database;
            }

            if (await fileInfo(file, folder, fileName) == false)
            {
                SetLastError(enError.NoDataFound, "downloadFile " + BuildPathTrace(file, folder, fileName), "downloadFile");
                return null;
            }

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(AktDownloadUrl);
                webRequest.Method = "GET";

                WebResponse web = await webRequest.GetResponseAsync();
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (System.IO.Stream responseStream = web.GetResponseStream())
                    {
                        // Reads in 4096-byte chunks into the MemoryStream. The counter is tested
                        // before it is incremented, so progress is logged once per 501 chunks,
                        // about every 2 MB (501 × 4096 = 2,052,096 bytes).
                        byte[] Buffer = new byte[4096];
                        int totalBytesRead = 0;
                        int BytesRead = 0;
                        int nCountDebug = 0;

                        while ((BytesRead = responseStream.Read(Buffer, 0, Buffer.Length)) > 0)
                        {
                            totalBytesRead += BytesRead;
                            ms.Write(Buffer, 0, BytesRead);

                            if (nCountDebug++ >= 500)
                            {
                                WriteInfo(String.Format("downloadFile BlockSize {0} ReadBytes {1} of {2}", BytesRead, totalBytesRead, web.ContentLength));
                                nCountDebug = 0;
                            }
                        }
                        // A response without a Content-Length header reports ContentLength -1,
                        // which never equals the byte count, so such responses are also rejected.
                        if (totalBytesRead != web.ContentLength)
                        {
                            WriteError(String.Format("downloadFile finish Error Size totalBytesRead:{0} Filesize:{1}", totalBytesRead, web.ContentLength));
                            web.Close();
                            return null;
                        }

                        WriteInfo("downloadFile finish Read " + totalBytesRead.ToString());
                        byte[] Result = ms.ToArray();
                        ms.Close();
                        web.Close();
                        return Result;
                    }
                }
            }
            catch (WebException wex)
            {
                await ErrorHandler(wex, "downloadFile");
            }
            catch (Exception ex)
            {
                SetLastError(enError.UnknownException, "downloadFile", "downloadFile", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Renames or moves a file by rewriting the filename and folder fields of its existing
        /// record in place. The log path strings are built from the original arguments before known
        /// files are mapped. The record to change is identified by AktFileInfo.FileId, which
        /// fileInfo fills. Afterwards AktFileInfo is refreshed from the first record in the
        /// response.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> moveFile(KnownFiles file, KnownFiles newFile, Folders folder = Folders.Documents, Folders newFolder = Folders.Documents, string fileName = "", string newFileName = "")
        {
            ResetLastError();
            String filePath = BuildPath(file, folder, fileName);
            String newFilePath = BuildPath(newFile, newFolder, newFileName);
            WriteInfo("moveFile " + filePath + "->" + newFilePath);

            AktFileInfo.Reset();
            if (file != eAREST.KnownFiles.ByFilename)
            {
                fileName = KnownFileName(file);
                folder = Folders.Database;
            }
            if (newFile != eAREST.KnownFiles.ByFilename)
            {
                newFileName = KnownFileName(newFile);
                newFolder = Folders.Database;
            }

            if (await fileInfo(file, folder, fileName) == false)
            {
                return SetLastError(enError.NoDataFound, "moveFile " + filePath + "->" + newFilePath, "moveFile");
            }

            HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/modify"));
            try
            {
                Request.Method = "POST";
                Request.ContentType = "application/json";
                ResetRequestParameter();

                AddRequestParameterJsonValue("{\"operations\":[");
                AddRequestParameterJsonValue("{");
                AddRequestParameterJsonValue(JsonParaValue("operationType", "forceUpdate", ","));

                AddRequestParameterJsonValue("\"record\":{");

                AddRequestParameterJsonValue("\"fields\":{");
                // The record keeps its recordName, so a later lookup by filename finds it under
                // newFileName.
                AddRequestParameterJsonValue(String.Format("\"filename\":{0},", JsonParaValueGeklammert("value", newFileName)));
                AddRequestParameterJsonValue(String.Format("\"folder\":{0}", JsonParaValueGeklammert("value", newFolder.ToString())));
                AddRequestParameterJsonValue("},");

                AddRequestParameterJsonValue(JsonParaValue("recordName", AktFileInfo.FileId, ","));
                AddRequestParameterJsonValue(JsonParaValue("recordChangeTag", "e", ""));
                AddRequestParameterJsonValue("}");

                AddRequestParameterJsonValue("}");
                AddRequestParameterJsonValue("]");

                AddRequestParameterJsonValue("}");


                // This body is UTF-8 encoded, so ContentLength counts bytes rather than
                // characters; "ä" takes two bytes.
                byte[] buffer = Encoding.UTF8.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;

                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse userinfoResponse = await Request.GetResponseAsync();
                using (System.IO.StreamReader userinfoResponseReader = new System.IO.StreamReader(userinfoResponse.GetResponseStream()))
                {
                    var sData = await userinfoResponseReader.ReadToEndAsync();

                    JsonBase retData = new JsonBase();
                    retData.Read(sData);

                    JsonBase.JsonItem records = retData.root.GetValue("records");
                    // The first returned record is the updated one, so its change tag and time
                    // replace the values that fileInfo read.
                    ReadAktFileInfo(records.Items[0]);

                    Tracer.Info(String.Format("{0}, {1}", AktFileInfo.FileId, AktFileInfo.LastUpdate));

                    userinfoResponse.Close();
                    return true;
                }
            }
            catch (WebException ex)
            {
                return await ErrorHandler(ex, "Fetch");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("Fetch ", ex);
            }
        }

        /// <summary>
        /// Deletes a file's record once fileInfo has resolved its recordName. Success requires the
        /// response's deleted value to equal "true", ignoring case. Any other answer is recorded as
        /// UnknownReturn together with the raw response text.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> deleteFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            ResetLastError();
            WriteInfo("deleteFile " + BuildPathTrace(File, folder, fileName));

            AktFileInfo.Reset();
            if (File != eAREST.KnownFiles.ByFilename)
            {
                fileName = KnownFileName(File);
                folder = Folders.Database;
            }

            if (await fileInfo(File, folder, fileName) == false)
            {
                return SetLastError(enError.NoDataFound, "deleteFile " + BuildPathTrace(File, folder, fileName), "deleteFile");
            }

            HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/modify"));
            try
            {
                Request.Method = "POST";
                Request.ContentType = "application/json";
                ResetRequestParameter();

                AddRequestParameterJsonValue("{\"operations\":[");
                AddRequestParameterJsonValue("{");
                AddRequestParameterJsonValue(JsonParaValue("operationType", "forceDelete", ","));

                AddRequestParameterJsonValue("\"record\":{");
                // Only recordName identifies the record for forceDelete; no change tag is sent.
                AddRequestParameterJsonValue(JsonParaValue("recordName", AktFileInfo.FileId, ""));
                AddRequestParameterJsonValue("}");

                AddRequestParameterJsonValue("}");
                AddRequestParameterJsonValue("]");

                AddRequestParameterJsonValue("}");


                byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;

                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse Response = await Request.GetResponseAsync();
                using (System.IO.StreamReader ResponseReader = new System.IO.StreamReader(Response.GetResponseStream()))
                {
                    var sData = await ResponseReader.ReadToEndAsync();

                    String deleted = value("deleted", sData);
                    Response.Close();
                    return (String.Compare(deleted, "true", true) == 0) ? true : SetLastError(enError.UnknownReturn, BuildPathTrace(File, folder, fileName) + " failed", "deleteFile", sData);
                }
            }
            catch (WebException ex)
            {
                return await ErrorHandler(ex, "Fetch");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("Fetch ", ex);
            }
        }

        /// <summary>
        /// Looks a file up by its filename field alone and loads the first match into AktFileInfo
        /// and AktDownloadUrl, which downloadFile, moveFile and deleteFile then read. The folder
        /// argument appears only in log text. No match returns false, with an error recorded only
        /// when LogNotFoundError is set. Several matches record UngueltigeDaten but still use the
        /// first, so duplicates resolve to whichever record the service lists first.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> fileInfo(KnownFiles File, Folders folder = Folders.Documents, string fileName = "", bool LogNotFoundError = true)
        {
            ResetLastError();
            AktFileInfo.Reset();
            if (File != KnownFiles.ByFilename)
            {
                fileName = KnownFileName(File);
                folder = Folders.Database;
            }

            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/query"));

                Request.Method = "POST";
                Request.ContentType = "application/json";
                ResetRequestParameter();

                AddRequestParameterJsonValue("{\"query\":{");
                AddRequestParameterJsonValue(JsonParaValue("recordType", "Vellaza", ","));
                AddRequestParameterJsonValue("\"filterBy\":[{");
                AddRequestParameterJsonValue(JsonParaValue("fieldName", "filename", ","));
                AddRequestParameterJsonValue(JsonParaValue("comparator", "EQUALS", ","));
                AddRequestParameterJsonValue("\"fieldValue\":");
                AddRequestParameterJsonValue(JsonParaValueGeklammert("value", fileName));
                AddRequestParameterJsonValue("}],");
                AddRequestParameterJsonValue("\"desiredKeys\":[\"filename\"]");
                AddRequestParameterJsonValue("}}");

                byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;

                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse userinfoResponse = await Request.GetResponseAsync();
                using (System.IO.StreamReader userinfoResponseReader = new System.IO.StreamReader(userinfoResponse.GetResponseStream()))
                {
                    var sData = await userinfoResponseReader.ReadToEndAsync();

                    JsonBase retData = new JsonBase();
                    retData.Read(sData);

                    JsonBase.JsonItem records = retData.root.GetValue("records");
                    if (records.Items.Count == 0)
                    {
                        userinfoResponse.Close();
                        return (LogNotFoundError ? SetLastError(enError.NoDataFound, BuildPathTrace(File, folder, fileName) + " not Found", "fileInfo") : false);
                    }

                    if (records.Items.Count > 1)
                        SetLastError(enError.UngueltigeDaten, String.Format("{0} {1} Dateien gefunden", BuildPathTrace(File, folder, fileName), records.Items.Count), "fileInfo");

                    ReadAktFileInfo(records.Items[0]);

                    Tracer.Info(String.Format("{0}, {1}", AktFileInfo.FileId, AktFileInfo.LastUpdate));

                    userinfoResponse.Close();
                    return true;
                }
            }
            catch (WebException ex)
            {
                return await ErrorHandler(ex , "Fetch");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("Fetch ", ex);
            }
        }

        /// <summary>
        /// Copies one record's downloadURL, recordName, recordChangeTag and modified.timestamp into
        /// shared state. The timestamp is milliseconds since the Unix epoch, converted through
        /// ticks: 1500 ms × 10,000 ticks/ms = 15,000,000 ticks, which is 1.5 s after 1970-01-01. A
        /// missing or non-numeric timestamp leaves ms at 0 and gives the epoch itself. The DateTime
        /// is created with DateTimeKind.Unspecified.
        /// </summary>
        public bool ReadAktFileInfo(JsonBase.JsonItem Item)
        {
            AktDownloadUrl = Item.GetValueString("downloadURL", true);
            AktFileInfo.FileId = Item.GetValueString("recordName", false);
            AktFileInfo.FileRevision = Item.GetValueString("recordChangeTag", false);
            JsonBase.JsonItem Modified = Item.GetValue("modified");
            long ms = 0;
            Int64.TryParse(Modified.GetValueString("timestamp", true), out ms);

            DateTime UnixStart = new DateTime(1970, 1, 1);
            AktFileInfo.LastUpdate = new DateTime((ms * TimeSpan.TicksPerMillisecond) + UnixStart.Ticks);
            AktFileInfo.sLastUpdate = AktFileInfo.LastUpdate.ToString();


            return true;
        }
        /// <summary>
        /// Reads a local file completely and uploads it as the AktDB known file, so uploadFile
        /// takes the target name from KnownFileName and the folder is Database. Only IOException is
        /// caught here; other exceptions propagate to the caller.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> TestUploadMultipleDBFiles(String FilePath)
        {
            byte[] data;
            // Read the file and convert it to Byte Array
            try
            {
                using (System.IO.FileStream fileStream = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(fileStream))
                    {
                        data = new byte[fileStream.Length];
                        // Convert.ToInt32 limits this to files of at most Int32.MaxValue bytes; a
                        // larger length throws OverflowException, which the IOException handler
                        // does not catch.
                        binaryReader.Read(data, 0, Convert.ToInt32(fileStream.Length));
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                Tracer.Error("PushDBToCloud Open DBFile failed. " + ex.Message);
                return false;
            }
            return await uploadFile(data, KnownFiles.AktDB);
        }

        /// <summary>
        /// Stores a new file in three requests. assets/upload returns an upload URL and a record
        /// name, the bytes are posted to that URL, and records/modify creates the record with
        /// filename, folder and an image asset built from the upload's reply. A failure at any step
        /// ends the method through ErrorHandler or LogException, and earlier steps are not undone.
        /// Each upload creates a record, so an existing filename gains a second record, which
        /// fileInfo later reports as a duplicate.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> uploadFile(byte[] data, KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            ResetLastError();
            AktFileInfo.Reset();

            WriteInfo("uploadFile " + data.Length.ToString() + " bytes " + BuildPathTrace(File, folder, fileName));

            if (File != eAREST.KnownFiles.ByFilename)
            {
                fileName = KnownFileName(File);
                folder = Folders.Database;
            }

            String sUploadSessionUrl = null;

            String sRecordName = "";
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("assets/upload"));
                Request.Method = "POST";
                Request.ContentType = "application/json";

                // The body asks for one upload token for the filename field of a Vellaza record.
                // The response supplies both the upload URL and the record name.
                String sRequest = String.Format("{{\"{0}\":[{{{1},{2}}}]}}", "tokens", "\"recordType\":\"Vellaza\"", "\"fieldName\":\"filename\"");
                byte[] buffer = Encoding.ASCII.GetBytes(sRequest);
                Request.ContentLength = buffer.Length;
                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse Response = await Request.GetResponseAsync();
                using (System.IO.StreamReader ResponseReader = new System.IO.StreamReader(Response.GetResponseStream()))
                {
                    var sData = await ResponseReader.ReadToEndAsync();
                    Tracer.Info(sData);
                    // Both values feed the later requests: the url becomes the POST target for the
                    // bytes and the recordName names the new record.
                    sRecordName = value("recordName", sData);
                    sUploadSessionUrl = value("url", sData);
                }
                Response.Close();
            }
            catch (WebException wex)
            {
                return await ErrorHandler(wex, "uploadFile");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("UploadFile ", ex);
            }

            int ToWrite = (int)data.Length;
            int nAKtOffset = 0;
            // One POST to the upload URL is one whole asset, so the data goes out in one block.
            int nBockSize = ToWrite;
            String sSize = "";
            String sFileChecksum = "";
            String sWrappingKey = "";
            String sReferenceChecksum = "";
            String sReceipt = "";
            // The data is sent to the upload session URL in one block of nBockSize bytes. An empty
            // buffer sends nothing.
            while (ToWrite > 0)
            {
                try
                {
                    HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(sUploadSessionUrl);
                    Request.ContentType = "application/octet-stream";

                    // For 10 bytes, nAktBockSize is 10, the write covers offsets 0 to 9, ToWrite
                    // drops to 0 and the loop ends after one POST.
                    int nAktBockSize = ToWrite > nBockSize ? nBockSize : ToWrite;
                    Request.ContentLength = nAktBockSize;
                    Request.Method = "POST";
                    using (System.IO.Stream stream = Request.GetRequestStream())
                    {
                        // The ContentLength set above fixes how many bytes are written, starting
                        // at nAKtOffset.
                        stream.Write(data, nAKtOffset, (int)Request.ContentLength);
                        stream.Close();
                    }

                    WebResponse Response = await Request.GetResponseAsync();
                    using (System.IO.StreamReader ResponseReader = new System.IO.StreamReader(Response.GetResponseStream()))
                    {
                        var sData = await ResponseReader.ReadToEndAsync();
                        Tracer.Info(sData);

                        // The asset fields of this upload are used when the record is created
                        // below.
                        sSize = value("size", sData);
                        sFileChecksum = value("fileChecksum", sData);
                        sReceipt = value("receipt", sData);
                        sWrappingKey = value("wrappingKey", sData);
                        sReferenceChecksum = value("referenceChecksum", sData);
                        ToWrite -= nAktBockSize;
                        nAKtOffset += nAktBockSize;
                    }

                    Response.Close();
                }
                catch (WebException wex)
                {
                    return await ErrorHandler(wex, "uploadFile");
                }
                catch (Exception ex)
                {
                    return Tracer.LogException("uploadFile ", ex);
                }
            }
            // Jetzt den Record erstellen
            try
            {
                // With empty data the loop never ran, so the asset fields are still empty strings
                // when this record is created.
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/modify"));
                Request.Method = "POST";
                ResetRequestParameter();

                AddRequestParameterJsonValue("{\"operations\":[{");
                AddRequestParameterJsonValue(JsonParaValue("operationType", "create", ","));

                AddRequestParameterJsonValue("\"record\":{");
                AddRequestParameterJsonValue(JsonParaValue("recordType", "Vellaza", ","));

                AddRequestParameterJsonValue("\"fields\":{");
                AddRequestParameterJsonValue(String.Format("\"filename\":{0},", JsonParaValueGeklammert("value", fileName)));
                AddRequestParameterJsonValue(String.Format("\"folder\":{0},", JsonParaValueGeklammert("value", folder.ToString())));

                AddRequestParameterJsonValue("\"image\":{");
                AddRequestParameterJsonValue("\"value\":{");
                AddRequestParameterJsonValue(JsonParaValue("wrappingKey", sWrappingKey, ","));
                AddRequestParameterJsonValue(JsonParaValue("fileChecksum", sFileChecksum, ","));
                AddRequestParameterJsonValue(JsonParaValue("receipt", sReceipt, ","));
                AddRequestParameterJsonValue(JsonParaValue("referenceChecksum", sReferenceChecksum, ","));
                AddRequestParameterJsonValue(JsonParaValue("size", sSize, ""));
                AddRequestParameterJsonValue("}");
                AddRequestParameterJsonValue("}");
                AddRequestParameterJsonValue("},");

                AddRequestParameterJsonValue(JsonParaValue("recordName", sRecordName, ","));
                AddRequestParameterJsonValue(JsonParaValue("desiredKeys", "[]", ""));

                AddRequestParameterJsonValue("}");
                AddRequestParameterJsonValue("}");
                AddRequestParameterJsonValue("]");
                AddRequestParameterJsonValue("}");

                Request.ContentType = "application/json";

                byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;
                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse Response = await Request.GetResponseAsync();
                using (System.IO.StreamReader ResponseReader = new System.IO.StreamReader(Response.GetResponseStream()))
                {
                    var sData = await ResponseReader.ReadToEndAsync();
                    Tracer.Info(sData);

                    JsonBase retData = new JsonBase();
                    retData.Read(sData);

                    JsonBase.JsonItem records = retData.root.GetValue("records");
                    // A response without records is recorded as UngueltigeDaten and that result is
                    // returned; otherwise the first record is loaded into AktFileInfo.
                    if (records == null)
                        return SetLastError(enError.UngueltigeDaten, "records hat keine Items", "uploadFile", sData);
                    ReadAktFileInfo(records.Items[0]);
                }
                Response.Close();
            }
            catch (WebException wex)
            {
                return await ErrorHandler(wex, "uploadFile");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("uploadFile ", ex);
            }
            return true;
        }

        /// <summary>
        /// Resolves the signed-in user's name in two calls. users/caller with authCode yields
        /// userRecordName, which is then posted to users/discover. ReadUserInfo takes display_name
        /// from that reply into userName, and userName is returned. An HTTP error returns LastError
        /// after ErrorHandler has run; any other exception returns "ERROR".
        /// </summary>
        public override async System.Threading.Tasks.Task<String> userinfoLesen()
        {
            HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(userinfoEndpoint + authCode);

            try
            {
                Request.Method = "GET";
                WebResponse userinfoResponse = await Request.GetResponseAsync();
                using (System.IO.StreamReader userinfoResponseReader = new System.IO.StreamReader(userinfoResponse.GetResponseStream()))
                {
                    String Info = value("userRecordName", await userinfoResponseReader.ReadToEndAsync());

                    String sString = "https://api.apple-cloudkit.com/database/1/iCloud.Vellaza/production/public/users/discover?ckAPIToken=YOUR_CLOUDKIT_API_TOKEN&ckWebAuthToken=";
                    Request = (HttpWebRequest)WebRequest.Create(sString + authCode);

                    Request.Method = "POST";
                    Request.ContentType = "application/json";
                    ResetRequestParameter();

                    AddRequestParameterJsonValue("{\"records\":[");
                    AddRequestParameterJsonValue(JsonParaValueGeklammert("userRecordName", Info));
                    AddRequestParameterJsonValue("]");
                    AddRequestParameterJsonValue("}");

                    byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                    Request.ContentLength = buffer.Length;

                    using (System.IO.Stream stream = Request.GetRequestStream())
                    {
                        await stream.WriteAsync(buffer, 0, buffer.Length);
                        stream.Close();
                    }

                    userinfoResponse = await Request.GetResponseAsync();
                    using (System.IO.StreamReader userinfoResponseReader2 = new System.IO.StreamReader(userinfoResponse.GetResponseStream()))
                    {
                        var sData = await userinfoResponseReader2.ReadToEndAsync();
                        ReadUserInfo(sData);
                        userinfoResponse.Close();
                        return userName;
                    }
                }
            }
            catch (WebException ex)
            {
                await ErrorHandler(ex, "userinfoLesen");
                return LastError;
            }
            catch (Exception ex)
            {
                Tracer.LogException("userinfoLesen ", ex);
            }
            return "ERROR";
        }

        /// <summary>
        /// Always reports success; userName receives whatever value extracts for display_name from
        /// the discover reply.
        /// </summary>
        protected override bool ReadUserInfo(string accountInfo)
        {
            userName = value("display_name", accountInfo);
            return true;
        }

        /// <summary>
        /// Loads the lock, stored as the LogInfo field of a LogFile record, into sLockValue. The
        /// query has no filter, so every LogFile record matches; with several, an error is recorded
        /// and the first is used. False means no record (error recorded only with
        /// LogNotFoundError), a missing fields or LogInfo entry, or a failed request. In each of
        /// those cases sLockValue stays empty.
        /// </summary>
        protected async System.Threading.Tasks.Task<bool> ReadLockFileRecord(bool LogNotFoundError)
        {
            sLockValue = "";
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/query"));

                Request.Method = "POST";
                Request.ContentType = "application/json";
                ResetRequestParameter();

                AddRequestParameterJsonValue("{\"query\":{");
                AddRequestParameterJsonValue(JsonParaValue("recordType", "LogFile", ""));
                AddRequestParameterJsonValue("}}");

                byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;

                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }

                WebResponse userinfoResponse = await Request.GetResponseAsync();
                using (System.IO.StreamReader userinfoResponseReader = new System.IO.StreamReader(userinfoResponse.GetResponseStream()))
                {
                    var sData = await userinfoResponseReader.ReadToEndAsync();

                    JsonBase retData = new JsonBase();
                    retData.Read(sData);

                    JsonBase.JsonItem records = retData.root.GetValue("records");
                    if (records.Items.Count == 0)
                    {
                        if (LogNotFoundError)
                        {
                            userinfoResponse.Close();
                            return SetLastError(enError.NoDataFound, "LogFile not Found", "ReadLockFileRecord");
                        }
                        else
                        {
                            userinfoResponse.Close();
                            return false;
                        }
                    }
                    // The response can be closed once the count is known, because the parsed JSON
                    // is already held in retData for the field reads below.
                    userinfoResponse.Close();

                    if (records.Items.Count > 1)
                        SetLastError(enError.UngueltigeDaten, String.Format("{0} LogFile Records gefunden", records.Items.Count), "ReadLockFileRecord");

                    JsonBase.JsonItem fields = records.Items[0].GetValue("fields");

                    if (fields == null)
                        return false;

                    JsonBase.JsonItem LogInfo = fields.GetValue("LogInfo");

                    if (LogInfo == null)
                        return false;

                    sLockValue = LogInfo.GetValueString("Value", false);

                    return true;
                }
            }
            catch (WebException wex)
            {
                return await ErrorHandler(wex, "ReadLockFileRecord");
            }
            catch (Exception ex)
            {
                return Tracer.LogException("ReadLockFileRecord ", ex);
            }
        }

        /// <summary>
        /// Makes sure a lock record exists by creating one when it cannot be read.
        /// ReadLockFileRecord also returns false after a failed request, so a network error here
        /// leads to a create attempt as well. Startup fails only when that create does not return
        /// NoError or an exception escapes.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> Startup()
        {
            try
            {
                if (await ReadLockFileRecord(true) == false)
                {
                    // The lock text is "1;<UTC time>;<device>;<account>;", with a trailing
                    // separator. The time uses the "u" pattern, yyyy-MM-dd HH:mm:ssZ.
                    String sData = String.Format("{0};{1};{2};{3};", 
                                                 1, 
                                                 DateTime.UtcNow.ToString("u"), 
                                                 CysaTia.App.databaseManager.getDevice(), 
                                                 CysaTia.App.databaseManager.getUserAccount());
                    if (await WriteLockFile(sData, "", true) != CloudLockReturn.NoError)
                        return false;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("eAREST iCloud Startup", ex);
            }
            return true;
        }

        /// <summary>
        /// Creates or force-updates the single lock record, with sData as its LogInfo field; the
        /// change tag is added only for updates. On success sLockValue receives the recordName from
        /// the response, not the lock text, so callers needing the text must read it again through
        /// ReadLockFileRecord. Any exception maps to TechnicalError.
        /// </summary>
        public override async System.Threading.Tasks.Task<eAREST.CloudLockReturn> WriteLockFile(String sData, String sRevisionRead, bool bCreate=false)
        {
            sRevisionRead = "1";
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(BuildURL("records/modify"));
                
                Request.Method = "POST";
                ResetRequestParameter();

                AddRequestParameterJsonValue("{\"operations\":[{");

                if (bCreate)
                    AddRequestParameterJsonValue(JsonParaValue("operationType", "create", ","));
                else
                    AddRequestParameterJsonValue(JsonParaValue("operationType", "forceUpdate", ","));

                AddRequestParameterJsonValue("\"record\":{");
                AddRequestParameterJsonValue(JsonParaValue("recordType", "LogFile", ","));

                AddRequestParameterJsonValue("\"fields\":{");
                AddRequestParameterJsonValue(String.Format("\"LogInfo\":{0}", JsonParaValueGeklammert("value", sData)));
                AddRequestParameterJsonValue("},");

                if (bCreate == false)
                    AddRequestParameterJsonValue(JsonParaValue("recordChangeTag", sRevisionRead, ","));
                // The lock is always the single record named VellazaLogFile, so every device
                // reads and writes the same record.
                AddRequestParameterJsonValue(JsonParaValue("recordName", "VellazaLogFile", ""));
                AddRequestParameterJsonValue("}");

                AddRequestParameterJsonValue("}]");
                AddRequestParameterJsonValue("}");

                Request.ContentType = "application/json";

                Tracer.Info(RequestParameter);
                byte[] buffer = Encoding.ASCII.GetBytes(RequestParameter);
                Request.ContentLength = buffer.Length;
                using (System.IO.Stream stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    stream.Close();
                }


                WebResponse Response = await Request.GetResponseAsync();
                using (System.IO.StreamReader ResponseReader = new System.IO.StreamReader(Response.GetResponseStream()))
                {
                    var sReturn = await ResponseReader.ReadToEndAsync();
                    Tracer.Info(sReturn);
                    sLockValue = value("recordName", sReturn);
                }
                Response.Close();

                return CloudLockReturn.NoError;
            }
            catch (WebException wex)
            {
                await ErrorHandler(wex, "WriteLockFile");
                return CloudLockReturn.TechnicalError;
            }
            catch (Exception ex)
            {
                Tracer.LogException("WriteLockFile ", ex);
                return CloudLockReturn.TechnicalError;
            }
        }

        /// <summary>
        /// Returns the LogInfo text of the lock record as ASCII bytes, or null when
        /// ReadLockFileRecord fails. Characters outside ASCII come back as '?'.
        /// </summary>
        public override async System.Threading.Tasks.Task<byte[]> ReadLockFile(bool bAutoUnlock)
        {
            if (await ReadLockFileRecord(true) == false)
            {
                return null;
            }

            return Encoding.ASCII.GetBytes(sLockValue);
        }
    }
}
