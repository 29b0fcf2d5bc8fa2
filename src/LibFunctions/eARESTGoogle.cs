/*
 * Connects the cloud REST layer to Google Drive's app-data space, where files are addressed by ID
 * rather than by path. It obtains OAuth tokens with a PKCE challenge, keeps them in a config
 * record, and resolves the logical folders Database, Queue and Documents to Drive folder IDs.
 * ReadDir is the listing query on which GetFileId, fileInfo, deleteFile, moveFile and the download
 * endpoint build. A lock file, created under an ID generated in advance and kept in IDs.DAT, acts
 * as an optimistic lock whose Drive version WriteLockFile checks. Startup has to run first: it
 * loads folder IDs, loads or regenerates the ID file, creates a missing lock file and removes
 * duplicates.
 */
using System;
using System.Threading.Tasks;

using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace LibFunctions
{
    /// <summary>
    /// Provider subclass of eAREST whose folder and lock-file IDs live in instance fields; they
    /// stay null or empty until ReadFileIds, Startup or GenerateFileIds fill them, and every
    /// request that goes through FolderId depends on them.
    /// </summary>
    internal class eARESTGoogle : eAREST
    {
        /// <summary>
        /// Token lifetime in seconds from the latest token or refresh response; within this class
        /// it is only used to derive tokenValidUntil.
        /// </summary>
        protected int expires_in;

        /// <summary>
        /// PKCE verifier created anew by each authorizationRequest and sent again by
        /// tokenRequestBody, so the token request must follow the authorization request on the same
        /// instance.
        /// </summary>
        protected string code_verifier = "";
        /// <summary>
        /// Taken from each token response and persisted with the other tokens by setConfigData.
        /// </summary>
        protected string id_token = "";
        /// <summary>
        /// Drive IDs of the Database, Queue and Documents folders, filled by ReadFileIds; while
        /// they are still null, ReadDir and FilesInFolder refuse the request with UngueltigeDaten
        /// unless the last error is Unauthorized.
        /// </summary>
        protected string DatabaseFolderID;
        protected string QueueFolderID;
        protected string DocumentsFolderID;
        /// <summary>
        /// Name of the ID file in the Database folder; its content is two IDs separated by '\n',
        /// the first of which is the lock file's ID.
        /// </summary>
        protected string sGoogleIdFile = "IDs.DAT";

        /// <summary>
        /// ID under which WriteLockFile creates and updates the lock file; it is set from the ID
        /// file in Startup or by GenerateFileIds, and deleteFile uses it directly for the lock file
        /// without a lookup.
        /// </summary>
        protected string sLockFileId = "";

        protected string sAktDBFileId = "";
        /// <summary>
        /// Field list appended to the upload URL so that the upload response carries id, version
        /// and modifiedTime for ReadUploadFileInfo.
        /// </summary>
        protected string sFileFields = "fields=id,version,name,originalFilename,size,createdTime,modifiedTime,trashed";
        /// <summary>
        /// Lock-file version as last read or written: ReadLockFile sets it to 0 and then to the
        /// version read, or to -1 after too many retries; creation sets it to 0; WriteLockFile
        /// expects Drive to return exactly this value plus one.
        /// </summary>
        protected int nReadLogVersion = -1;

        /// <summary>
        /// Sets the Drive endpoints; moveFileEndpoint stays empty because moveFile builds its PATCH
        /// URL from deleteFileEndpoint, which is the plain files endpoint.
        /// </summary>
        public eARESTGoogle()
        {
            sProvider = "Google Drive";
            client_id = "YOUR_CLIENT_ID.apps.googleusercontent.com";
            client_secret = "YOUR_CLIENT_SECRET";
            createFolderEndpoint = "https://www.googleapis.com/drive/v3/files";

            bUseMultipartForm = true;
            uploadFileEndpoint = "https://www.googleapis.com/upload/drive/v3/files";

            fileInfoEndpoint = "https://www.googleapis.com/drive/v3/files";
            moveFileEndpoint = "";

            deleteFileEndpoint = "https://www.googleapis.com/drive/v3/files";

            userinfoEndpoint = "https://www.googleapis.com/drive/v3/about?fields=user";
            tokenEndpoint = "https://www.googleapis.com/oauth2/v4/token";

            // Maps an error body containing this invalid_grant text to Unauthorized, so a rejected
            // token grant is reported as an authorization problem.
            errorMapper.Add(new ErrorMapperEntry("{\n  \"error\": \"invalid_grant\"", enError.Unauthorized));
        }


        /// <summary>
        /// Chooses the Drive folder ID for a request. Every known file (anything but ByFilename) is
        /// placed in the Database folder whatever folder is passed; for ByFilename the folder enum
        /// decides. An unknown folder records UngueltigeDaten and returns "", and ReadDir treats ""
        /// as a request to list the root folders.
        /// </summary>
        protected string FolderId(KnownFiles File, Folders folder)
        {
            if (File != KnownFiles.ByFilename) return DatabaseFolderID;
            if (folder == Folders.Database) return DatabaseFolderID;
            if (folder == Folders.Documents) return DocumentsFolderID;
            else if (folder == Folders.Queue) return QueueFolderID;
            else
            {
                SetLastError(enError.UngueltigeDaten, string.Format("{0} ist ungültig", folder), "FolderId");
                return "";
            }
        }

        public override CloudProvider.ProviderTypes ProviderType { get { return CloudProvider.ProviderTypes.Google; } }


        #region config

        protected override string configFilename() { return "eARESTGoogle.DAT"; }
        /// <summary>
        /// Appends a leading format number 1 and then the token fields; readConfigData reads them
        /// back in exactly this order, so both methods must change together.
        /// </summary>
        protected override bool setConfigData()
        {
            AddConfigDataInt(1);
            AddConfigDataDateTime(tokenValidUntil);
            AddConfigDataString(authCode);
            AddConfigDataString(access_token);
            AddConfigDataString(refresh_token);
            AddConfigDataString(id_token);
            return true;
        }

        protected override bool readConfigData()
        {
            // Reads and discards the leading format number written by setConfigData.
            readConfigDataInt();
            tokenValidUntil = readConfigDataDateTime();
            authCode = readConfigDataString();
            access_token = readConfigDataString();
            refresh_token = readConfigDataString();
            id_token = readConfigDataString();
            return true;
        }

        #endregion
        #region authorization

        /// <summary>
        /// Builds the authorization URL with a scope limited to the app-data folder and an S256
        /// PKCE challenge, which is the unpadded base64url encoding of the SHA-256 hash of the
        /// verifier kept in code_verifier.
        /// </summary>
        protected override string authorizationRequest()
        {
            AddRequestParameter("client_id", client_id, true);
            AddRequestParameter("scope", "https://www.googleapis.com/auth/drive.appfolder", true);
            code_verifier = randomDataBase64url(32);
            String code_challenge = base64urlencodeNoPadding(sha256(code_verifier));
            AddRequestParameter("code_challenge", code_challenge, true);
            AddRequestParameter("code_challenge_method", "S256", true);
            return "https://accounts.google.com/o/oauth2/v2/auth" + "?" + RequestParameter;
        }

        /// <summary>
        /// Adds the client credentials, the authorization_code grant type and the verifier that
        /// matches the challenge sent by the latest authorizationRequest.
        /// </summary>
        protected override string tokenRequestBody()
        {
            AddRequestParameter("client_id", client_id, true);
            AddRequestParameter("client_secret", client_secret, true);
            AddRequestParameter("grant_type", "authorization_code", true);
            AddRequestParameter("code_verifier", code_verifier, true);
            return RequestParameter;
        }

        /// <summary>
        /// Parses a token response. A missing or non-numeric expires_in throws inside int.Parse and
        /// makes the method return false without recording an error; fields assigned before that
        /// point keep their new values.
        /// </summary>
        protected override bool ReadAdditionToken(string tokenBody)
        {
            try
            {
                access_token = value("access_token", tokenBody);
                refresh_token = value("refresh_token", tokenBody);
                expires_in = int.Parse(value("expires_in", tokenBody));
                // Marks the token as expired 10 seconds early: expires_in 3600 gives a validity of
                // now plus 3590 seconds.
                tokenValidUntil = DateTime.Now.AddSeconds((expires_in - 10));
                id_token = value("id_token", tokenBody);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as ReadAdditionToken for a refresh response, but refresh_token is left as it is and
        /// a parse failure is recorded as UngueltigeDaten with the exception message.
        /// </summary>
        protected override bool ReadAdditionRefreshToken(string tokenBody)
        {
            try
            {
                access_token = value("access_token", tokenBody);
                expires_in = int.Parse(value("expires_in", tokenBody));
                tokenValidUntil = DateTime.Now.AddSeconds((expires_in - 10));
                id_token = value("id_token", tokenBody);
            }
            catch (Exception ex)
            {
                return SetLastError(enError.UngueltigeDaten, "Google Server liefert ungültige Daten", "ReadAdditionRefreshToken", ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Treats the cloud as reachable only when a token refresh succeeds and DocumentsFolderID
        /// is already known; an empty folder ID returns false without recording a new error.
        /// </summary>
        public override async Task<bool> CheckCloudConnect()
        {
            enError LastErrorIdSave = LastErrorId;
            if (!await refreshToken()) {
                /* Damit ältere Rückgabe nicht mit refreshToken überschrieben wird */
                if (LastErrorIdSave == enError.Unauthorized) LastErrorId = LastErrorIdSave;
                return false; 
            }
            if (string.IsNullOrEmpty(DocumentsFolderID)) return false;
            return true;
        }

        #endregion

        #region protected functions

        /// <summary>
        /// Takes displayName and emailAddress from the response of the about?fields=user endpoint.
        /// </summary>
        protected override bool ReadUserInfo(string accountInfo)
        {
            userName = value("displayName", accountInfo);
            ClientEmail = value("emailAddress", accountInfo);
            return true;
        }
        /// <summary>
        /// Builds the folder creation body: name and folder mime type through AddRequestParameter,
        /// then a parents entry naming appDataFolder and the closing brace, so new folders are
        /// created inside the app-data space.
        /// </summary>
        protected override string createFolderRequestBody(string folder)
        {
            //POST https://www.googleapis.com/drive/v3/files
            AddRequestParameter("name", folder, true);
            AddRequestParameter("mimeType", "application/vnd.google-apps.folder", true);
            RequestParameter += string.Format(",\"{0}\":{1}", "parents", "[\"appDataFolder\"]");
            RequestParameter += "}";
            return RequestParameter;
        }

        /// <summary>
        /// Folder IDs are not taken from the creation response; ReadFileIds finds them by listing
        /// the root.
        /// </summary>
        protected override bool ReadCreateFolderInfo(string Info)
        {
            return true;
        }

        // https://developers.google.com/drive/api/v3/reference/files/update
        protected override string getUploadFileEndpoint(string sPath){
            // The path argument is ignored; the target folder travels in the metadata part built
            // by uploadFileMeta, and the appended field list makes the response usable for
            // ReadUploadFileInfo.
            return uploadFileEndpoint + "?uploadType=multipart&"+ sFileFields;
        }
        /// <summary>
        /// Builds the JSON metadata part of a multipart upload and opens the binary part. For
        /// fileName "a.pdf" in Documents the metadata is name "a.pdf" with parents
        /// [DocumentsFolderID]; for a known file the parent is always DatabaseFolderID.
        /// </summary>
        public override string uploadFileMeta(KnownFiles File, Folders folder, string fileName, string delimiter)
        {
            return string.Format("{0}Content-Type: application/json; charset=UTF-8\r\n\r\n{{\n\"name\":\"{1}\",\r\n\"parents\":[\"{2}\"]\r\n}}\r\n{3}Content-Type: application/octet-stream\r\n\r\n",
                                        delimiter, fileName, FolderId(File, folder), delimiter);
        }


        /// <summary>
        /// Fills AktFileInfo from the upload response (id, version, modifiedTime); only an AktDB
        /// upload additionally logs name, original name, dates, size and ID.
        /// </summary>
        protected override async Task<bool> ReadUploadFileInfo(string Info, KnownFiles file)
        {
            JsonBase info = new JsonBase();
            info.Read(Info);
            AktFileInfo.FileId = info.root.GetValueString("id");
            AktFileInfo.FileRevision = info.root.GetValueString("version");
            string sDate = info.root.GetValueString("modifiedTime");
            AktFileInfo.LastUpdate = Convert.ToDateTime(sDate);
            if (file != KnownFiles.AktDB) return true;
            Tracer.Info(string.Format("{0} originalFilename:{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                info.root.GetValueString("name"),
                info.root.GetValueString("originalFilename"),
                info.root.GetValueString("createdTime"),
                info.root.GetValueString("modifiedTime"),
                info.root.GetValueString("size"),
                info.root.GetValueString("id")));

            return true;
        }

        /// <summary>
        /// Same parsing as ReadUploadFileInfo, but it also keeps the raw modifiedTime text in
        /// sLastUpdate and always logs; WriteLockFile relies on it for the returned version.
        /// </summary>
        protected bool ReadFileInfo(string Info)
        {
            JsonBase info = new JsonBase();
            info.Read(Info);
            AktFileInfo.FileId = info.root.GetValueString("id");
            AktFileInfo.FileRevision = info.root.GetValueString("version");
            AktFileInfo.sLastUpdate = info.root.GetValueString("modifiedTime");
            AktFileInfo.LastUpdate = Convert.ToDateTime(AktFileInfo.sLastUpdate);
            Tracer.Info(string.Format("{0} originalFilename:{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                info.root.GetValueString("name"),
                info.root.GetValueString("originalFilename"),
                info.root.GetValueString("createdTime"),
                info.root.GetValueString("modifiedTime"),
                info.root.GetValueString("size"),
                info.root.GetValueString("id")));
            return true;
        }

        // https://developers.google.com/drive/api/v3/reference/files/get
        protected override async Task<string> downloadFileEndpoint(KnownFiles File, Folders folder, string fileName)
        {
            string sUrl;
            // Looks the file ID up first; an empty ID (missing file, unresolved duplicate, listing
            // failure or Unauthorized) yields an empty URL and leaves GetFileId's error in place.
            // The alt=media parameter requests the file content rather than its metadata.
            string Id = await GetFileId(File, folder, fileName);
            if (string.IsNullOrEmpty(Id)) return "";
            sUrl = "https://www.googleapis.com/drive/v3/files/" + Id + "?alt=media";
            return sUrl;
        }

        protected override bool ReadDownloadFileInfo(string Info)
        {
            return true;
        }

        /// <summary>
        /// Adds a parents entry naming appDataFolder to RequestParameter and closes the JSON
        /// object.
        /// </summary>
        protected override string fileInfoRequestBody(KnownFiles File, Folders folder, string fileName)
        {
            RequestParameter += string.Format(",\"{0}\":{1}", "parents", "[{\"id\": \"appDataFolder\"}]");
            RequestParameter += "}";
            return RequestParameter;
        }

        protected override bool ReadFileInfoInfo(string Info)
        {
            return true;
        }

        /// <summary>
        /// Looks the file up by listing its folder by name instead of a metadata request. Known
        /// files are redirected to the Database folder and their fixed name. A failed listing gives
        /// UngueltigeDaten, no match gives NoDataFound (logged only when LogNotFoundError is set),
        /// and more than one match logs every copy and gives DataDuplicate without choosing one.
        /// </summary>
        public override async Task<bool> fileInfo(KnownFiles File, Folders folder = Folders.Documents, string fileName = "", bool LogNotFoundError = true)
        {
            // Reset comes first, so a lookup that fails leaves AktFileInfo empty instead of
            // holding the previous file's data.
            AktFileInfo.Reset();
            WriteInfo("fileInfo " + BuildPath(File, folder, fileName), "");
            if (File != KnownFiles.ByFilename)
            {
                folder = Folders.Database;
                fileName = KnownFileName(File);
            }
            JsonBase.JsonItem Found = await ReadDir(FolderId(File, folder), fileName);
            if (Found == null)
            {
                // LastError is saved before SetLastError replaces it, so the listing's own error
                // travels along as the detail text.
                string sLocalLastError = LastError;
                return SetLastError(enError.UngueltigeDaten, "Verzeichnis kann nicht gelesen werden", "fileInfo", sLocalLastError);
            }
            if (Found.Items.Count == 0)
                return SetLastError(enError.NoDataFound, string.Format("File:{0}, folder:{1}, fileName:{2} nicht gefunden", File, folder, fileName), "fileInfo", "", LogNotFoundError);
            if (Found.Items.Count > 1)
            {
                foreach (JsonBase.JsonItem Item in Found.Items)
                    Tracer.Info(string.Format("fileInfo {0} originalFilename:{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                        Item.GetValueString("name"),
                        Item.GetValueString("originalFilename"),
                        Item.GetValueString("createdTime"),
                        Item.GetValueString("modifiedTime"),
                        Item.GetValueString("size"),
                        Item.GetValueString("id")));
                return SetLastError(enError.DataDuplicate, string.Format("File:{0}, folder:{1}, fileName:{2}  mehrfach vorhanden", File, folder, fileName), "fileInfo");
            }
            AktFileInfo.FileId = Found.GetValueString("id");
            AktFileInfo.FileRevision = Found.GetValueString("version");
            string sDate = Found.GetValueString("modifiedTime");
            // Falls back to createdTime when the listing returns no modifiedTime.
            if (string.IsNullOrEmpty(sDate)) sDate = Found.GetValueString("createdTime");
            AktFileInfo.LastUpdate = Convert.ToDateTime(sDate);
            return true;
        }

        //  https://developers.google.com/drive/api/v3/reference/files/update
        protected override string moveFileRequestBody(string filepath, string newFilepath)
        {
            // moveFile builds its own JSON body, so the current RequestParameter is returned
            // unchanged.
            return RequestParameter;
        }

        protected override bool ReadMoveFileInfo(string Info)
        {
            return true;
        }

        // https://developers.google.com/drive/api/v3/reference/files/delete
        protected override string deleteFileRequestBody(KnownFiles File, Folders folder, string fileName)
        {
            // The Drive delete request carries no body; deleteFile and deleteFileById send DELETE
            // without one.
            return "";
        }

        protected override bool ReadDeleteFileInfo(string Info)
        {
            return true;
        }

        #endregion

        #region interface

        /// <summary>
        /// Prepares the provider: loads the folder IDs, reads the ID file (regenerating it when
        /// absent), ensures a single lock file exists whose ID matches the stored one, and finally
        /// removes duplicate database files. Any exception ends in Tracer.LogException.
        /// </summary>
        public override async Task<bool> Startup()
        {
            byte[] data;
            try
            {
                // Folder IDs come first because every later lookup resolves the Database folder
                // through FolderId; the error is then cleared so the check below sees only the
                // download's result.
                if (!await ReadFileIds()) return false;
                ResetLastError();
                data = await downloadFile(KnownFiles.ByFilename, Folders.Database, sGoogleIdFile);
                if (data == null)
                {
                    // Only NoDataFound leads to regeneration; any other download failure ends
                    // Startup. After GenerateFileIds has uploaded a new ID file, it is downloaded
                    // again.
                    if (LastErrorId != enError.NoDataFound) return SetLastError(enError.NoDataFound, "Google Startup Read FileIds failed", "Startup");
                    SetLastError(enError.NoDataFound, "Google Startup keine ID's gefunden. Neu generieren", "Startup");
                    if (!await GenerateFileIds(false)) return SetLastError(enError.NoDataFound, "Google Startup GenerateFileIds failed", "Startup");
                    data = await downloadFile(KnownFiles.ByFilename, Folders.Database, sGoogleIdFile);
                }
                if (data == null) return SetLastError(enError.NoDataFound, "Google Startup keine ID's gefunden", "Startup");
                string sData = Encoding.UTF8.GetString(data);
                if (sData == null) return SetLastError(enError.NoDataFound, "Google Startup sData ist null", "Startup");
                // The ID file must split into exactly two entries: "L\nX" gives two and passes,
                // while a trailing newline, "L\nX\n", gives three and fails.
                string[] IDs = sData.Split('\n');
                if (IDs.Length != 2) return SetLastError(enError.NoDataFound, "Google Startup GoogleIdFile Format ungültig. Entries:" + IDs.Length.ToString(), "Startup");
                sLockFileId = IDs[0];
                if (string.IsNullOrEmpty(sLockFileId)) return SetLastError(enError.NoDataFound, "Google Startup GoogleIdFile sLockFileId Empty: " + sData, "Startup");
                // Lists the lock file by name in the Database folder to check that it exists and
                // carries the stored ID.
                JsonBase.JsonItem Found = await ReadDir(FolderId(KnownFiles.LockFile, Folders.Database), KnownFileName(KnownFiles.LockFile));
                if (Found == null || Found.Items.Count == 0)
                {
                    string sLocalLastError = LastError;
                    SetLastError(enError.UngueltigeDaten, "Google Verzeichnis Lockfile nicht gefunden", "Startup", sLocalLastError); /* Bei Install-Companies nicht vorhanden*/
                    // Lock content has the form "1;<UTC time in 'u' format>;<device>;<account>;".
                    string sLockdata = string.Format("{0};{1};{2};{3};",
                                1,
                                DateTime.UtcNow.ToString("u"),
                                CysaTia.App.databaseManager.getDevice(),
                                CysaTia.App.databaseManager.getUserAccount());
                    // Creates the lock file under sLockFileId. If Drive answers with reason
                    // fileIdNotUsable, new IDs are generated; since no lock file exists then,
                    // GenerateFileIds finds none, takes its first generated ID as the lock ID and
                    // creates the lock file itself. Any other failure ends Startup.
                    if ((await WriteLockFile(sLockdata,"", true)) != CloudLockReturn.NoError) /* Neuanlage */
                    {
                        string sReason = GetErrorDetails("reason");
                        if (!string.IsNullOrEmpty(sReason) && sReason.Equals("fileIdNotUsable", StringComparison.OrdinalIgnoreCase)){
                            Tracer.Error("Logdatei ist verlorengegangen und bei der Neuanlage ungültige ID erkannt. Neuer Versuch mit neuen ID's");
                            if (!await GenerateFileIds(false)) return SetLastError(enError.NoDataFound, "Google Startup GenerateFileIds for New LockFile failed", "Startup");
                        }
                        else return SetLastError(enError.UngueltigeDaten, "Google Verzeichnis Lockfile nicht gefunden. Neuanlage failed", "Startup", "sDetailError:" + sReason);
                    }
                    // Lists again so that the checks below work on the lock file just created.
                    Found = await ReadDir(FolderId(KnownFiles.LockFile, Folders.Database), KnownFileName(KnownFiles.LockFile));
                    if (Found == null || Found.Items.Count == 0) return SetLastError(enError.UngueltigeDaten, "Google Verzeichnis Lockfile nicht gefunden. Neuanlage ReadDir failed again", "Startup"); /* Bei Install-Companies nicht vorhanden*/
                }
                // Deletes every listed lock file whose ID differs from the stored one and logs the
                // outcome; Found is not read again, so Items[0] below is still the first entry of
                // this listing.
                if (Found.Items.Count > 1)
                {
                    foreach (JsonBase.JsonItem Item in Found.Items)
                    {
                        string sId = Item.GetValueString("id");
                        if (!sLockFileId.Equals(sId))
                        {
                            if (await deleteFileById(sId)) Tracer.Error(string.Format("ungültige Lockdatei gelöscht {0} originalFilename;{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                                Item.GetValueString("name"),
                                Item.GetValueString("originalFilename"),
                                Item.GetValueString("createdTime"),
                                Item.GetValueString("modifiedTime"),
                                Item.GetValueString("size"),
                                sId));
                            else Tracer.Error(string.Format("ungültige Lockdatei konnte nicht gelöscht werden {0} originalFilename;{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                                Item.GetValueString("name"),
                                Item.GetValueString("originalFilename"),
                                Item.GetValueString("createdTime"),
                                Item.GetValueString("modifiedTime"),
                                Item.GetValueString("size"),
                                sId));

                        }
                    }
                }
                JsonBase.JsonItem LockFileInfo = Found.Items[0];
                string sLockFileID = LockFileInfo.GetValueString("id");
                // When the first listed lock file carries another ID, the ID file is deleted and
                // rebuilt; a failed delete is only recorded. GenerateFileIds then looks the lock
                // file up again through GetFileId, and when one is found its ID becomes the first
                // entry next to one new ID, so no lock file is created.
                if (sLockFileID != sLockFileId)
                {   /* IDs.DAT auf Google gelöscht? */
                    Tracer.Error(string.Format("Google gespeicherte LockfileId:{0} abweichende zur ID:{1} der Datei:{2} originalFilename:{3}, createdDate:{4}, modifiedDate:{5}, size:{6}",
                        sLockFileId, sLockFileID,
                        LockFileInfo.GetValueString("name"),
                        LockFileInfo.GetValueString("originalFilename"),
                        LockFileInfo.GetValueString("createdTime"),
                        LockFileInfo.GetValueString("modifiedTime"),
                        LockFileInfo.GetValueString("size")));
                    if (!await deleteFile(KnownFiles.ByFilename, Folders.Database, sGoogleIdFile)) SetLastError(enError.UngueltigeDaten, "Google delete ID's file failed", "Startup");
                    if (!await GenerateFileIds(false)) return SetLastError(enError.NoDataFound, "Google Startup GenerateFileIds 2 failed", "Startup");
                    
                }
                // Its result is not checked, so duplicate cleanup never changes Startup's return
                // value.
                await checkDBDoubletten();
            }
            catch (Exception ex)
            {
                return Tracer.LogException("eAREST Google Startup", ex);
            }
            return true;
        }
        /// <summary>
        /// Keeps only the AktDB copy with the latest createdTime and deletes the others by ID,
        /// logging each deletion. With three copies created at 09:00, 11:00 and 10:00, the 11:00
        /// one stays; equal newest times keep the first listed, because the comparison is strict. A
        /// failed listing or a single copy returns true without deleting.
        /// </summary>
        public async Task<bool> checkDBDoubletten()
        {
            DateTime dtCreated;
            string sLastId = "";
            /* VellazaDB doubletten suchen und loeschen */
            JsonBase.JsonItem Found = await ReadDir(FolderId(KnownFiles.AktDB, Folders.Database), KnownFileName(KnownFiles.AktDB));
            if (Found == null) return true;
            if (Found.Items.Count > 1)
            {
                DateTime dtLastItem = DateTime.MinValue;
                foreach (JsonBase.JsonItem Item in Found.Items){
                    string sId = Item.GetValueString("id");
                    dtCreated = Item.GetValueDateTime("createdTime");
                    string sCreatedate = Item.GetValueString("createdTime");
                    if (dtCreated > dtLastItem){
                        dtLastItem = dtCreated;
                        sLastId = sId;
                    }
                }
                foreach (JsonBase.JsonItem Item in Found.Items)
                {
                        string sId = Item.GetValueString("id");
                        if (!sLastId.Equals(sId))
                        {
                            if (await deleteFileById(sId)) Tracer.Error(string.Format("DB {0} Dateien Doublette gelöscht originalFilename:{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                                Found.Items.Count,
                                Item.GetValueString("originalFilename"),
                                Item.GetValueString("createdTime"),
                                Item.GetValueString("modifiedTime"),
                                Item.GetValueString("size"),
                                sId));
                            else Tracer.Error(string.Format("DB {0} Dateien Doublette  konnte nicht gelöscht werden originalFilename:{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                                Found.Items.Count,
                                Item.GetValueString("originalFilename"),
                                Item.GetValueString("createdTime"),
                                Item.GetValueString("modifiedTime"),
                                Item.GetValueString("size"),
                                sId));
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Only reloads the folder IDs; no folder is created here.
        /// </summary>
        public override async Task<bool> checkFolders()
        {
            return await ReadFileIds();
        }


        /// <summary>
        /// Lists the non-folder files of a folder page by page and returns name, creation time and
        /// size for each, or null on any failure. The loop ends only through a return: after the
        /// last page, on a parse failure or on an error.
        /// </summary>
        public override async Task<List<FileListItem>> FilesInFolder(Folders folder = Folders.Documents)
        {
            List<FileListItem> fileList = new List<FileListItem>();
            string FolderID = FolderId(KnownFiles.ByFilename, folder);
            Stopwatch dwStopWatch = new Stopwatch();
            dwStopWatch.Start();
            // A null ID means ReadFileIds has not filled it yet; an existing Unauthorized error is
            // kept so callers still see the login problem.
            if (FolderID == null)
            {
                if (LastErrorId != enError.Unauthorized) SetLastError(enError.UngueltigeDaten, "Google FolderID == NULL. LastErrorId: " + LastErrorId.ToString(), "FilesInFolder");
                return null;
            }
            if (!await refreshToken()) return null;
            bool bReadMore = true;
            string sPageToken = "";
            try
            {
                do
                {
                    //https://www.googleapis.com/drive/v3/files
                    JsonBase jsonReader = new JsonBase();
                    ResetRequestParameter(false);
                    // Restricts the query to direct children of the folder that are not folders,
                    // and asks for nextPageToken so further pages can be requested.
                    AddRequestParameter("q", string.Format("'{0}' in parents and mimeType != 'application/vnd.google-apps.folder'", FolderID), true);
                    AddRequestParameter("fields", "kind,nextPageToken,files(id,version,name,originalFilename,size,createdTime,modifiedTime,trashed)", true);
                    AddRequestParameter("spaces", "appDataFolder", true);
                    if (!string.IsNullOrEmpty(sPageToken)) AddRequestParameter("pageToken", sPageToken, true);
                    HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + "?" + RequestParameter);
                    Request.Method = "GET";
                    Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                    Request.ContentType = "application/json";
                    Request.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                    WebResponse Response = (await Request.GetResponseAsync());
                    using (StreamReader responseReader = new StreamReader(Response.GetResponseStream())){
                        string sResponse = await responseReader.ReadToEndAsync();
                        if (!jsonReader.Read(sResponse))
                        {
                            Response.Close();
                            return null;
                        }
                        Response.Close();
                        Tracer.Info(string.Format("FilesInFolder {0} ms", dwStopWatch.ElapsedMilliseconds));
                        // An empty nextPageToken marks the last page, at which point the
                        // accumulated list is returned.
                        sPageToken = jsonReader.root.GetValueString("nextPageToken");
                        string sIncompleteSearch = jsonReader.root.GetValueString("incompleteSearch");
                        JsonBase.JsonItem files = jsonReader.root.GetValue("files");
                        if (files == null)
                        {
                            string sLocalLastError = LastError;
                            SetLastError(enError.UngueltigeDaten, "Google Verzeichnis kann nicht gelesen werden", "FilesInFolder", sLocalLastError);
                            return null;
                        }
                        foreach (JsonBase.JsonItem jsonItem in files.Items)
                        {
                            FileListItem item = new FileListItem(jsonItem.GetValueString("name"));
                            // LastAccess is filled from createdTime, not modifiedTime; a missing
                            // or non-numeric size makes int.Parse throw, which the general catch
                            // turns into UnknownException and a null result.
                            item.LastAccess = DateTime.Parse(jsonItem.GetValueString("createdTime"));
                            item.FileSize = int.Parse(jsonItem.GetValueString("size"));
                            fileList.Add(item);
                        }
                        // when we need to fetch all entries with pageToken, return all
                        if (string.IsNullOrEmpty(sPageToken)) return fileList;
                    }
                } while (bReadMore);
            }
            catch (WebException ex){
                // Web errors go to ErrorHandler; other exceptions record UnknownException and fall
                // through to the final null.
                await ErrorHandler(ex, "FilesInFolder");
                return null;
            }
            catch (Exception ex) {
                SetLastError(enError.UnknownException, ex.Message, "FilesInFolder");
            }
            return null;
        }

        /// <summary>
        /// Logs every entry of a listing for diagnosis: an empty sPath lists the root folders, and
        /// any other value lists the files of the given folder, its text not being used further.
        /// </summary>
        public override async Task<bool> DumpFolder(string sPath, Folders folder)
        {
            if (string.IsNullOrEmpty(sPath)) WriteInfo("DumpFolder Root", "");
            else WriteInfo("DumpFolder " + BuildPathTrace(KnownFiles.ByFilename, folder, ""), "");
            JsonBase.JsonItem Found = await ReadDir(string.IsNullOrEmpty(sPath) ? "" : FolderId(KnownFiles.ByFilename, folder), "");
            try{
                if (Found == null)
                { 
                    string sLocalLastError = LastError;
                    SetLastError(enError.UngueltigeDaten, "Google Verzeichnis kann nicht gelesen werden", "FilesInFolder", sLocalLastError);
                    return false; 
                }
                foreach(JsonBase.JsonItem Item in Found.Items)
                    Tracer.Info(string.Format("{0} originalFilename;{1}, createdDate:{2}, modifiedDate:{3}, size:{4}, id:{5}",
                        Item.GetValueString("name"),
                        Item.GetValueString("originalFilename"),
                        Item.GetValueString("createdTime"),
                        Item.GetValueString("modifiedTime"),
                        Item.GetValueString("size"),
                        Item.GetValueString("id")));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(enError.UnknownException, ex.Message, "FilesInFolder");
            }
            return false;
        }

        /// <summary>
        /// Runs one Drive listing and returns the "files" array of the response, or null on a
        /// missing folder ID, failed token refresh, unparsable response or request error. Callers
        /// must tell null (failure) from an array without items (nothing found). The token is
        /// refreshed before each request.
        /// </summary>
        protected virtual async Task<JsonBase.JsonItem> ReadDir(string FolderID, string FileName)
        {
            Stopwatch dwStopWatch = new Stopwatch();
            dwStopWatch.Start();
            if (FolderID == null) {
                if (LastErrorId != enError.Unauthorized) SetLastError(enError.UngueltigeDaten, "Google FolderID == NULL. LastErrorId: "+ LastErrorId.ToString(), "ReadDir");
                return null;
            }
            if (!await refreshToken()) return null;
            JsonBase jsonReader = new JsonBase();
            try
            {
                ResetRequestParameter(false);
                // An empty folder ID lists the root: only folders, or everything when FileName is
                // "*".
                if (FolderID.Length == 0)
                {   /* Root */
                    if (FileName != "*") AddRequestParameter("q", "mimeType = 'application/vnd.google-apps.folder'", true);
                }
                else
                {
                    // Backslashes are escaped before quotes so that the backslashes added for
                    // quotes are not doubled again: it's.txt becomes it\'s.txt inside the quoted
                    // query value.
                    string sQueryFileName = FileName.Replace("\\", "\\\\").Replace("'", "\\'");
                    // An empty FileName lists all files of the folder; otherwise the name must
                    // match exactly.
                    if (FileName.Length == 0) AddRequestParameter("q", string.Format("'{0}' in parents and mimeType != 'application/vnd.google-apps.folder'", FolderID), true);
                    else AddRequestParameter("q", string.Format("'{0}' in parents and mimeType != 'application/vnd.google-apps.folder' and name = '{1}'", FolderID, sQueryFileName), true);
                    AddRequestParameter("fields", "kind,nextPageToken,files(id,version,name,originalFilename,size,createdTime,modifiedTime,trashed)", true);
                }
                // Every query is limited to the app-data space.
                AddRequestParameter("spaces", "appDataFolder", true);
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + "?" + RequestParameter);
                Request.Method = "GET";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                Request.ContentType = "application/json";
                Request.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                WebResponse Response = (await Request.GetResponseAsync());
                using (StreamReader responseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string sResponse = await responseReader.ReadToEndAsync();
                    if (!jsonReader.Read(sResponse))
                    {
                        Response.Close();
                        return null;
                    }
                    Response.Close();
                    Tracer.Info(string.Format("ReadDir {0} ms", dwStopWatch.ElapsedMilliseconds));
                    return jsonReader.root.GetValue("files");
                }
            }
            catch (WebException ex){
                await ErrorHandler(ex, "readDir");
                return null;
            }
            catch (Exception ex){
                SetLastError(enError.UnknownException, ex.Message, "ReadDir");
            }
            return null;
        }
        /// <summary>
        /// Resolves one file to its Drive ID, returning "" when it cannot. A failed listing keeps
        /// an Unauthorized error or records UngueltigeDaten; no match records NoDataFound, which
        /// deleteFile relies on to treat a missing file as deleted. Several matches are resolved to
        /// the newest copy.
        /// </summary>
        public async Task<string> GetFileId(KnownFiles file, Folders folder, string fileName)
        {
            WriteInfo("ReadFileIds", "");
            if (file != KnownFiles.ByFilename) fileName = KnownFileName(file);
            JsonBase.JsonItem Found = await ReadDir(FolderId(file,folder), fileName);
            if (Found == null)
            {
                if (LastErrorId == enError.Unauthorized) return "";
                string sLocalLastError = LastError;
                SetLastError(enError.UngueltigeDaten, "Google Verzeichnis kann nicht gelesen werden", "GetFileId", sLocalLastError); /* Bei Install-Companies nicht vorhanden*/
                return "";
            }
            else if (Found.Items.Count == 0)
            {
                SetLastError(enError.NoDataFound, string.Format("Google Verzeichnis Datei {0} nicht gefunden", fileName), "GetFileId"); /* Bei Install-Companies nicht vorhanden*/
                return "";
            }
            else if (Found.Items.Count > 1)
            {
                string sData = "Google Duplicate\r\n";
                int nFoundIndex = -1;
                // Among duplicates, the copy with the latest createdTime after the 1990 start
                // value wins: with copies created at t1 and t2, both earlier than t3, the index of
                // t3 is chosen. The report lists each copy and flags those whose created and
                // modified times differ.
                DateTime dtFound = new DateTime(1990, 1, 1);
                for (int i = 0; i < Found.Items.Count; i++)
                {
                    JsonBase.JsonItem Item = Found.Items[i];
                    DateTime dtCreatedtFound = Item.GetValueDateTime("createdTime");
                    DateTime dtModifiedtFound = Item.GetValueDateTime("modifiedTime");
                    if (dtCreatedtFound > dtFound){
                        nFoundIndex = i;
                        dtFound = dtCreatedtFound;
                    }
                    sData += string.Format("{0} Title:{1} originalFilename:{2} Size:{3} CreateDate:{4} {5} trashed:{6}, ID:{7} {8}\r\n", i, Item.GetValueString("name"), Item.GetValueString("originalFilename"),
                        Item.GetValueString("size"), dtCreatedtFound.ToString(), dtModifiedtFound.ToString(), Item.GetValueString("trashed", true), Item.GetValueString("id"),
                        (dtCreatedtFound != dtModifiedtFound) ? "*** CREATE != MODIFIED ***" : "");
                }
                // The second pass only appends ToDelete lines for the copies not chosen; nothing
                // is deleted here. If no copy was newer than the start value, DataDuplicate is
                // recorded and "" is returned.
                if (nFoundIndex != -1) {
                    for (int i = 0; i < Found.Items.Count; i++){
                        if(i != nFoundIndex){
                            JsonBase.JsonItem Item = Found.Items[i];
                            DateTime dtCreatedtFound = Item.GetValueDateTime("createdTime");
                            DateTime dtModifiedtFound = Item.GetValueDateTime("modifiedTime");
                            if (dtCreatedtFound > dtFound){
                                nFoundIndex = i;
                                dtFound = dtCreatedtFound;
                            }
                            sData += string.Format("ToDelete {0} {1} Size:{2} CreateDate:{3} ModifiedDate:{4} trashed:{5}, ID:{6}\r\n", 
                                i, Item.GetValueString("name"), Item.GetValueString("size"), dtCreatedtFound.ToString(), dtModifiedtFound.ToString(), Item.GetValueString("trashed", true), Item.GetValueString("id"));
                        }
                    }
                    sData += string.Format("Used Index:{0}, ID:{1}", nFoundIndex, Found.Items[nFoundIndex].GetValueString("id"));
                    new VellazaException("Google Duplicate", sData);
                    return Found.Items[nFoundIndex].GetValueString("id");
                }
                SetLastError(enError.DataDuplicate, string.Format("Google Verzeichnis Datei {0} mehrfach vorhanden", fileName), "GetFileIdQueue"); /* Bei Install-Companies nicht vorhanden*/
                return "";
            }
            return Found.Items[0].GetValueString("id");
        }
        /// <summary>
        /// GoogleDrive has no folder names. Therefore we have to read the Folder IDs.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ReadFileIds()
        {
            WriteInfo("ReadFileIds", "");
            // The root listing runs even when all three IDs are already cached, so a failed
            // listing still returns false; only after it succeeds does a complete cache end the
            // method early.
            JsonBase.JsonItem Found = await ReadDir("", "");
            if (Found == null) return false;
            else if (!string.IsNullOrEmpty(DatabaseFolderID) && !string.IsNullOrEmpty(QueueFolderID) && !string.IsNullOrEmpty(DocumentsFolderID))
            {
                Tracer.Info( "ReadFileIds alle bereits gelesen");
                return true;
            }
            string sFolder;
            string sId = "";
            if (Found == null) SetLastError(enError.NoDataFound, "Verzeichnis ist leer", "ReadFileIds");
            int nFound = 0;
            foreach (JsonBase.JsonItem Item in Found.Items)
            {
                sFolder = Item.GetValueString("name");
                sId = Item.GetValueString("id");
                Tracer.Info(string.Format("Folder Title:{0} Id:{1}", sFolder, sId));
                // Folder names are compared case-insensitively with the enum names; a second
                // folder with the same name ends the scan with DataDuplicate.
                if (string.Compare(sFolder, Folders.Database.ToString(), true) == 0)
                {
                    if (!string.IsNullOrEmpty(DatabaseFolderID)) return SetLastError(enError.DataDuplicate, string.Format("Folder {0} ist mehrfach vorhanden", sFolder), "ReadFileIds");
                    DatabaseFolderID = sId;
                    nFound++;
                }
                if (string.Compare(sFolder, Folders.Queue.ToString(), true) == 0)
                {
                    if (!string.IsNullOrEmpty(QueueFolderID)) return SetLastError(enError.DataDuplicate, string.Format("Folder {0} ist mehrfach vorhanden", sFolder), "ReadFileIds");
                    QueueFolderID = sId;
                    nFound++;
                }
                if (string.Compare(sFolder, Folders.Documents.ToString(), true) == 0)
                {
                    if (!string.IsNullOrEmpty(DocumentsFolderID)) return SetLastError(enError.DataDuplicate, string.Format("Folder {0} ist mehrfach vorhanden", sFolder), "ReadFileIds");
                    DocumentsFolderID = sId;
                    nFound++;
                }
            }
            // No known folder means a new installation (CloudNewInstalled); one or two found
            // folders are recorded as UngueltigeDaten together with the count.
            if (nFound == 0) return SetLastError(enError.CloudNewInstalled, "neue Installation", "ReadFileIds");
            // Irgendwas ist nicht i.O.
            if (nFound != 3) return SetLastError(enError.UngueltigeDaten, string.Format("{0} Folder vorhanden", nFound), "ReadFileIds"); /* Bei Install-Companies nicht vorhanden*/
            return true;
        }


        /// <summary>
        /// Deletes a file by its Drive ID. The lock file uses the cached sLockFileId without a
        /// lookup, while other files are looked up first. Drive answers a successful delete with an
        /// empty body, so only an empty response counts as success.
        /// </summary>
        public override async Task<bool> deleteFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
        {
            WriteInfo("deleteFile " + BuildPathTrace(File, folder, fileName), "");
            AktFileInfo.Reset();
            await refreshToken();
            string Id = "";
            try
            {
                //https://developers.google.com/drive/api/v3/reference/files/delete
                if (File == KnownFiles.LockFile) Id = sLockFileId;
                else Id = await GetFileId(File, folder, fileName);
                // With no ID, the lock file counts as deleted, and other files count as deleted
                // only when the lookup reported NoDataFound; duplicates, listing failures and
                // Unauthorized return false.
                if (Id.Length == 0) return File == KnownFiles.LockFile || LastErrorId == enError.NoDataFound;    /* File not found ==> ok */
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(deleteFileEndpoint + "/" + Id);
                Request.Method = "DELETE";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                WebResponse Response = (await Request.GetResponseAsync());
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string sReadData = await ResponseReader.ReadToEndAsync();
                    WriteInfo(string.Format("deleteFile {0} {1} Response:{2}", BuildPathTrace(File, folder, fileName), Id, sReadData), "");
                    output(sReadData);
                    Response.Close();
                    return sReadData.Length == 0;
                }
            }
            catch (WebException ex){
                bool bRetValue = await ErrorHandler(ex, "deleteFile " + Id);
                // A request that fails with NoDataFound also counts as success, since the file is
                // gone either way.
                if ((bRetValue == false) && (LastErrorId == enError.NoDataFound)) return true;
                return bRetValue;
            }
            catch (Exception ex) { return Tracer.LogException("deleteFile " + Id, ex); }
        }
        /// <summary>
        /// Deletes by a known ID without a lookup, for the duplicate cleanup in Startup and
        /// checkDBDoubletten; the success and not-found rules are the same as in deleteFile.
        /// </summary>
        protected async Task<bool> deleteFileById(string sId)
        {
            WriteInfo("deleteFile ByID:" + sId, "");
            AktFileInfo.Reset();
            await refreshToken();
            try
            {
                //https://developers.google.com/drive/api/v3/reference/files/delete
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(deleteFileEndpoint + "/" + sId);
                Request.Method = "DELETE";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                WebResponse Response = (await Request.GetResponseAsync());
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string sReadData = await ResponseReader.ReadToEndAsync();
                    WriteInfo(string.Format("deleteFileById {0} Response:{1}", sId, sReadData), "");
                    output(sReadData);
                    Response.Close();
                    return sReadData.Length == 0;
                }
            }
            catch (WebException ex)
            {
                bool bRetValue = await ErrorHandler(ex, "deleteFileById " + sId);
                if ((bRetValue == false) && (LastErrorId == enError.NoDataFound)) return true;
                return bRetValue;
            }
            catch (Exception ex) { return Tracer.LogException("deleteFileById " + sId, ex); }
        }


        /// <summary>
        /// Renames and optionally moves a file with a PATCH on files/{id}: the body sets the new
        /// name, and when the folders differ the URL adds removeParents and addParents. Moving
        /// "a.pdf" from Queue to Documents as "b.pdf" gives
        /// files/ID?removeParents=QueueID&amp;addParents=DocumentsID with name "b.pdf".
        /// </summary>
        public override async Task<bool> moveFile(KnownFiles File, KnownFiles newFile, Folders folder = Folders.Documents, Folders newFolder = Folders.Documents, string fileName = "", string newFileName = "")
        {
            string filePath = BuildPathTrace(File, folder, fileName);
            string newFilePath = BuildPathTrace(newFile, newFolder, newFileName);
            WriteInfo("moveFile " + filePath + "->" + newFilePath, "");
            AktFileInfo.Reset();
            await refreshToken();
            try
            {
                string fileId = await GetFileId(File, folder, fileName);
                if (fileId.Length == 0) {
                    string sLocalLastError = LastError;
                    return SetLastError(enError.NoDataFound, string.Format("Quelle {0} nicht gefunden", filePath), "moveFile", sLocalLastError);
                }
                string sUrl = deleteFileEndpoint+"/"+ fileId;
                // Known files are forced to the Database folder and their fixed name after the
                // lookup, so a move between two known files never changes parents and only
                // renames.
                if (File != KnownFiles.ByFilename){
                    folder = Folders.Database;
                    fileName = KnownFileName(File);
                }
                if (newFile != KnownFiles.ByFilename){
                    newFolder = Folders.Database;
                    newFileName = KnownFileName(newFile);
                }
                if (folder != newFolder) sUrl += string.Format("?removeParents={0}&addParents={1}", FolderId(File, folder), FolderId(newFile, newFolder));
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(sUrl);
                Request.Method = "PATCH";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                Request.ContentType = "application/json";
                ResetRequestParameter(true);
                AddRequestParameter("name", newFileName, true);
                await WriteRequestBody(Request);
                WebResponse Response = (await Request.GetResponseAsync());
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string sReadData = await ResponseReader.ReadToEndAsync();
                    WriteInfo("moveFile", sReadData);
                    output(sReadData);
                    ReadMoveFileInfo(sReadData);
                    Response.Close();
                    return true;
                }
            }
            catch (WebException ex) { return await ErrorHandler(ex, "moveFile"); }
            catch (Exception ex) { return Tracer.LogException("moveFile ", ex); }
        }

        /// <summary>
        /// Releases the lock by overwriting the lock file with fresh content rather than deleting
        /// it; a version mismatch still counts as success, and only a technical error returns
        /// false.
        /// </summary>
        public override async Task<bool> DeleteLockFile(string sRevisionRead)
        {
            string sLockdata = string.Format("{0};{1};{2};{3};",
                    1,
                    DateTime.UtcNow.ToString("u"),
                    CysaTia.App.databaseManager.getDevice(),
                    CysaTia.App.databaseManager.getUserAccount());
            return (await WriteLockFile(sLockdata, sRevisionRead, false) != CloudLockReturn.TechnicalError);
        }

        /// <summary>
        /// Reads the lock file content together with its version. The version is listed before and
        /// after each download, and matching values mean the content belongs to that version, which
        /// is then kept in nReadLogVersion. Several lock files are reported as DataDuplicate and
        /// nothing is read.
        /// </summary>
        public override async Task<byte[]> ReadLockFile(bool bAutoUnlock)
        {
            nReadLogVersion = 0;
            JsonBase.JsonItem Found = await ReadDir(FolderId(KnownFiles.ByFilename, Folders.Database),KnownFileName(KnownFiles.LockFile));
            if (Found == null || Found.Items.Count == 0) return null;
            string sModified1 = Found.GetValueString("version");
            if (Found.Items.Count > 1){
                /* Keine automatische Löschung */
                SetLastError(enError.DataDuplicate, "LockFile Kopien:" + Found.Items.Count.ToString(), "ReadLockFile");
                return null;
            }
            /* Beim Lesen der Lockdatei kann es derzeit noch zu Useranforderungen kommen.
             * Daher einige Wiederholungen..
             */
            int nRetries = 3;
            // The condition nRetries-- > 0 allows four downloads in total (the first pass, then
            // passes after the checks with 3, 2 and 1); after that the read fails and
            // nReadLogVersion is set to -1.
            do
            {
                // The folder argument does not matter here, because FolderId places the known lock
                // file in the Database folder.
                byte[] data = await downloadFile(KnownFiles.LockFile, Folders.Documents, "");
                Found = await ReadDir(FolderId(KnownFiles.ByFilename, Folders.Database), KnownFileName(KnownFiles.LockFile));
                if (Found == null || Found.Items.Count == 0) return null;
                string sModified2 = Found.GetValueString("version");
                int.TryParse(sModified2, out nReadLogVersion);
                if (sModified1 == sModified2){
                    Tracer.Info(string.Format("CloudLock ReadLockFile nReadLogVersion:{0} CreatedDate:{1}", nReadLogVersion, Found.GetValueString("createdTime")));
                    return data;
                }
                sModified1 = sModified2;
            } while (nRetries-- > 0);
            SetLastError(enError.UngueltigeDaten, "to many reties", "ReadLockFile");
            nReadLogVersion = -1;
            return null;
        }

        /// <summary>
        /// Writes the lock file and uses Drive's version number as an optimistic lock. Creation
        /// sends a multipart POST whose metadata carries the pre-generated sLockFileId and
        /// DatabaseFolderID; an update sends the raw bytes by PATCH to files/{sLockFileId}. Network
        /// and other failures give TechnicalError.
        /// </summary>
        public override async Task<CloudLockReturn> WriteLockFile(string sData, string sRevisionRead, bool bCreate = false)
        { 
            Tracer.Info("WriteLockFile Start " + sData);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(sData);
            KnownFiles File = KnownFiles.ByFilename;
            Folders folder = Folders.Database;
            string fileName = KnownFileName(KnownFiles.LockFile);
            string Id = sLockFileId;
            await refreshToken();
#pragma warning disable IDE0059 // Unnötige Zuweisung eines Werts.
            try
            {
                //https://developers.google.com/drive/api/v3/reference/files/create
                //https://developers.google.com/drive/api/v3/files
                HttpWebRequest Request;
                if (bCreate)
                {
                    Request = (HttpWebRequest)WebRequest.Create(string.Format("{0}?uploadType=multipart&fields=id,version,name,originalFilename,size,createdTime,modifiedTime,trashed,headRevisionId", uploadFileEndpoint));
                    Request.Method = "POST";
                    // Creation resets the expected base to 0, so the new file is expected to come
                    // back with version 1.
                    nReadLogVersion = 0;
                }
                else {
                    /* https://developers.google.com/drive/api/v3/reference/files/update */
                    Request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/{1}?uploadType=media&fields=id,version,name,originalFilename,size,createdTime,modifiedTime,trashed,headRevisionId", uploadFileEndpoint, Id));
                    Request.Method = "PATCH";
                }
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                AddAdditionalUploadHeader(Request, File, folder, fileName);
                string sDelimiterTail = "";
                string sPostHeader = "";
                if (bCreate)
                {
                    string sDelimiter = "12345Boundary67890";
                    string metadelimiter = string.Format("\r\n--{0}\r\n", sDelimiter);
                    sDelimiterTail = string.Format("\r\n--{0}--", sDelimiter);
                    sPostHeader = string.Format("{0}Content-Type: application/json; charset=UTF-8\r\n\r\n{{\n\"name\":\"{1}\",\n\"id\":\"{2}\",\r\n\"parents\":[\"{3}\"]\r\n}}\r\n{4}Content-Type: application/octet-stream\r\n\r\n",
                                                metadelimiter, fileName, Id, DatabaseFolderID, metadelimiter);
                    // Header and tail are written as ASCII, so their character counts are also
                    // their byte counts as long as the name and IDs are ASCII; the data is counted
                    // in UTF-8 bytes.
                    Request.ContentLength = data.Length + sPostHeader.Length + sDelimiterTail.Length;
                    Request.ContentType = "multipart/form-data; boundary=" + sDelimiter;
                }
                else
                {
                    Request.ContentLength = data.Length;
                    Request.ContentType = "application/octet-stream";
                }
                using (var stream = new MemoryStream())
                {
                    Byte[] buffer = new Byte[Request.ContentLength];
                    byte[] sPostHeaderBytes = System.Text.Encoding.ASCII.GetBytes(sPostHeader);
                    byte[] sDelimiterTailBytes = System.Text.Encoding.ASCII.GetBytes(sDelimiterTail);

                    // bUseMultipartForm is set in the constructor; for an update sPostHeader is
                    // empty, so only the data is written.
                    if (bUseMultipartForm) stream.Write(System.Text.Encoding.ASCII.GetBytes(sPostHeader), 0, sPostHeader.Length);
                    stream.Write(data, 0, data.Length);
                    if (bCreate) stream.Write(System.Text.Encoding.ASCII.GetBytes(sDelimiterTail), 0, sDelimiterTail.Length);

                    stream.Close();
                    byte[] bData = stream.ToArray();
                    using (Stream serverStream = Request.GetRequestStream())
                    {
                        // Exactly ContentLength bytes of the assembled body are written to the
                        // request.
                        serverStream.Write(bData, 0, (int)Request.ContentLength);
                        serverStream.Close();
                    }
                }

                WebResponse Response = (await Request.GetResponseAsync());
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string sReadData = await ResponseReader.ReadToEndAsync();
                    Response.Close();
                    output(sReadData);
                    ReadFileInfo(sReadData);
                    int nReadVersion = 0;
                    int.TryParse(AktFileInfo.FileRevision, out nReadVersion);
                    // The returned version must be one above the version last read: read 41, write
                    // returns 42 gives NoError and 42 becomes the new base. If another device
                    // wrote in between, 43 comes back, an event is tracked and VersionError is
                    // returned; the content is already stored and nReadLogVersion stays unchanged.
                    if (nReadLogVersion+1 != nReadVersion)
                    {
                        // status reported to the AppCenter
                        var properties = new Dictionary<string, string> {
                            { "RevisionDif", (nReadVersion - nReadLogVersion).ToString() },
                            { "nReadRevision", nReadVersion.ToString() },
                            { "nReadLogVersion", nReadLogVersion.ToString() }
                        };
                        Vellaza.AppCenterManager.TrackEvent("Google Drive RevisionDif", properties);
                        Tracer.Info(string.Format("CloudLock WriteLockFile Locked by another {0} {1} LogVersion erwarte:{2} erhalten:{3} Data:{4}", 
                            AktFileInfo.FileRevision, AktFileInfo.sLastUpdate, nReadLogVersion+1, nReadVersion, sData));
                        return CloudLockReturn.VersionError;
                    }
                    else
                    {
                        Tracer.Info(string.Format("CloudLock WriteLockFile Written nReadLogVersion:{0} {1} {2}", nReadLogVersion, AktFileInfo.sLastUpdate, sData));
                        nReadLogVersion = nReadVersion;
                        return CloudLockReturn.NoError;
                    }
                }
            }
            catch (WebException ex) {
                await ErrorHandler(ex, "uploadFile");
                return CloudLockReturn.TechnicalError;
            }
            catch (Exception ex) {
                Tracer.LogException("uploadFile ", ex);
                return CloudLockReturn.TechnicalError;
            }
        }
#pragma warning restore IDE0059 // Unnötige Zuweisung eines Werts.

        /// <summary>
        /// Rebuilds the ID file from Drive's generateIds response and creates the lock file when
        /// needed. An existing lock file keeps its ID as the first entry: lock ID L with generated
        /// g1 and g2 gives "L\ng2". Without a lock file the content is "g1\ng2", g1 becomes
        /// sLockFileId, and the lock file is created under it even when bCreateLockFile was false.
        /// </summary>
        public override async Task<bool> GenerateFileIds(bool bCreateLockFile)
        {
            await refreshToken();
            sLockFileId = await GetFileId(KnownFiles.LockFile, Folders.Database, "");
            if (string.IsNullOrEmpty(sLockFileId)) bCreateLockFile = true;
            try
            {
                ResetRequestParameter(false);
                // Asks for two IDs usable in the app-data space.
                AddRequestParameter("count", "2", true);
                AddRequestParameter("space", "appDataFolder", true);
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(deleteFileEndpoint + "/generateIds?" + RequestParameter);
                Request.Method = "GET";
                Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                Request.ContentType = "application/json";
                Request.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                WebResponse Response = (await Request.GetResponseAsync());
                using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
                {
                    string sResponseData = await ResponseReader.ReadToEndAsync();
                    Response.Close();
                    JsonBase jsonReader = new JsonBase();
                    jsonReader.Read(sResponseData);
                    string sData = "";
                    JsonBase.JsonItem JsonIds = jsonReader.root.GetValue("ids");
                    // A response without "ids" ends with NoDataFound and the raw response as
                    // detail.
                    if(JsonIds == null) { return SetLastError(enError.NoDataFound, "Google GenerateFileIds failed", "GenerateFileIds", sResponseData); }
                    foreach (JsonBase.JsonItem IdItem in JsonIds.Items){
                        if (!string.IsNullOrEmpty(sData)){
                            sData += "\n";
                            sData += IdItem.GetKey();
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(sLockFileId)) sLockFileId = IdItem.GetKey();
                            sData += sLockFileId;
                        }
                    }
                    Tracer.Info("GeneratedIds:" + sData);
                    // Uploading the ID file needs the Database folder ID, so the folder IDs are
                    // loaded first when they are missing.
                    if (string.IsNullOrEmpty(DatabaseFolderID))
                        if (!await ReadFileIds()) { return SetLastError(enError.NoDataFound, "Google GenerateFileIds FolderIds können nicht geladen werden", "GenerateFileIds"); }
                    if (!await uploadFile(System.Text.Encoding.UTF8.GetBytes(sData), KnownFiles.ByFilename, Folders.Database, sGoogleIdFile)) { return false; }
                    if (!bCreateLockFile) return true;
                    string sLockdata = string.Format("{0};{1};{2};{3};",
                                1,
                                DateTime.UtcNow.ToString("u"),
                                CysaTia.App.databaseManager.getDevice(),
                                CysaTia.App.databaseManager.getUserAccount()
                                );
                    // As in DeleteLockFile, only a technical error counts as failure here; a
                    // version mismatch on creation still returns true.
                    return (await WriteLockFile(sLockdata, "", true) != CloudLockReturn.TechnicalError);
                }
            }
            catch (WebException ex){
                return await ErrorHandler(ex, "GenerateFileIds");
            }
            catch (Exception ex){
                Tracer.LogException("GenerateFileIds ", ex);
            }
            return false;
        }
        #endregion

    }
}
