/*
 * Connects the eAREST cloud layer to OneDrive through the Microsoft Graph app folder, using
 * HttpWebRequest. The class supplies the endpoints, the OAuth request parameters, the order in
 * which tokens are saved and read, and the parsing of token, user and file responses. Its file
 * operations mostly call refreshToken, send the request with the bearer access_token, parse the
 * reply into AktFileInfo, and hand any WebException to ErrorHandler. The lock file uses optimistic
 * locking: its last known ETag is kept in sLockCTag and sent as If-Match on the next lock upload.
 * eARESTOneDrive2021 reuses everything and changes only the credentials, the provider type and the
 * config file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Windows;
using System.Web;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace LibFunctions
{
	class eARESTOneDrive2021: eARESTOneDrive
	{
		public eARESTOneDrive2021() 
		{
			sProvider = "OneDrive";
			client_id = "YOUR_ONEDRIVE2021_CLIENT_ID";
			client_secret = "YOUR_ONEDRIVE2021_CLIENT_SECRET";
		}
		/// <summary>
		/// A separate file name keeps the tokens of this registration apart from those that
		/// eARESTOneDrive saves.
		/// </summary>
		protected override string configFilename() { return "eARESTOneDriveNew.DAT"; }

		public override CloudProvider.ProviderTypes ProviderType { 
			get { return CloudProvider.ProviderTypes.OneDrive2021; }
		}
	}
	class eARESTOneDrive: eAREST
	{		
		/// <summary>
		/// Token lifetime in seconds, taken from the most recent token or refresh response.
		/// </summary>
		protected int expires_in;
		/// <summary>
		/// ETag of the lock file as last written or read by this instance. uploadFile sends it as
		/// If-Match so that a lock changed by someone else is rejected instead of overwritten.
		/// </summary>
		protected string sLockCTag;
		/// <summary>
		/// Filled from token responses; within this class only scope is read back, for a trace
		/// message.
		/// </summary>
		protected string scope = "";
		protected string id_token = "";
		protected string user_id = "";

		public eARESTOneDrive()
		{
			sProvider = "OneDrive";
			client_id = "YOUR_ONEDRIVE_CLIENT_ID";
			client_secret = "YOUR_ONEDRIVE_CLIENT_SECRET";

			// With this false, uploadFile sends the raw bytes as application/octet-stream and
			// skips its multipart branch.
			bUseMultipartForm = false;
			userinfoEndpoint = "https://graph.microsoft.com/v1.0/me";
			tokenEndpoint = "https://login.live.com/oauth20_token.srf";
			createFolderEndpoint = "https://graph.microsoft.com/v1.0/me/drive/special/approot/children";
			// Item paths are appended after the trailing colon, so files are addressed by their
			// path relative to the app folder; adding ":/content" selects the file content instead
			// of its metadata.
			fileInfoEndpoint = "https://graph.microsoft.com/v1.0/me/drive/special/approot:";
			uploadFileEndpoint = "https://graph.microsoft.com/v1.0/me/drive/special/approot:";

			// Each entry pairs a leading fragment of an error response body with
			// enError.Unauthorized, so these expired-grant and access-denied replies are all
			// classed as authorization failures.
			errorMapper.Add(new ErrorMapperEntry("{\"error\":\"invalid_grant\",\"error_description\":\"The user could not be authenticated as the grant is expired", enError.Unauthorized));
			errorMapper.Add(new ErrorMapperEntry("{\"error\":\"invalid_grant\",\"error_description\":\"The request was denied because one or more scopes requested are unauthorized or expired", enError.Unauthorized));
			errorMapper.Add(new ErrorMapperEntry("{\"error\":{\"code\":\"accessDenied\",\"message\":\"Access denied", enError.Unauthorized));
		}

		override public CloudProvider.ProviderTypes ProviderType { 
			get { return CloudProvider.ProviderTypes.OneDrive; }
		}
		
		protected override string configFilename() { return "eARESTOneDrive.DAT"; }

		/// <summary>
		/// The write order here must match readConfigData exactly: a leading int 1, then
		/// tokenValidUntil, authCode, access_token and refresh_token. Reordering would make
		/// existing saved files load into the wrong fields.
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
			// The leading int is read only to move past it; its value is not checked.
			readConfigDataInt();
			tokenValidUntil = readConfigDataDateTime();
			authCode = readConfigDataString();
			access_token = readConfigDataString();
			refresh_token = readConfigDataString();
			return true;
		}

		protected override String authorizationRequest()
		{
			// 1. Autorisierungscode abrufen
			AddRequestParameter("client_id", client_id, true);
			// offline_access asks the server to also issue a refresh_token, which is read from the
			// token response and used for later refreshes.
			AddRequestParameter("scope", "openid+profile+User.Read+offline_access+onedrive.appfolder+Files.ReadWrite.AppFolder ", false);
			AddRequestParameter("response_type", "code", true);
			AddRequestParameter("display", "touch", true);
			return "https://login.live.com/oauth20_authorize.srf?" + RequestParameter;
		}

		/// <summary>
		/// Only these three fields are added here; they build on whatever RequestParameter already
		/// holds, and the whole string is returned as the body.
		/// </summary>
		protected override String tokenRequestBody()
		{
			// 2. Token vom Autorisierungscode abrufen
			AddRequestParameter("client_id", client_id, true);
			AddRequestParameter("grant_type", "authorization_code", true);
			AddRequestParameter("response_type", "token", true);
			return RequestParameter;
		}
		
		/// <summary>
		/// Reads the token reply and ends validity 10 seconds before the reported expiry, so a
		/// token is renewed before it lapses: expires_in 3600 makes it valid for 3590 seconds from
		/// now. A missing or non-numeric expires_in throws inside the try and returns false, but
		/// fields assigned before that point keep their new values.
		/// </summary>
		protected override bool ReadAdditionToken(string tokenBody)
		{
			try
			{	
				id_token = value("id_token", tokenBody);
				access_token = value("access_token", tokenBody);
				refresh_token = value("refresh_token", tokenBody);
				expires_in = int.Parse(value("expires_in", tokenBody));
				tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(expires_in - 10);
				scope = value("scope", tokenBody);
				Tracer.Info(string.Format("ReadAdditionToken scope:{0}, tokenValidUntil:{1} ", scope, tokenValidUntil.ToString()));
			}
			catch (Exception)
			{
				return false; 
			}
			return true;
		}
				
		/// <summary>
		/// Same handling as ReadAdditionToken for a refresh reply, except that user_id is read here
		/// instead of id_token.
		/// </summary>
		protected override bool ReadAdditionRefreshToken(string tokenBody)
		{
			try
			{	
				access_token = value("access_token", tokenBody);
	 			refresh_token = value("refresh_token", tokenBody);
 				expires_in = int.Parse(value("expires_in", tokenBody));
				tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(expires_in - 10);
				user_id = value("user_id", tokenBody);
				scope = value("scope", tokenBody);
			}
			catch (Exception)
			{
				return false; 
			}
			return true;
		}
		
		protected override bool ReadUserInfo(string accountInfo)
		{
            // The principal name from the /me response serves both as the displayed user name and
            // as the client email.
            userName = value("userPrincipalName", accountInfo);
            ClientEmail = userName;
			return true;
		}

		protected override String createFolderRequestBody(string folder)
		{
			AddRequestParameter("name", folder, true);
			// After the name pair comes an empty folder facet and the closing brace; in Graph, the
			// folder facet is what makes the new item a folder rather than a file.
			RequestParameter += ",\"folder\": {}";
			RequestParameter += "}";
			return RequestParameter;
		}
		
		protected override bool ReadCreateFolderInfo(string Info)
		{
			// The create-folder reply is not parsed; any successful reply counts as success.
			return true;
		}

		protected override String getUploadFileEndpoint(string sPath)
		{
			// Addresses the file by path under the app folder and targets its content, for a PUT
			// upload.
			return uploadFileEndpoint + sPath + ":/content";
		}
		
		protected override async Task<bool> ReadUploadFileInfo(string Info, KnownFiles file)
		{
			// The result of ReadFileInfoInfo is ignored, so a reply without lastModifiedDateTime
			// does not fail the upload.
			ReadFileInfoInfo(Info);
			// For the lock file, the revision is taken from the reply's eTag field, which
			// WriteLockFile then stores as sLockCTag.
			if (file == eAREST.KnownFiles.LockFile)
				AktFileInfo.FileRevision = value("eTag", Info);
			return true;
		}

		protected override async Task<string> downloadFileEndpoint(KnownFiles File, Folders folder, string fileName)
		{
			return fileInfoEndpoint + BuildPath(File, folder, fileName) + ":/content";
		}
		
		protected override bool ReadDownloadFileInfo(string Info)
		{
			return ReadFileInfoInfo(Info);
		}

		/// <summary>
		/// The ETag response header becomes the file revision; ReadLockFile copies it into
		/// sLockCTag.
		/// </summary>
		protected override void ReadDownLoadFileHeader (WebResponse Response)
		{
			AktFileInfo.FileRevision = Response.Headers["ETag"];
		}

		/// <summary>
		/// Fills AktFileInfo from a Graph item reply. A missing lastModifiedDateTime is recorded as
		/// UngueltigeDaten and the method returns what SetLastError returns. Convert.ToDateTime
		/// parses with the current culture and can throw, and this method does not catch that.
		/// </summary>
		protected override bool ReadFileInfoInfo(string Info)
		{
			AktFileInfo.FileId = value("id", Info);
			AktFileInfo.FileRevision = value("ETag", Info);
			AktFileInfo.sLastUpdate = value("lastModifiedDateTime", Info);
			if (string.IsNullOrEmpty(AktFileInfo.sLastUpdate))
				return SetLastError(enError.UngueltigeDaten, "OneDrive ReadFileInfoInfo sLastUpdate nicht gefunden", "ReadFileInfoInfo", "", false);
			AktFileInfo.LastUpdate = Convert.ToDateTime(AktFileInfo.sLastUpdate);
			return true;
		}

		protected override bool ReadMoveFileInfo (string Info)
		{
	 		return ReadFileInfoInfo (Info);
		}
		
		protected override string deleteFileRequestBody(KnownFiles File, Folders folder, string fileName)
		{
			// Returns RequestParameter unchanged; deleteFile sends its DELETE without a body.
			return RequestParameter;
		}

		protected override bool ReadDeleteFileInfo(string Info)
		{
			return true;
		}

		/// <summary>
		/// Lists the app folder root only to see whether access works. On a successful reply, the
		/// body is traced and CloudNewInstalled is recorded through SetLastError, whose return
		/// value becomes the result. If the refresh fails, no request is sent.
		/// </summary>
		public override async Task<bool> 	checkFolders()
		{
			if (await refreshToken(false) == false) return false;
			try
			{
				HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint);
				httpRequest.Method = "GET";
				httpRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
				httpRequest.ContentType = "application/json";
				WebResponse Response = await httpRequest.GetResponseAsync();
				using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
				{
					string result = await ResponseReader.ReadToEndAsync();
					WriteInfo("checkFolders", result);
					Response.Close();
					return SetLastError(enError.CloudNewInstalled, "", "", "", false);
				}
			}
			catch (WebException ex)
			{
				return await ErrorHandler(ex, "checkFolders", true);
			}
			catch (Exception ex)
			{
				return Tracer.LogException("checkFolders ", ex);
			}
		}

		/// <summary>
		/// AktFileInfo is reset first, so a failed lookup leaves no stale data behind. Once the
		/// reply is read the method returns true, whatever ReadFileInfoInfo returns.
		/// LogNotFoundError is passed to ErrorHandler so callers can check whether a file exists
		/// without logging a not-found error.
		/// </summary>
		public override async Task<bool> fileInfo(KnownFiles File, Folders folder = Folders.Documents, string fileName = "", bool LogNotFoundError = true)
		{
			AktFileInfo.Reset();
			if (await refreshToken(false) == false) return false;
			try
			{
				HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + BuildPathTrace(File, folder, fileName));
				httpRequest.Method = "GET";
				httpRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
				httpRequest.ContentType = "application/json";
				WebResponse Response = await httpRequest.GetResponseAsync();
				using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
				{
					string result = await ResponseReader.ReadToEndAsync();
					ReadFileInfoInfo(result);
					Response.Close();
					return true;
				}
			}
			catch (WebException ex)
			{
				return await ErrorHandler(ex, "fileInfo", LogNotFoundError);
			}
			catch (Exception ex)
			{
				return Tracer.LogException("fileInfo ", ex);
			}
		}

		public override async Task<bool> deleteFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
		{
			WriteInfo("deleteFile " + BuildPathTrace(File, folder, fileName), "");
			AktFileInfo.Reset();
			// The result of refreshToken is not checked here; the DELETE is sent with whatever
			// access_token is current.
			await refreshToken(false);
			try
			{
				HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + BuildPathTrace(File, folder, fileName));
				httpRequest.Method = "DELETE";
				httpRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
				httpRequest.ContentType = "application/json";
				WebResponse Response = await httpRequest.GetResponseAsync();
				using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
				{
					String result = await ResponseReader.ReadToEndAsync();
					WriteInfo("deleteFile", result);
					output(result);
					ReadDeleteFileInfo(result);
					Response.Close();
					return true;
				}
			}
			catch (WebException ex)
			{
				bool ret = await ErrorHandler(ex, "deleteFile", true);
				// When ErrorHandler reports NoDataFound, the delete counts as successful, so
				// deleting a file that is already gone returns true.
				if (ret == false && LastErrorId == enError.NoDataFound)
					return true;
				return ret;
			}
			catch (Exception ex)
			{
				return Tracer.LogException("deleteFile ", ex);
			}
		}

		protected override string moveFileRequestBody (string filepath, string newFilepath)
		{
			// Returns an empty string because moveFile builds its PATCH body itself.
			return "";
		}

		/// <summary>
		/// Renames or moves a file in place with a PATCH on its current path. The body always
		/// carries the new name, and a parentReference is added only when the folder changes; that
		/// parent path is the new folder's enum name under the app folder. The reply is parsed into
		/// AktFileInfo, so the file's id and revision reflect the moved item.
		/// </summary>
		public override async Task<bool> moveFile(KnownFiles File, KnownFiles newFile, Folders folder = Folders.Documents, Folders newFolder = Folders.Documents, string fileName = "", string newFileName = "")
		{
			String sPath = BuildPath(File, folder, fileName);
			String sNewPath = BuildPath(newFile, newFolder, newFileName);
			WriteInfo("moveFile " + sPath + "->" + sNewPath, "");
			AktFileInfo.Reset();
			await refreshToken(false);

			try
			{ 
				HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint + BuildPath(File, folder, fileName));
				Request.Method = "PATCH";
				Request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
				Request.ContentType = "application/json";
				
				// Starts the JSON body afresh, so parameters from an earlier request do not leak
				// into this one.
				ResetRequestParameter(true);
				if (newFolder != folder)
					RequestParameter += string.Format("{{\"parentReference\":{{\"path\":\"/drive/special/approot:/{0}\"}}", newFolder);
				// ByFilename means the caller's free file name is used. Otherwise the fixed name of
				// the known file is used.
				if (newFile == KnownFiles.ByFilename)
					AddRequestParameter("name", newFileName, true);
				else
					AddRequestParameter("name", KnownFileName(newFile), true);
				RequestParameter += "}";

				// ContentLength must be the UTF-8 byte count, not the string length, because file
				// names may contain non-ASCII characters.
				byte[] byteArray = Encoding.UTF8.GetBytes(RequestParameter);
				Request.ContentLength = byteArray.Length;
				using (Stream stream = Request.GetRequestStream())
				{
					await stream.WriteAsync(byteArray, 0, byteArray.Length);
					stream.Close();
				}

				WebResponse Response = await Request.GetResponseAsync();
				using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
				{
					String result = await ResponseReader.ReadToEndAsync();
					WriteInfo("moveFile", result);
					output(result);
					ReadMoveFileInfo(result);
					Response.Close();
					return true;
				}
			}
			catch (WebException ex)
			{
				return await ErrorHandler(ex, "moveFile", true);
			}
			catch (Exception ex)
			{
				return Tracer.LogException("moveFile ", ex);
			}
		}

		public async Task<bool> createUploadSession(KnownFiles File, Folders folder,  string fileName)
		{
			return false;
		}

		/// <summary>
		/// Uploads data as the given known file, or under fileName when File is ByFilename. Data of
		/// 4194304 bytes or more goes through an upload session in chunks; smaller data is sent in
		/// a single PUT. The large path returns true without parsing a reply, so AktFileInfo stays
		/// reset on that path.
		/// </summary>
		public override async Task<bool> uploadFile(Byte[] data, KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
		{
			AktFileInfo.Reset();
			String fn = "uploadFile ";
			WriteInfo(fn + data.Length.ToString() + " bytes " + BuildPathTrace(File, folder, fileName), "");
			await refreshToken(false);
			if (data.Length >= 4194304)
			{
				string sUploadSessionUrl = null;
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uploadFileEndpoint + BuildPathTrace(File, folder, fileName) + ":/createUploadSession");
					request.ContentType = "application/json";
					request.ContentLength = 0;
					request.Method = "POST";
					// The upload URL was already built from the original arguments; only the name
					// passed to AddAdditionalUploadHeader changes here.
					if (File != KnownFiles.ByFilename)
						fileName = KnownFileName(File);
					request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
					AddAdditionalUploadHeader(request, File, folder, fileName);
					WebResponse Response = await request.GetResponseAsync();
					using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
					{
						String result = await ResponseReader.ReadToEndAsync();
						sUploadSessionUrl = value("uploadUrl", result);
					}
					Response.Close();
				}
				catch (WebException ex)
				{
					return await ErrorHandler(ex, "fileInfo", true);
				}
				catch (Exception ex)
				{
					return Tracer.LogException("fileInfo ", ex);
				}
				int ToWrite = data.Length;
				int nAKtOffset = 0;
				// 983040 bytes per chunk, three times 320 KiB. For 5000000 bytes this gives five
				// full chunks and a last one of 84800 bytes, sent as bytes
				// 4915200-4999999/5000000.
				int nBockSize = 3 * 320 * 1024;
				while (ToWrite > 0)
				{
					try
					{
						HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUploadSessionUrl);
						request.ContentType = "application/octet-stream";
						int nAktBockSize = ToWrite > nBockSize ? nBockSize : ToWrite;
						request.ContentLength = nAktBockSize;
						// The Content-Range end is inclusive, hence the minus one. The total
						// length is repeated on every chunk.
						request.Headers.Add(string.Format("Content-Range: bytes {0}-{1}/{2}", nAKtOffset, nAKtOffset + nAktBockSize - 1, data.Length));
						request.Method = "PUT";
						using (Stream streamWriter = request.GetRequestStream())
						{
							streamWriter.Write(data, nAKtOffset, (int)request.ContentLength);
							streamWriter.Close();
						}
						WebResponse Response = await request.GetResponseAsync();
						using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
						{
							String result = await ResponseReader.ReadToEndAsync();
							string nextExpectedRanges = value("nextExpectedRanges", result);
							// Offset and remaining count advance only after a chunk's reply has
							// been read, so a failing chunk ends the upload through the catch
							// instead of skipping ahead.
							ToWrite -= nAktBockSize;
							nAKtOffset += nAktBockSize;
						}
						Response.Close();
					}
					catch (WebException ex)
					{
						return await ErrorHandler(ex, "fileInfo", true);
					}
					catch (Exception ex)
					{
						return Tracer.LogException("fileInfo ", ex);
					}
				}
				return true;
			}
			try
			{
				// The name must be resolved before the URL is built, because BuildPathTrace
				// receives fileName.
				if (File != KnownFiles.ByFilename)
					fileName = KnownFileName(File);
				HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(getUploadFileEndpoint(BuildPathTrace(File, folder, fileName)));
				httpRequest.Method = "PUT";
				httpRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
				AddAdditionalUploadHeader(httpRequest, File, folder, fileName);
				// If-Match makes the server refuse the write when the lock file's ETag no longer
				// matches, so a concurrent lock change is detected instead of overwritten. With no
				// stored tag, the lock file is written unconditionally.
				if (File == KnownFiles.LockFile && !string.IsNullOrEmpty(sLockCTag) )
				{
					httpRequest.Headers.Add("If-Match", sLockCTag);
				    Tracer.Info("If-Match:"+ sLockCTag );
				}

				string secondPart = "";
				string firstPart = "";
				if (bUseMultipartForm)
				{
					string boundary = "12345Boundary67890";
					firstPart = string.Format("\r\n--{0}\r\n", boundary);
					secondPart = string.Format("\r\n--{0}--", boundary);

					firstPart = uploadFileMeta(File, folder, fileName, firstPart);

					// The parts are encoded as ASCII, where the character count equals the byte
					// count, so adding string lengths gives the right ContentLength.
					httpRequest.ContentLength = data.Length + firstPart.Length + secondPart.Length;

					httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;
				}
				else
				{
					httpRequest.ContentLength = data.Length;
					httpRequest.ContentType = "application/octet-stream";
				}
				using (MemoryStream msOutput = new MemoryStream())
				{
					System.Text.Encoding encoding = System.Text.Encoding.ASCII;
					byte[] bytedata = new byte[httpRequest.ContentLength];
					System.Byte[] bytesFirstPart = System.Text.Encoding.ASCII.GetBytes(firstPart);
					System.Byte[] bytesSecondPart = System.Text.Encoding.ASCII.GetBytes(secondPart);

					if (bUseMultipartForm)
						msOutput.Write(System.Text.Encoding.ASCII.GetBytes(firstPart), 0, firstPart.Length);
					msOutput.Write(data, 0, data.Length);
					if (bUseMultipartForm)
						msOutput.Write(System.Text.Encoding.ASCII.GetBytes(secondPart), 0, secondPart.Length);

					msOutput.Close();

					byte[] array = msOutput.ToArray();
					using (Stream streamWriter = httpRequest.GetRequestStream())
					{
						// Writes exactly ContentLength bytes from the assembled buffer, which
						// equals the data length when multipart is off.
						streamWriter.Write(array, 0, (int)httpRequest.ContentLength);

						streamWriter.Close();
					}
				}
				WebResponse Response = await httpRequest.GetResponseAsync();
				using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
				{
					String result = await ResponseReader.ReadToEndAsync();
					output(result);
					WriteInfo("uploadFile", result);
					Response.Close();
					return await ReadUploadFileInfo(result, File);
				}
			}
			catch (WebException ex)
			{
				return await ErrorHandler(ex, "uploadFile", true);
			}
			catch (Exception ex)
			{
				return Tracer.LogException("uploadFile ", ex);
			}
		}

		protected override string filesInFolderEndpoint(Folders folder)  { 	
			// Uses the folder's enum name as a subfolder of the app folder; ":/children" lists its
			// items.
			return fileInfoEndpoint + "/" + folder.ToString() + ":/children";
		}

		public async Task<string> FilesInFolderNextPage(string url)
		{
			try
			{
				HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
				ResetRequestParameter(true);
				httpRequest.Method = "GET";
				httpRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
				httpRequest.ContentType = "application/json";
				WebResponse Response = await httpRequest.GetResponseAsync();
				using (StreamReader ResponseReader = new StreamReader(Response.GetResponseStream()))
				{
					string result = await ResponseReader.ReadToEndAsync();
					Response.Close();
					return result;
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

		public override List<FileListItem> FilesInFolderReturn(string ResponseText)
		{
			List<FileListItem> newfileList = new List<FileListItem>();
			int nCountExpected = 0;
			string nextLink = "";
			bool CountInfoInResponse = false;
			do
			{
				JsonBase ob = new JsonBase();
				if (ob.Read(ResponseText) == false)
					return null;
				JsonBase.JsonItem files = ob.root.GetValue("value");
				nextLink = ob.root.GetValueString("@odata.nextLink", false);
				if (nCountExpected == 0)
				{
					if (string.IsNullOrEmpty(ob.root.GetValueString("@odata.count", false)))
					{
						if (files != null)
							nCountExpected = files.Items.Count;
						CountInfoInResponse = string.IsNullOrEmpty(nextLink);
					}
					else
					{
						nCountExpected = ob.root.GetValueInt("@odata.count", false);
						CountInfoInResponse = true;
					}
				}
				try
				{
					if (files == null)
					{
						string LastErrorTemp = LastError;
						SetLastError(enError.UngueltigeDaten, "Verzeichnis kann nicht gelesen werden", "FilesInFolder", LastErrorTemp, false);
						return null;
					}
					foreach (var file in files.Items)
					{
						FileListItem newfile = new FileListItem(file.GetValueString("name", false));
						// The creation time, not a last-access time, is what fills LastAccess.
						newfile.LastAccess = DateTime.Parse(file.GetValueString("createdDateTime", false));
						newfile.FileSize = int.Parse(file.GetValueString("size", false));
						newfileList.Add(newfile);
					}
					if (string.IsNullOrEmpty(nextLink))
					{
						if (nCountExpected != newfileList.Count && CountInfoInResponse)
						{
							SetLastError(enError.UngueltigeDaten, "unerwartete Anzahl von Dateien", "FilesInFolderReturn", string.Format("erwartet:{0}, erhalten:{1}", nCountExpected, newfileList.Count), false);
							return null;
						}
						return newfileList;
					}
					// The next page is fetched by blocking on the task's Result, and the loop then
					// parses it.
					ResponseText = FilesInFolderNextPage(nextLink).Result;
				}
				catch (Exception ex)
				{
					SetLastError(enError.UnknownException, ex.Message, "FilesInFolderReturn", "", false);
					return null;
				}
			} while (!string.IsNullOrEmpty(nextLink));
			return null;
		}

		/// <summary>
		/// OneDrive downloads need no headers beyond those the base request already carries.
		/// </summary>
		protected override void AddAdditionalDownloadHeader(HttpWebRequest Request, KnownFiles File, Folders folder, string fileName)
		{
		}

		/// <summary>
		/// The lock text is uploaded as UTF-8. On success, its new revision is kept as sLockCTag
		/// for the next conditional write. An ETagWrong error maps to VersionError, meaning the
		/// lock was changed by someone else; any other failure maps to TechnicalError.
		/// </summary>
		public override async Task<CloudLockReturn> WriteLockFile(string sData, string sRevisionRead, bool bCreate = false)
		{
			Byte[] data = System.Text.Encoding.UTF8.GetBytes(sData);
			if (await uploadFile(data, KnownFiles.LockFile) == true)
			{
				sLockCTag = AktFileInfo.FileRevision;
				Tracer.Info(string.Format("WriteLockFile sLockCTag:{0}", sLockCTag));
				return CloudLockReturn.NoError;
			}
			if (LastErrorId == enError.ETagWrong)
				return CloudLockReturn.VersionError;
			return CloudLockReturn.TechnicalError;
		}

		public override async Task<byte []> ReadLockFile(bool bAutoUnlock)
		{
			var ret = await downloadFile(eAREST.KnownFiles.LockFile);
			// sLockCTag is taken from AktFileInfo whether or not the download succeeded.
			sLockCTag = AktFileInfo.FileRevision;
			Tracer.Info(string.Format("ReadLockFile sLockCTag{0}", sLockCTag));
			return ret;
		}

	}
}
