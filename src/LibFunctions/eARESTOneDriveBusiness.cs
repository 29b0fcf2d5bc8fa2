/*
 * Implements the cloud client for a Microsoft Graph business drive, addressing every file by its
 * path under the app folder (special/approot), plus a small second client that posts document
 * metadata and PDF files to a configured partner endpoint. The drive client replaces the base
 * class's POST-body calls for file info, delete, move and upload with GET, DELETE, PATCH and PUT
 * on path URLs, and reads id, eTag and lastModifiedDateTime into AktFileInfo. Lock-file uploads
 * send the last seen eTag as If-Match, so a changed lock fails with 412, which the base maps to
 * ETagWrong and WriteLockFile returns as VersionError. Uploads of 4,194,304 bytes or more go
 * through an upload session in chunks, and folder listings follow @odata.nextLink from page to
 * page. Both clients keep their tokens in their own config file in the base class's tagged format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LibFunctions
{
    /// <summary>
    /// Sends raw request bodies (no multipart), addresses the drive by path, and keeps the lock
    /// file's eTag between reading and writing it.
    /// </summary>
    internal class eARESTOneDriveBusiness : eAREST
    {
        /// <summary>
        /// Token lifetime in seconds from the last token response.
        /// </summary>
        protected int expires_in;
        protected string scope = "", id_token = "", user_id="";
        /// <summary>
        /// eTag of the lock file as last read or written. The next small lock upload sends it as
        /// If-Match; while it is null or empty the upload goes out without the header.
        /// </summary>
        protected string sLockCTag;


        /// <summary>
        /// Sets the provider label, the client credentials and the endpoints; the base reads all of
        /// them during sign-in and file calls.
        /// </summary>
        public eARESTOneDriveBusiness()
        {
            sProvider = "OneDrive Business";
            client_id = "YOUR_CLIENT_ID";
            client_secret = "YOUR_CLIENT_SECRET";
            bUseMultipartForm = false;

            userinfoEndpoint = "https://graph.microsoft.com/v1.0/me";
            tokenEndpoint = "https://login.microsoftonline.com/common/oauth2/token";
            createFolderEndpoint = "https://graph.microsoft.com/v1.0/me/drive/special/approot/children";
            // Both endpoints end in ':', so appending a path such as /Database/MainDB.dat yields
            // approot:/Database/MainDB.dat, the drive's addressing by path.
            fileInfoEndpoint = "https://graph.microsoft.com/v1.0/me/drive/special/approot:";
            uploadFileEndpoint = "https://graph.microsoft.com/v1.0/me/drive/special/approot:";
            // A token error body beginning with invalid_grant is recorded as Unauthorized instead
            // of UnknownReturn.
            errorMapper.Add(new ErrorMapperEntry("{\"error\":\"invalid_grant\",\"error_description\":\"", enError.Unauthorized));
        }


        /// <summary>
        /// The base class's OneDrive branches key on this value: no client_secret on refresh, and
        /// the desktop redirect URI.
        /// </summary>
        public override CloudProvider.ProviderTypes ProviderType
        {
            get { return CloudProvider.ProviderTypes.OneDriveBusiness; }
        }

        protected override string configFilename()
        {
            return "eARESTOneDriveBusiness.DAT";
        }

        /// <summary>
        /// Writes version 1, the token expiry, authCode, access_token and refresh_token, in that
        /// order; readConfigData has to read them in the same order.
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
            // The version number is read only to consume it.
            readConfigDataInt();
            tokenValidUntil = readConfigDataDateTime();
            authCode = readConfigDataString();
            access_token = readConfigDataString();
            refresh_token = readConfigDataString();

            return true;
        }


        // Step 1st - Request token
        protected override string authorizationRequest()
        {
            // Appends client_id to the redirect_uri, response_type and state that authCodeLesen
            // already added, giving
            // .../authorize?redirect_uri=...&response_type=code&state=...&client_id=....
            AddRequestParameter("client_id", client_id, true);
            return "https://login.microsoftonline.com/common/oauth2/authorize?" + RequestParameter;
        }

        /// <summary>
        /// Completes the form body that readToken started with code and redirect_uri, adding the
        /// client credentials, the grant type and the Graph resource.
        /// </summary>
        protected override string tokenRequestBody()
        {
            AddRequestParameter("client_id", client_id, true);
            AddRequestParameter("client_secret", client_secret, true);
            AddRequestParameter("grant_type", "authorization_code", true);
            AddRequestParameter("resource", "https://graph.microsoft.com", true);
            return RequestParameter;
        }

        /// <summary>
        /// read token
        /// </summary>
        protected override bool ReadAdditionToken(string tokenBody)
        {
            // Every field is read with the base class's value scanner; a missing key gives ""
            // rather than an exception.
            try
            {
                id_token = value("id_token", tokenBody);
                access_token = value("access_token", tokenBody);
                refresh_token = value("refresh_token", tokenBody);
                // If expires_in is missing or not a number, int.Parse throws and false is
                // returned; the tokens read so far stay assigned and tokenValidUntil keeps its old
                // value.
                expires_in = int.Parse(value("expires_in", tokenBody));
                // Ten seconds are taken off so a token is renewed shortly before it runs out:
                // expires_in 3600 makes it valid for 3,590 seconds from now.
                tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(expires_in - 10);
                scope = value("scope", tokenBody);
            }
            catch (Exception exc)
            {
                return false;
            }
            return true;
        }

        protected override bool ReadAdditionRefreshToken(string tokenBody)
        {
            try
            {
                // Same as the first token read, plus user_id; the new expiry is saved when the
                // base refreshToken writes the config.
                access_token = value("access_token", tokenBody);
                refresh_token = value("refresh_token", tokenBody);
                expires_in = int.Parse(value("expires_in", tokenBody));
                tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(expires_in - 10);
                user_id = value("user_id", tokenBody);
                scope = value("scope", tokenBody);
            }
            catch (Exception exc)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The user principal name serves as both the user name and the mail address.
        /// </summary>
        protected override bool ReadUserInfo(string accountInfo)
        {
            userName = value("userPrincipalName", accountInfo);
            ClientEmail = userName;
            return true;
        }

        /// <summary>
        /// Expects the JSON parameter set the base createFolder just reset, and yields
        /// {"name":"Documents","folder": {}} for the Documents folder.
        /// </summary>
        protected override string createFolderRequestBody(string folder)
        {
            AddRequestParameter("name", folder, true);
            RequestParameter += ",\"folder\": {}";
            RequestParameter += "}";
            return RequestParameter;
        }

        /// <summary>
        /// The create-folder response carries nothing this client needs.
        /// </summary>
        protected override bool ReadCreateFolderInfo(string Info)
        {
            return true;
        }

        /// <summary>
        /// A path of /Queue/a.pdf yields the approot:/Queue/a.pdf:/content URL, where a PUT writes
        /// the file's bytes.
        /// </summary>
        protected override string getUploadFileEndpoint(string sPath)
        {
            return uploadFileEndpoint + sPath + ":/content";
        }

        /// <summary>
        /// Always returns true, even when ReadFileInfoInfo could not read a date. For the lock file
        /// the eTag is read again, so WriteLockFile can store it.
        /// </summary>
        protected async override Task<bool> ReadUploadFileInfo(string Info, KnownFiles file)
        {
            ReadFileInfoInfo(Info);
            if (file == KnownFiles.LockFile)
                AktFileInfo.FileRevision = value("eTag", Info);
            return true;
        }

        /// <summary>
        /// The same :/content URL downloads the file's bytes; BuildPath puts known files in the
        /// Database folder.
        /// </summary>
        protected async override Task<string> downloadFileEndpoint(KnownFiles File, Folders folder, string fileName)
        {
            return fileInfoEndpoint + BuildPath(File, folder, fileName) + ":/content";
        }

        protected override bool ReadDownloadFileInfo(string Info)
        {
            return ReadFileInfoInfo(Info);
        }

        /// <summary>
        /// The eTag response header becomes FileRevision, which ReadLockFile copies into sLockCTag;
        /// CTag is only traced.
        /// </summary>
        protected override void ReadDownLoadFileHeader(WebResponse Response)
        {
            var cTag = Response.Headers["CTag"];
            var eTag = Response.Headers["eTag"];
            Tracer.Info( $"ReadDownLoadFileHeader cTag:{cTag}, eTag:{eTag}");
            AktFileInfo.FileRevision = Response.Headers["eTag"];
        }


        /// <summary>
        /// Reads the first id, eTag and lastModifiedDateTime in the response text (see the base
        /// value scanner).
        /// </summary>
        protected override bool ReadFileInfoInfo(string Info)
        {
            AktFileInfo.FileId = value("id", Info);
            AktFileInfo.FileRevision = value("eTag", Info);
            AktFileInfo.sLastUpdate = value("lastModifiedDateTime", Info);
            // Without a modification time the item counts as invalid data and false is returned;
            // id and revision stay set.
            if (string.IsNullOrEmpty (AktFileInfo.sLastUpdate))
                return SetLastError(enError.UngueltigeDaten, "OneDriveBuiness ReadFileInfoInfo sLastUpdate nicht gefunden", "ReadFileInfoInfo");
            // Convert.ToDateTime parses the ISO text; a time with a trailing Z is converted to
            // local time.
            AktFileInfo.LastUpdate = Convert.ToDateTime(AktFileInfo.sLastUpdate);
            return true;
        }

        protected override bool ReadMoveFileInfo(string Info)
        {
            return ReadFileInfoInfo(Info);
        }


        protected override string deleteFileRequestBody(KnownFiles File, Folders folder, string fileName)
        {
            return RequestParameter;
        }

        /// <summary>
        /// A delete response carries nothing to read.
        /// </summary>
        protected override bool ReadDeleteFileInfo(string Info)
        {
            return true;
        }


        /// <summary>
        /// GET on the item's path; the answer fills AktFileInfo. LogNotFoundError false keeps a 404
        /// from being traced and recorded as an error.
        /// </summary>
        public override async Task<bool> fileInfo(KnownFiles File, Folders folder = Folders.Documents, string fileName = "", bool LogNotFoundError = true)
        {
            AktFileInfo.Reset();

            await refreshToken();
            try
            {
                // A known file always resolves to the Database folder, so LockFile is asked for at
                // approot:/Database/LockCloudData4.dat.
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + BuildPathTrace(File, folder, fileName));
                Request.Method = "GET";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

                Request.ContentType = "application/json";              
                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    ReadFileInfoInfo(await ResponseReader.ReadToEndAsync());
                    Response.Close();
                    return true;
                }
            }
            catch(WebException ExcW)
            {
                return await ErrorHandler(ExcW, "fileInfo", LogNotFoundError);
            }
            catch (Exception Exc)
            {
                return Tracer.LogException("fileInfo ", Exc);
            }
            return false;
        }

        /// <summary>
        /// DELETE on the item's path. A 404 to DELETE maps to NoDataFound, which returns true, so
        /// deleting an absent file succeeds.
        /// </summary>
        public override async Task<bool> deleteFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            WriteInfo("deleteFile " + BuildPathTrace(File, folder, fileName), "");
            AktFileInfo.Reset();
            await refreshToken();
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + BuildPathTrace(File, folder, fileName));
                Request.Method = "DELETE";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

                Request.ContentType = "application/json";              
                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string ResponseReaderReadToEndAsync = await ResponseReader.ReadToEndAsync();
                    WriteInfo("deleteFile", ResponseReaderReadToEndAsync);
                    output(ResponseReaderReadToEndAsync);
                    ReadDeleteFileInfo(ResponseReaderReadToEndAsync);
                    Response.Close();
                    return true;
                }
            }
            catch (WebException ExcW)
            {
                bool bOK = await ErrorHandler(ExcW, "deleteFile", true);
                if (!bOK && LastErrorId == enError.NoDataFound)return true;
                return bOK;
            }
            catch (Exception Exc)
            {
                return Tracer.LogException("deleteFile ", Exc);
            }
            return false;
        }


        protected override string moveFileRequestBody(string filepath, string newFilepath)
        {
            return "";
        }

        /// <summary>
        /// PATCH on the item's path renames it and, when the folder changes, moves it as well.
        /// </summary>
        public async override Task<bool> moveFile(KnownFiles file, KnownFiles newFile, Folders folder = Folders.Documents, Folders newFolder = Folders.Documents, string fileName = "", string newFileName = "")
        {
            string path = BuildPath(file, folder, fileName);
            string newpath = BuildPath(newFile, newFolder, newFileName);            
            WriteInfo("moveFile " + path + "->" + newpath, "");
            AktFileInfo.Reset();
            await refreshToken();
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + BuildPath(file, folder, fileName));

                Request.Method = "PATCH";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

                Request.ContentType = "application/json";

                ResetRequestParameter(true);
                // Only a folder change adds parentReference, which opens the JSON object itself,
                // so the name pair below follows it after a comma.
                if(newFolder!=folder)
                    RequestParameter += $"{{\"parentReference\":{{\"path\":\"/drive/root:/Apps/Vellaza/{newFolder}\"}}";
                // ByFilename (value 0) takes newFileName. Moving a.pdf from Queue to Documents as
                // b.pdf sends {"parentReference":{"path":".../Documents"},"name":"b.pdf"}; a
                // rename in place sends just {"name":"b.pdf"}.
                if (newFile == 0)
                    AddRequestParameter("name", newFileName, true);
                else AddRequestParameter("name", KnownFileName(newFile), true);
                RequestParameter += "}";
                // UTF-8 encoding keeps non-ASCII characters in names intact.
                byte[] ByteArray = Encoding.UTF8.GetBytes(RequestParameter);
                Request.ContentLength = ByteArray.Length;
                using (Stream DataStream = Request.GetRequestStream())
                {
                    await DataStream.WriteAsync(ByteArray, 0, ByteArray.Length);
                    DataStream.Close();
                }

                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string ResponseReaderReadToEndAsync = await ResponseReader.ReadToEndAsync();
                    WriteInfo("moveFile", ResponseReaderReadToEndAsync);
                    output(ResponseReaderReadToEndAsync);
                    // Fills AktFileInfo from the moved item; its result is ignored.
                    ReadMoveFileInfo(ResponseReaderReadToEndAsync);
                    Response.Close();
                    return true;
                }
            }
            catch (WebException ExcW)
            {
                return await ErrorHandler(ExcW,"moveFile", true);
            }
            catch (Exception Exc)
            {
                return Tracer.LogException("moveFile ", Exc);
            }
            return false;
        }


        public async Task<bool> createUploadSession(KnownFiles File, Folders folder, string fileName)
        {
            return false;
        }




        /// <summary>
        /// OneDrive: https://docs.microsoft.com/en-us/onedrive/developer/rest-api/api/driveitem_createuploadsession?view=odsp-graph-online
        /// Maximum size of upload fragment is 60 MiB
        /// </summary>
        public async override Task<bool> uploadFile(byte[] data, KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            // Unlike the base upload, this does not reset LastErrorId first.
            AktFileInfo.Reset();
            string fn = "uploadFile ";
            WriteInfo(fn + data.Length.ToString() + " bytes " + BuildPathTrace(File, folder, fileName),"");
            await refreshToken();
            // Data of 4,194,304 bytes or more goes through an upload session in chunks; anything
            // smaller is sent by one PUT to the item's :/content URL.
            if (data.Length >= 4194304)
            {
                string sUploadSessionUrl = null;
                try
                {
                    // Opens the session by POSTing with an empty body to the item's
                    // :/createUploadSession URL; the answer's uploadUrl takes the chunks.
                    HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(uploadFileEndpoint + BuildPathTrace(File, folder, fileName) + ":/createUploadSession");

                    Request.ContentType = "application/json";
                    Request.ContentLength = 0;
                    Request.Method = "POST";
                    if (File != KnownFiles.ByFilename) fileName = KnownFileName(File);
                    Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                    AddAdditionalUploadHeader(Request, File, folder, fileName);
                    WebResponse Response = await Request.GetResponseAsync();
                    using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                    {
                        // If the answer has no uploadUrl this is "", and creating the first chunk
                        // request throws, which the catch below records.
                        sUploadSessionUrl = value("uploadUrl", await ResponseReader.ReadToEndAsync());
                        Response.Close();
                    }
                }
                catch (WebException ExcW)
                {
                    return await ErrorHandler(ExcW, "fileInfo", true);
                }
                catch (Exception Exc)
                {
                    return Tracer.LogException("fileInfo ", Exc);
                }

                // Chunks go out in order with their byte ranges. For 5,000,000 bytes that is five
                // chunks of 983,040 bytes (4,915,200) and a last one of 84,800.
                int ToWrite = data.Length;
                int nAKtOffset = 0;
                int nBockSize = 983040;

                try
                {
                    while (ToWrite > 0)
                    {
                        //Any file up to 15 MB in size can be uploaded into OneDrive or SharePoint in a single transaction.
                        //Multiple transactions are required for uploading larger files.

                        HttpWebRequest Request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(sUploadSessionUrl);
                        // Chunk requests carry no Authorization header; only the session URL
                        // addresses them.
                        Request.ContentType = "application/octet-stream";

                        int nAktBockSize = ToWrite > nBockSize ? nBockSize : ToWrite;
                        Request.ContentLength = nAktBockSize;

                        // The first chunk of the example above sends "bytes 0-983039/5000000", the
                        // last one "bytes 4915200-4999999/5000000".
                        Request.Headers.Add(string.Format("Content-Range: bytes {0}-{1}/{2}", nAKtOffset, nAKtOffset+ nAktBockSize - 1, data.Length ));
                        Request.Method = "PUT";
                        using (Stream DataStream = Request.GetRequestStream())
                        {
                            DataStream.Write(data, nAKtOffset, (int)Request.ContentLength);
                            DataStream.Close();
                        }
                        WebResponse Response = await Request.GetResponseAsync();
                        using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                        {
                            string sReadToEndAsync = await ResponseReader.ReadToEndAsync();
                            string sNextExpectedRanges = value("nextExpectedRanges", sReadToEndAsync);
                            ToWrite -= nAktBockSize;
                            nAKtOffset += nAktBockSize;
                            Response.Close();
                        }
                    }
                    // True once every chunk was accepted; AktFileInfo is not filled on this path.
                    return true;
                }
                catch (WebException ExcW)
                {
                    return await ErrorHandler(ExcW, "fileInfo", true);
                }
                catch (Exception Exc)
                {
                    return Tracer.LogException("fileInfo ", Exc);
                }
            }
            else
            {
                try
                {
                    if (File != KnownFiles.ByFilename) fileName = KnownFileName(File);
                    HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(getUploadFileEndpoint(BuildPathTrace(File, folder, fileName)));
                    Request.Method = "PUT";
                    Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

                    AddAdditionalUploadHeader(Request, File, folder, fileName);
                    // The lock upload sends the last seen eTag as If-Match; if the lock changed in
                    // the meantime the server answers 412 and the base records ETagWrong.
                    if (File == KnownFiles.LockFile && !string.IsNullOrEmpty(sLockCTag)) 
                    {
                        Request.Headers.Add("If-Match", sLockCTag);
                        Tracer.Info("If-Match:" + sLockCTag);
                    }
                    string sUploadData = "", sHeader = "";
                    if (bUseMultipartForm)
                    {
                        string sBoundary = "12345Boundary67890";
                        string sBoundaryMiddle = string.Format("\r\n--{0}\r\n", sBoundary);
                        sUploadData = string.Format("\r\n--{0}--", sBoundary);
                        sHeader = uploadFileMeta(File, folder, fileName, sBoundaryMiddle);
                        Request.ContentLength = data.Length + sHeader.Length + sUploadData.Length;
                        Request.ContentType = "multipart/form-data; boundary=" + sBoundary;
                    }
                    else
                    {
                        Request.ContentLength = data.Length;
                        Request.ContentType = "application/octet-stream";
                    }

                    using (MemoryStream DataStream = new MemoryStream())
                    {
                        if (bUseMultipartForm)
                            DataStream.Write(Encoding.ASCII.GetBytes(sHeader), 0, sHeader.Length);
                        DataStream.Write(data, 0, data.Length);
                        if (bUseMultipartForm)
                            DataStream.Write(Encoding.ASCII.GetBytes(sUploadData), 0, sUploadData.Length);
                        DataStream.Close();

                        byte[] arr = DataStream.ToArray();
                        using (Stream Rqs = Request.GetRequestStream())
                        {
                            Rqs.Write(arr, 0, (int)Request.ContentLength);
                            Rqs.Close();
                        }
                    }

                    WebResponse Response = await Request.GetResponseAsync();
                    using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                    {
                        string ResponseReaderReadToEndAsync = await ResponseReader.ReadToEndAsync();
                        output(ResponseReaderReadToEndAsync);
                        WriteInfo("uploadFile", ResponseReaderReadToEndAsync);
                        Response.Close();
                        // Fills AktFileInfo from the uploaded item and, for the lock file, its new
                        // eTag.
                        return await ReadUploadFileInfo(ResponseReaderReadToEndAsync, File);
                    }
                }
                catch (WebException ExcW)
                {
                    return await ErrorHandler(ExcW, "uploadFile", true);
                }
                catch (Exception Exc)
                {
                    return Tracer.LogException("uploadFile ", Exc);
                }
            }
        }

        /// <summary>
        /// Queue gives approot:/Queue:/children, which lists the folder's items.
        /// </summary>
        protected override string filesInFolderEndpoint(Folders folder)
        {
            return fileInfoEndpoint + "/" + folder + ":/children";            
        }

        /// <summary>
        /// Fetches one more listing page from the absolute nextLink URL; returns null on failure,
        /// with a 404 not recorded as an error.
        /// </summary>
        public async Task<string> FilesInFolderNextPage(string url )
        {
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(url);
                ResetRequestParameter(true);
                Request.Method = "GET";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));

                Request.ContentType = "application/json";
                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    String ResponseText = await ResponseReader.ReadToEndAsync();
                    Response.Close();
                    return ResponseText;
                }
            }
            catch (WebException ExcW)
            {
                await ErrorHandler(ExcW, "FilesInFolder", false);
            }
            catch (Exception Exc)
            {
                Tracer.LogException("FilesInFolder ", Exc);
            }
            return null;
        }

        /// <summary>
        /// Walks the listing page by page and returns all entries, or null as soon as a page cannot
        /// be read.
        /// </summary>
        public override List<FileListItem> FilesInFolderReturn(string ResponseText)
        {
            List<FileListItem> liItems = new List<FileListItem> ();
            string NextLink = "";
            do
            {
                JsonBase jValues = new JsonBase();
                if (!jValues.Read(ResponseText))
                {
                    Tracer.Info($"FilesInFolderReturn failed ResponseText:{ResponseText}");
                    return null;
                }
                // An empty link means this is the last page.
                NextLink = jValues.root.GetValueString("@odata.nextLink", false);
                JsonBase.JsonItem Value = jValues.root.GetValue("value");
                try
                {
                    if (Value == null)
                    {
                        // The previous message is kept as the technical details of this error.
                        string sLastError=LastError;
                        SetLastError(enError.UngueltigeDaten, "Verzeichnis kann nicht gelesen werden", "FilesInFolder", sLastError);
                        return null;
                    }

                    foreach (JsonBase.JsonItem jiTemp in Value.Items)
                    {
                        FileListItem fli = new FileListItem(jiTemp.GetValueString("name", false));
                        // The creation time goes into LastAccess; size must fit an int, or
                        // int.Parse throws and the whole listing returns null.
                        fli.LastAccess = DateTime.Parse(jiTemp.GetValueString("createdDateTime", false));
                        fli.FileSize = int.Parse(jiTemp.GetValueString("size", false));
                        liItems.Add(fli);
                    }
                    if (string.IsNullOrEmpty(NextLink))
                        return liItems;
                    // The next page is fetched synchronously, by waiting on the task's Result.
                    ResponseText = FilesInFolderNextPage(NextLink).Result;
                }
                catch (Exception Exc)
                {
                    SetLastError(enError.UnknownException, Exc.Message, "FilesInFolderReturn");
                    return null;
                }
            } while (!string.IsNullOrEmpty(NextLink));
            return null;
        }


        protected override void AddAdditionalDownloadHeader(HttpWebRequest Request, KnownFiles File, Folders folder, string fileName)
        {
        }


        /// <summary>
        /// On success the new eTag from the upload becomes the revision the next lock write must
        /// match.
        /// </summary>
        public override async Task<CloudLockReturn> WriteLockFile(string sData, string sRevisionRead, bool bCreate = false)
        {
            byte[] arrBytes = Encoding.UTF8.GetBytes(sData);
            if (await uploadFile(arrBytes, KnownFiles.LockFile))
            {
                sLockCTag = AktFileInfo.FileRevision;
                Tracer.Info($"WriteLockFile sLockCTag:{sLockCTag}");
                return CloudLockReturn.NoError;
            }
            // A rejected If-Match reports VersionError; any other failure reports TechnicalError.
            if (LastErrorId == enError.ETagWrong)
                return CloudLockReturn.VersionError;
            return CloudLockReturn.TechnicalError;
        }

        /// <summary>
        /// downloadFile resets AktFileInfo first, so a failed download leaves sLockCTag empty and
        /// the next lock write goes out without If-Match.
        /// </summary>
        public override async Task<byte[]> ReadLockFile(bool bAutoUnlock)
        {
            byte[] arrBytes = await downloadFile(KnownFiles.LockFile);
            sLockCTag = AktFileInfo.FileRevision;
            Tracer.Info($"ReadLockFile sLockCTag{sLockCTag}");

            return arrBytes;
        }

    }

    /// <summary>
    /// Talks to a partner endpoint with the base class's token handling and config format; no
    /// Authorization header is added to its requests.
    /// </summary>
    internal class eARESTPartner : eAREST
    {
        /// <summary>
        /// Defaults only; readConfigData replaces all of them with the stored values.
        /// </summary>
        protected string sPartnerId = "2001";
        protected string sCompanyId = "GalnelorKundenNr";
        protected string sUserId = "UserGalnelorKunde";
        protected string sPartnerTokenEndpoint = "http://localhost:3097/Token";
        protected string sPartnerEndpoint = "http://api.partner-portal.example/api/Core";

        protected override string configFilename()
        {
            return "eARESTPartner.DAT";
        }

        /// <summary>
        /// Nine items: version 1, expiry, three tokens, then endpoint, partner id, company id and
        /// user id; readConfigData must consume them in the same order.
        /// </summary>
        protected override bool setConfigData()
        {
            AddConfigDataInt(1);
            AddConfigDataDateTime(tokenValidUntil);
            AddConfigDataString(authCode);
            AddConfigDataString(access_token);
            AddConfigDataString(refresh_token);
            AddConfigDataString(sPartnerEndpoint);
            AddConfigDataString(sPartnerId);
            AddConfigDataString(sCompanyId);
            AddConfigDataString(sUserId);

            return true;
        }

        protected override bool readConfigData()
        {
            readConfigDataInt();
            tokenValidUntil = readConfigDataDateTime();
            authCode = readConfigDataString();
            access_token = readConfigDataString();
            refresh_token = readConfigDataString();
            sPartnerEndpoint = readConfigDataString();
            sPartnerId = readConfigDataString();
            sCompanyId = readConfigDataString();
            sUserId = readConfigDataString();

            return true;
        }

        /// <summary>
        /// GETs the partner endpoint and only traces the answer. A web error is recorded and
        /// returns false; any other exception is not caught here.
        /// </summary>
        public async Task<bool> loadMeta()
        {
            AktFileInfo.Reset();
            WriteInfo("loadMeta", "");
            await refreshToken();
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(sPartnerEndpoint);
                Request.Method = "GET";
                ResetRequestParameter(true);

                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string ResponseText = await ResponseReader.ReadToEndAsync();
                    output(ResponseText);
                    WriteInfo("uploadFile", ResponseText);
                    Response.Close();
                }
            }
            catch (WebException ExcW)
            {
                return await ErrorHandler(ExcW, "loadMeta", true);
            }
            return true;
        }

        /// <summary>
        /// Posts the document fields as a JSON object; AddRequestParameter opens it and the brace
        /// added after the last field closes it.
        /// </summary>
        public async Task<bool> uploadMeta(byte[] data, DocInfo docInfo)
        {
            AktFileInfo.Reset();
            WriteInfo("uploadFile " + data.Length.ToString() + " bytes, AccessKey " + docInfo.AccessKey.ToString(), "");
            await refreshToken();
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(sPartnerEndpoint);
                Request.Method = "POST";
                ResetRequestParameter(true);
                AddRequestParameter("CompanyId", sCompanyId, true);
                AddRequestParameter("UserId", sUserId, true);
                AddRequestParameter("AccessKey", docInfo.AccessKey.ToString(), true);
                AddRequestParameter("CreateDate", docInfo.AblageDateTime.ToString(), true);
                AddRequestParameter("DocDate", docInfo.Date.ToString(), true);
                AddRequestParameter("Subject", docInfo.Bezeichnung, true);
                AddRequestParameter("DocType", docInfo.DokTypName, true);
                AddRequestParameter("Tags", docInfo.sTags, true);
                AddRequestParameter("Amount", docInfo.sBetrag, true);
                AddRequestParameter("Tax", docInfo.Steur, true);
                // The object is complete only after this brace; without it the body would end
                // after the Tax pair.
                RequestParameter += "}";
                byte[] ByteArray = Encoding.UTF8.GetBytes(RequestParameter);
                Request.ContentLength = ByteArray.Length;
                Request.ContentType = "application/json";
                using (Stream DataStream = Request.GetRequestStream())
                {
                    DataStream.Write(ByteArray, 0, ByteArray.Length);
                    DataStream.Close();
                }

                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string ResponseText = await ResponseReader.ReadToEndAsync();
                    output(ResponseText);
                    WriteInfo("uploadFile", ResponseText);
                    Response.Close();
                }
            }
            catch (WebException ExcW)
            {
                return await ErrorHandler(ExcW, "uploadFile", true);
            }
            return true;
        }

        /// <summary>
        /// Sends one multipart request with the document fields as a JSON part and the PDF bytes as
        /// a file part.
        /// </summary>
        public async Task<bool> uploadFile(byte[] data, DocInfo docInfo)
        {
            AktFileInfo.Reset();
            WriteInfo("uploadFile " + data.Length.ToString() + " bytes, AccessKey " + docInfo.AccessKey.ToString(), "");
            await refreshToken();
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(sPartnerEndpoint);
                Request.Method = "POST";
                string sUploadData = "", sHeader = "";
                // Fixed boundary; it must not appear as a line in the PDF data.
                string sBoundary = "53D3361A-0604-4773-BB45-9C1DD73CC5FB";
                string sBoundaryMiddle = string.Format("\r\n--{0}\r\n", sBoundary);
                // The closing delimiter is CRLF, "--", the 36-character boundary, "--", CRLF: 44
                // bytes, all ASCII, so its string length matches its byte count.
                sUploadData = string.Format("\r\n--{0}--\r\n", sBoundary);
                ResetRequestParameter(true);
                AddRequestParameter("PartnerId", sPartnerId, true);
                AddRequestParameter("CompanyId", sCompanyId, true);
                AddRequestParameter("UserId", sUserId, true);
                AddRequestParameter("AccessKey", docInfo.AccessKey.ToString(), true);
                AddRequestParameter("CreateDate", docInfo.AblageDateTime.ToString(), true);
                AddRequestParameter("DocDate", docInfo.Date.ToString(), true);
                AddRequestParameter("Subject", docInfo.Bezeichnung, true);
                AddRequestParameter("DocType", docInfo.DokTypName, true);
                AddRequestParameter("Tags", docInfo.sTags, true);
                AddRequestParameter("Amount", docInfo.sBetrag, true);
                AddRequestParameter("Tax", docInfo.Steur, true);
                RequestParameter += "}";
                Request.ContentType = "multipart/form-data; boundary=" + sBoundary;
                // The multipart body has a JSON part named VellazaPartnerDoc followed by the PDF
                // part. The opening boundary has no leading CRLF because it starts the body. The
                // closing boundary adds "--" and a trailing CRLF.
                sHeader = string.Format("--{0}\r\nContent-Type: application/json; charset=UTF-8\r\nContent-Disposition: form-data; name=VellazaPartnerDoc\r\n\r\n{1}{2}Content-Type: application/PDF\r\nContent-Disposition: form-data; name=\"file\"; filename=\"Doc.PDF\"\r\n\r\n", sBoundary, RequestParameter, sBoundaryMiddle);
                // ContentLength counts the UTF-8 bytes of sHeader, matching the header written below.
                byte[] arrHeader = Encoding.UTF8.GetBytes(sHeader);
                // A 10,000-byte PDF with a 600-byte header gives 10,000 + 600 + 44 = 10,644.
                Request.ContentLength = data.Length + arrHeader.Length + sUploadData.Length;

                using (MemoryStream DataStream = new MemoryStream())
                {
                    DataStream.Write(arrHeader, 0, arrHeader.Length);
                    DataStream.Write(data, 0, data.Length);
                    DataStream.Write(Encoding.ASCII.GetBytes(sUploadData), 0, sUploadData.Length);
                    DataStream.Close();

                    byte[] arr = DataStream.ToArray();
                    using (Stream Rqs = Request.GetRequestStream())
                    {
                        Rqs.Write(arr, 0, (int)Request.ContentLength);
                        Rqs.Close();
                    }
                }

                WebResponse Response = await Request.GetResponseAsync();
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string ResponseText = await ResponseReader.ReadToEndAsync();
                    output(ResponseText);
                    WriteInfo("uploadFile", ResponseText);
                    Response.Close();
                }
            }
            catch (WebException ExcW)
            {
                return await ErrorHandler(ExcW, "uploadFile", true);
            }
            // Returns true once the endpoint has answered; the answer itself is only traced.
            return true;
        }
    }
}
