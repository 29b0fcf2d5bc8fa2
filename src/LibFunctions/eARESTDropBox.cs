/*
 * Adapts the generic eAREST cloud client to Dropbox by supplying its endpoints, request bodies,
 * extra headers and parsers for the responses. Request bodies are built by adding parameters to
 * the shared RequestParameter text and closing it with a brace. The fields of each response are
 * read into AktFileInfo or the token fields through value(). The lock file uses optimistic
 * concurrency: ReadLockFile and WriteLockFile record the revision last seen, and
 * AddAdditionalUploadHeader turns that revision into a conditional update. Folder listings are
 * gathered page by page, with FilesInFolderReturn calling FilesInFolderNextPage for as long as
 * Dropbox reports more entries.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LibFunctions
{
    /// <summary>
    /// Dropbox provider: the base class drives the HTTP calls, and these overrides supply what
    /// differs per provider.
    /// </summary>
    internal class eARESTDropBox : eAREST
    {
        /// <summary>
        /// Lifetime in seconds from the last token response, used to compute tokenValidUntil.
        /// </summary>
        protected int expires_in;
        protected string account_id = "";
        protected string uid = "";
        private string sLockId;
        /// <summary>
        /// "**Install**" marks that no lock revision is known yet, which makes lock uploads use
        /// overwrite mode; ReadLockFile and a successful WriteLockFile replace it.
        /// </summary>
        private string sLockRevision = "**Install**";

        public eARESTDropBox() : base()
        {
            sProvider = "Dropbox";
            client_id = "YOUR_DROPBOX_CLIENT_ID";
            client_secret = "YOUR_DROPBOX_CLIENT_SECRET";
            // Stays at MaxValue until a token response or stored config sets a real expiry.
            tokenValidUntil = DateTime.MaxValue;

            createFolderEndpoint = @"https://api.dropboxapi.com/2/files/create_folder_v2";
            uploadFileEndpoint = @"https://content.dropboxapi.com/2/files/upload";
            fileInfoEndpoint = @"https://api.dropboxapi.com/2/files/get_metadata";
            moveFileEndpoint = @"https://api.dropboxapi.com/2/files/move_v2";
            deleteFileEndpoint = @"https://api.dropboxapi.com/2/files/delete_v2";
            userinfoEndpoint = @"https://api.dropboxapi.com/2/users/get_current_account";
            tokenEndpoint = @"https://api.dropbox.com/oauth2/token";

            // Each entry pairs a fragment of Dropbox error output with the enError code it is
            // reported as.
            errorMapper.Add(new ErrorMapperEntry(@"path/insufficient_space", enError.NoSpace));
            errorMapper.Add(new ErrorMapperEntry(@"GET /2/files/download Error:409 path/not_found/", enError.NoDataFound));
            errorMapper.Add(new ErrorMapperEntry(@"{""error_summary"": ""path_lookup/not_found/", enError.NoDataFound));
            errorMapper.Add(new ErrorMapperEntry(@"{""error_summary"": ""path/not_found/", enError.NoDataFound));
            errorMapper.Add(new ErrorMapperEntry(@"POST /2/files/delete_v2 Error:409 Conflict", enError.NoDataFound));
        }

        public override CloudProvider.ProviderTypes ProviderType
        {
            get
            {
                return CloudProvider.ProviderTypes.Dropbox;
            }
        }
        protected override string configFilename()
        {
            return "eARESTDropbox.DAT";
        }

        protected override bool setConfigData()
        {
            // The format version is written first and the fields follow in a fixed order, which
            // readConfigData must read back in exactly the same order.
            AddConfigDataInt(2);
            AddConfigDataDateTime(tokenValidUntil);
            AddConfigDataString(authCode);
            AddConfigDataString(access_token);
            AddConfigDataString(refresh_token);
            return true;
        }

        protected override bool readConfigData()
        {
            int config_Version = readConfigDataInt();
            tokenValidUntil = readConfigDataDateTime();
            authCode = readConfigDataString();
            access_token = readConfigDataString();
            // Version 1 files end after access_token, so refresh_token is read only from version 2
            // or later files.
            if (config_Version > 1)
            {
                refresh_token = readConfigDataString();
            }
            return true;
        }

        protected override string authorizationRequest()
        {
            AddRequestParameter("client_id", client_id, true);
            // Asking for offline access makes Dropbox return a refresh_token, which
            // ReadAdditionToken stores.
            AddRequestParameter("token_access_type", "offline", true);
            StringBuilder requestURL = new StringBuilder(@"https://www.dropbox.com:443/1/oauth2/authorize?");
            requestURL.Append(RequestParameter);
            return requestURL.ToString();
        }

        protected override string tokenRequestBody()
        {
            // Only the client and grant parameters are added here; any authorization code already
            // in RequestParameter from the base flow stays in the body.
            AddRequestParameter("client_id", client_id, true);
            AddRequestParameter("client_secret", client_secret, true);
            AddRequestParameter("grant_type", "authorization_code", true);
            return RequestParameter;
        }

        protected override bool ReadAdditionToken(string tokenBody)
        {
            access_token = value("access_token", tokenBody);
            account_id = value("account_id", tokenBody);
            uid = value("uid", tokenBody);
            expires_in = int.Parse(value("expires_in", tokenBody));
            // Ten seconds are taken off so the token is renewed before Dropbox rejects it;
            // expires_in 14400 gives now plus 14390 seconds.
            tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(expires_in - 10);
            refresh_token = value("refresh_token", tokenBody);
            return true;
        }

        /// <summary>
        /// Same as ReadAdditionToken but leaves refresh_token untouched, so the stored refresh
        /// token keeps working after a refresh.
        /// </summary>
        protected override bool ReadAdditionRefreshToken(string tokenBody)
        {
            access_token = value("access_token", tokenBody);
            account_id = value("account_id", tokenBody);
            uid = value("uid", tokenBody);
            expires_in = int.Parse(value("expires_in", tokenBody));
            tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(expires_in - 10);
            return true;
        }

        protected override bool ReadUserInfo(string accountInfo)
        {
            userName = value("display_name", accountInfo);
            ClientEmail = value("email", accountInfo);
            return true;
        }

        protected override string createFolderRequestBody(string folder)
        {
            // The folder name gets a leading slash, so "Documents" becomes "/Documents"; with
            // autorename off, an existing name is not replaced by a renamed copy.
            AddRequestParameter("path", "/" + folder, true);
            AddRequestParameter("autorename", false);
            // The closing brace finishes the JSON object that AddRequestParameter started.
            RequestParameter += "}";
            return RequestParameter;
        }

        protected override bool ReadCreateFolderInfo(string Info)
        {
            return true;
        }

        public override string uploadFileMeta(KnownFiles File, Folders folder, string fileName, string delimiter)
        {
            // Multipart part header for the file content; the delimiter passed in must already
            // include the boundary line.
            return $"{delimiter}Content-Disposition: form-data; name=\"file\"; filename=\"{fileName}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
        }

        protected override void AddAdditionalUploadHeader(HttpWebRequest Request, KnownFiles File, Folders folder, string fileName)
        {
            // Once a revision is known, the lock file is uploaded in update mode against that
            // revision with strict_conflict, so Dropbox only accepts it if the stored file still
            // has that revision and another writer's change makes the upload fail.
            if (File == KnownFiles.LockFile && !sLockRevision.Equals("**Install**"))
            {
                Request.Headers.Add(string.Format("Dropbox-API-Arg: " +
                    "{{\"path\": \"{0}\",\"mode\": {{\".tag\":\"update\",\"update\":\"{1}\"}},\"autorename\": false,\"mute\": false,\"strict_conflict\": true}}",
                    BuildPath(File, folder, fileName), sLockRevision));
                var dateiInfo = Request.Headers["Dropbox-API-Arg"];
                Tracer.Info(string.Format("Dropbox-API-Arg:{0}", dateiInfo));
            }
            else
            {
                // Every other file, and the lock file before any revision is known, is written in
                // overwrite mode.
                Request.Headers.Add(string.Format("Dropbox-API-Arg: " +
                    "{{\"path\": \"{0}\",\"mode\": \"overwrite\",\"autorename\": false,\"mute\": false}}", BuildPath(File, folder, fileName)));
            }
        }

        protected async override Task<bool> ReadUploadFileInfo(string Info, KnownFiles file)
        {
            try
            {
                AktFileInfo.FileId = value("id", Info);
                AktFileInfo.FileRevision = value("rev", Info);
                AktFileInfo.sLastUpdate = value("server_modified", Info);
                AktFileInfo.LastUpdate = DateTime.MinValue;
                // TryParse lets an unparsable server_modified leave LastUpdate at
                // DateTime.MinValue instead of failing the upload.
                DateTime.TryParse(AktFileInfo.sLastUpdate, out AktFileInfo.LastUpdate);
            }
            catch (Exception e)
            {
                // Any other failure while reading the response is logged, and the result of
                // LogException is returned.
                return Tracer.LogException(string.Format("ReadUploadFileInfo Dropbox sLastUpdate:{0} {1}", AktFileInfo.sLastUpdate, Info), e);
            }
            return true;
        }

        protected override async Task<string> downloadFileEndpoint(KnownFiles File, Folders folder, string fileName)
        {
            // The same URL serves every file; the path travels in the Dropbox-API-Arg header added
            // by AddAdditionalDownloadHeader.
            return @"https://content.dropboxapi.com/2/files/download";
        }

        protected override void AddAdditionalDownloadHeader(HttpWebRequest Request, KnownFiles File, Folders folder, string fileName)
        {
            Request.Headers.Add(string.Format("Dropbox-API-Arg: " +
                "{{\"path\": \"{0}\"}}", BuildPath(File, folder, fileName)));
        }

        protected override bool ReadDownloadFileInfo(string Info)
        {
            // Download metadata is parsed with the same rules as a metadata request.
            return ReadFileInfoInfo(Info);
        }

        protected override string fileInfoRequestBody(KnownFiles File, Folders folder, string fileName)
        {
            AddRequestParameter("path", BuildPath(File, folder, fileName), true);
            RequestParameter += "}";
            return RequestParameter;
        }

        protected override bool ReadFileInfoInfo(string Info)
        {
            AktFileInfo.FileId = value("id", Info);
            AktFileInfo.FileRevision = value("rev", Info);
            AktFileInfo.sLastUpdate = value("server_modified", Info);
            // Convert.ToDateTime throws on a missing or unparsable timestamp, so unlike
            // ReadUploadFileInfo this reports failure by exception.
            AktFileInfo.LastUpdate = System.Convert.ToDateTime(AktFileInfo.sLastUpdate);
            return true;
        }

        protected override string moveFileRequestBody(string filepath, string newFilepath)
        {
            // Both paths are passed as given, so callers must supply full Dropbox paths with their
            // leading slash.
            AddRequestParameter("from_path", filepath, true);
            AddRequestParameter("to_path", newFilepath, true);
            RequestParameter += "}";
            return RequestParameter;
        }

        protected override bool ReadMoveFileInfo(string Info)
        {
            AktFileInfo.FileId = value("id", Info);
            AktFileInfo.FileRevision = value("rev", Info);
            AktFileInfo.sLastUpdate = value("server_modified", Info);
            AktFileInfo.LastUpdate = System.Convert.ToDateTime(AktFileInfo.sLastUpdate);

            return true;
        }

        protected override string deleteFileRequestBody(KnownFiles File, Folders folder, string fileName)
        {
            AddRequestParameter("path", BuildPath(File, folder, fileName), true);
            RequestParameter += "}";
            return RequestParameter;
        }

        protected override bool ReadDeleteFileInfo(string Info)
        {
            // Reads the same fields as the metadata response into AktFileInfo.
            AktFileInfo.FileId = value("id", Info);
            AktFileInfo.FileRevision = value("rev", Info);
            AktFileInfo.sLastUpdate = value("server_modified", Info);
            AktFileInfo.LastUpdate = System.Convert.ToDateTime(AktFileInfo.sLastUpdate);
            return true;
        }

        protected override string filesInFolderRequestBody(Folders folder)
        {
            // The enum name becomes the folder path, for example "/Documents"; recursive false
            // lists only direct children.
            AddRequestParameter("path", "/" + folder.ToString(), true);
            AddRequestParameter("recursive", false);
            RequestParameter += "}";
            return RequestParameter;
        }

        protected override string filesInFolderEndpoint(Folders folder)
        {
            // The folder argument does not change the URL; FilesInFolderNextPage adds "/continue"
            // to it for later pages.
            return @"https://api.dropboxapi.com/2/files/list_folder";
        }

        /// <summary>
        /// Posts a paging cursor to list_folder/continue and returns the raw JSON body; errors are
        /// reported through ErrorHandler or the tracer, and null is returned.
        /// </summary>
        public async Task<string> FilesInFolderNextPage(string Cursor)
        {
            try
            {
                // Folders.Documents only fills the parameter, since the endpoint is the same for
                // every folder.
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(filesInFolderEndpoint(Folders.Documents) + "/continue");

                ResetRequestParameter(true);
                Request.Method = "POST";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                Request.ContentType = "application/json";
                // The cursor is placed into the JSON as is and the body is encoded as ASCII, with
                // ContentLength set to that byte count.
                string body = string.Format("{{\"cursor\":\"{0}\"}}", Cursor);
                byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
                Request.ContentLength = bodyBytes.Length;
                using (var stream = Request.GetRequestStream())
                {
                    await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                    stream.Close();
                }
                WebResponse Response = await Request.GetResponseAsync();              
                using (var ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string response = await ResponseReader.ReadToEndAsync();
                    Response.Close();
                    return response;
                }
            }
            catch (WebException ex)
            {
                await ErrorHandler(ex, "FilesInFolder", false);
            }
            catch (Exception ex)
            {
                Tracer.LogException("FilesInFolder ", ex);
            }
            return null;
        }

        /// <summary>
        /// Collects every page of a listing: each response is parsed, its entries are added, and if
        /// has_more is set the next page is fetched synchronously and the loop repeats; the list is
        /// returned when a page reports no more.
        /// </summary>
        public override List<FileListItem> FilesInFolderReturn(string ResponseText)
        {
            List<FileListItem> FileList = new List<FileListItem>();
            string Cursor = "";
            bool bHasMore = false;
            try
            {
                do
                {
                    JsonBase json = new JsonBase();
                    // Unreadable JSON returns null, even if earlier pages were already collected.
                    if (json.Read(ResponseText) == false) return null;
                    JsonBase.JsonItem Arr = json.root.GetValue("entries");
                    string sHasMore = json.root.GetValueString("has_more", false);
                    Cursor = json.root.GetValueString("cursor", false);
                    // The flag is compared without regard to case, so a JSON true counts as more
                    // pages.
                    bHasMore = sHasMore.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                    if (Arr == null)
                    {
                        string sErrorVorher = LastError;
                        SetLastError(enError.UngueltigeDaten,
                            "DropBox Verzeichnis kann nicht gelesen werden",
                            "FilesInFolder", sErrorVorher, false);
                        // A page without entries records an error but still returns the entries
                        // gathered so far, if any.
                        if (FileList.Count > 0) return FileList;
                        return null;
                    }
                    foreach (var f in Arr.Items)
                    {
                        var newFile = new FileListItem(f.GetValueString("name", false));
                        DateTime dtModified;
                        // A missing or unparsable date or size leaves that property of the
                        // FileListItem at its default.
                        if (DateTime.TryParse(f.GetValueString("server_modified", false), out dtModified)) newFile.LastAccess = dtModified;
                        int iSize;
                        if (int.TryParse(f.GetValueString("size", false), out iSize)) newFile.FileSize = iSize;
                        FileList.Add(newFile);
                    }

                    if (bHasMore)
                    {
                        ResponseText = FilesInFolderNextPage(Cursor).Result;
                    }
                    else
                    {
                        return FileList;
                    }
                } while (bHasMore);
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while fetching the next page, records
                // UnknownException and ends in null.
                SetLastError(enError.UnknownException, ex.Message, "FilesInFolderReturn", "",false);
            }
            return null;
        }

        /// <summary>
        /// Uploads the UTF-8 text as the lock file; the conditional revision comes from
        /// sLockRevision via AddAdditionalUploadHeader, not from the arguments.
        /// </summary>
        public async override Task<CloudLockReturn> WriteLockFile(string sData, string sRevisionRead, bool bCreate = false)
        {
            byte[] data = (Encoding.UTF8.GetBytes(sData));
            if (await uploadFile(data, KnownFiles.LockFile, Folders.Documents, ""))
            {
                // Storing the new revision lets the next write update against the file this call
                // just wrote.
                sLockRevision = AktFileInfo.FileRevision;
                return CloudLockReturn.NoError;
            }
            return CloudLockReturn.TechnicalError;
        }

        /// <summary>
        /// Downloads the lock file and records its id and revision, so the following WriteLockFile
        /// succeeds only if nobody changed it in between.
        /// </summary>
        public override async Task<byte[]> ReadLockFile(bool bAutoUnlock)
        {
            var data = await downloadFile(KnownFiles.LockFile, Folders.Documents, "");
            sLockId = AktFileInfo.FileId;
            sLockRevision = AktFileInfo.FileRevision;
            Tracer.Info(string.Format("ReadLockFile FileId{0}, Rev:{1}", sLockId, sLockRevision));
            return data;
        }
    }
}
