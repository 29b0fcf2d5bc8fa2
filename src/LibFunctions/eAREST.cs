/*
 * Holds the shared machinery for clients that sign in to a cloud drive with OAuth, keep their
 * tokens in a local config file, and move files between the app and three fixed cloud folders over
 * HTTP. Create picks the subclass for a provider type. Subclasses fill in the endpoint fields and
 * override the small hooks that build request bodies and read responses, while the methods here
 * build each HttpWebRequest, attach the bearer token and route failures. Install runs the sign-in:
 * start the local listener, capture the authorization code, exchange it for tokens, write the
 * config, then set up the folders and the lock file. The file operations refresh the token first
 * (downloadFile through CheckCloudConnect), and refreshToken rewrites the config whenever it
 * renews. Failures are reported, not thrown: methods return false or null and leave LastErrorId,
 * LastError and TechnicalDetails for the caller to inspect.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;

namespace LibFunctions
{
  /// <summary>
  /// One instance keeps a single RequestParameter buffer and a single AktFileInfo, so every request
  /// rebuilds the buffer and every file operation overwrites the file info the previous one left.
  /// </summary>
  public abstract class eAREST
  {
    /// <summary>
    /// Set only through SetLastError: NoInternetConnect on a name-resolution failure or a non-web
    /// exception in the token calls, ServerNichtErreichbar on a connect failure,
    /// ZertifikatUngueltig on a trust failure, ETagWrong on HTTP 412, Unauthorized on 401 or 403 or
    /// a matching errorMapper prefix, and NoDataFound on a 404 to GET or DELETE.
    /// </summary>
    public enum enError
    {
      NoError,
      NoCloudClient,
      NoInternetConnect,
      CloudNewInstalled,
      ServerNichtErreichbar,
      UngueltigeDaten,
      NoDataFound,
      DataDuplicate,
      UserAbbruchRegistrierung,
      UnknownException,
      UnknownReturn,
      NoSpace,
      Unauthorized,
      ETagWrong,
      ZertifikatUngueltig,
      Umgezogen
    }
    /// <summary>
    /// Callers read this after a false return to decide what happened; deleteFile, for example,
    /// turns NoDataFound into success. ResetLastError puts it back to NoError.
    /// </summary>
    public enError LastErrorId = enError.NoError;
    /// <summary>
    /// Raw body of the last HTTP error response. ErrorHandler clears it first, so it always belongs
    /// to the most recent web exception, and GetErrorDetails parses it as JSON.
    /// </summary>
    public string ErrorTextBlock;

    public string LastError;
    /// <summary>
    /// ResetLastError leaves this field alone, so it keeps the details of the last failure until
    /// the next SetLastError.
    /// </summary>
    public string TechnicalDetails;

    /// <summary>
    /// A text prefix paired with the error code it stands for. Subclasses add entries in their
    /// constructors, and SetLastErrorMapper compares each prefix against the texts of a failed
    /// response.
    /// </summary>
    protected class ErrorMapperEntry
    {
      public string sErrorText;
      public enError ErrorCode;

      public ErrorMapperEntry(string errorText, enError errorCode)
      {
        sErrorText = errorText;
        ErrorCode = errorCode;
      }
    }
    /// <summary>
    /// Checked in insertion order; the first prefix that matches decides the code.
    /// </summary>
    protected List<ErrorMapperEntry> errorMapper = new List<ErrorMapperEntry>();

    protected string client_id = "", client_secret="";
    protected string authCode = "";
    /// <summary>
    /// MinValue counts as expired, so the first refreshToken call after construction always posts
    /// to the token endpoint unless readConfig loaded a later time.
    /// </summary>
    protected DateTime tokenValidUntil = DateTime.MinValue;
    protected string refresh_token = "";
    /// <summary>
    /// The same value has to go into the authorization request and the token request, since OAuth
    /// requires the two redirect_uri values to match. StartListener resets it and swaps it for the
    /// OneDrive types.
    /// </summary>
    protected string redirectURI = "http://localhost:54152/";
    protected string access_token = "";
    /// <summary>
    /// Set by readConfig, even when the file is missing. writeConfig opens this path, so readConfig
    /// must run before Install or refreshToken can save tokens.
    /// </summary>
    protected string configFilePath;
    public string userName;
    /// <summary>
    /// Mail address of the signed-in account, where the provider's user info carries one.
    /// </summary>
    public string ClientEmail = "";

    /// <summary>
    /// Static, so all instances share one listener. StartListener refuses to start a second one
    /// while this is set, and StopListener clears it.
    /// </summary>
    protected static System.Net.HttpListener httpListener;
    /// <summary>
    /// Used as a label in traces and in sCloudIdent; subclasses overwrite it in their constructors.
    /// </summary>
    public string sProvider = "unknown";
    protected string tokenEndpoint;
    protected string userinfoEndpoint;
    protected string createFolderEndpoint;
    protected string uploadFileEndpoint;
    protected bool bUseMultipartForm;
    protected string fileInfoEndpoint;
    protected string moveFileEndpoint;
    protected string deleteFileEndpoint;
    /// <summary>
    /// Built by ResetRequestParameter and the AddRequestParameter overloads. The subclass body
    /// builders read it, extend it or return it as the finished body.
    /// </summary>
    protected string RequestParameter; // Content für POST oder GET
    protected bool RequestParameterJsonFormat; // True wenn Content im JSON-Format angegeben werden soll
    /// <summary>
    /// Working text for the config file. The AddConfigData methods append to it, and the
    /// readConfigData methods consume it from the front.
    /// </summary>
    protected string configData;

    private const string DisableScriptError = @"function noError() {
             return true;
          }
        window.onerror = noError;";

    /// <summary>
    /// Name of the config file inside the base path handed to readConfig.
    /// </summary>
    protected abstract string configFilename();
    /// <summary>
    /// Must append the fields with the AddConfigData methods; writeConfig clears configData first
    /// and then writes exactly what this leaves.
    /// </summary>
    protected abstract bool setConfigData();
    /// <summary>
    /// Must read the fields back with the readConfigData methods in the same order setConfigData
    /// wrote them.
    /// </summary>
    protected abstract bool readConfigData();

    /// <summary>
    /// VersionError is returned only when a lock upload fails with ETagWrong, that is when the
    /// server rejected the revision sent with the write; any other failure is TechnicalError.
    /// </summary>
    public enum CloudLockReturn //WriteLockFile return values
    {
      NoError,
      VersionError,
      TechnicalError
    }

    /// <summary>
    /// Mappen von Error-Texten auf enError
    /// </summary>
    /// <param name="sMethode"></param>
    /// <param name="statusCode"></param>
    /// <param name="sError"></param>
    /// <param name="Function"></param>
    /// <param name="sTechnicalDetails"></param>
    /// <param name="sStatusDescription"></param>
    /// <param name="noLogNotFound"></param>
    /// <returns></returns>
    protected virtual Boolean SetLastErrorMapper(string sMethode, HttpStatusCode statusCode, string sError, string Function, string sTechnicalDetails, string sStatusDescription, Boolean NoLogNotFound = false)
    {
      // HTTP 412 is checked before the mapper, so a rejected If-Match always becomes ETagWrong,
      // whatever texts the response carries.
      if (statusCode == HttpStatusCode.PreconditionFailed)
        return SetLastError(enError.ETagWrong, sError, Function, sTechnicalDetails, NoLogNotFound);

      //ErrorMapper durchlaufen und ENum ermitteln
      foreach (ErrorMapperEntry entryError in errorMapper)
      {
        // Each prefix is tested case-insensitively against the summary line, the status
        // description and the response body, which ErrorHandler passes as sTechnicalDetails. A
        // token error body that starts with {"error":"invalid_grant","error_description":"
        // therefore matches the OneDriveBusiness entry and becomes Unauthorized.
        if (sError.StartsWith(entryError.sErrorText, StringComparison.OrdinalIgnoreCase)
        || sStatusDescription.StartsWith(entryError.sErrorText, StringComparison.OrdinalIgnoreCase)
        || sTechnicalDetails.StartsWith(entryError.sErrorText, StringComparison.OrdinalIgnoreCase)
        )
          return SetLastError(entryError.ErrorCode, sError, Function, sTechnicalDetails, NoLogNotFound);
      }

      //Catch defaults
      //Wenn NotFound und GET, so ist es immer NoDataFound
      if (statusCode == HttpStatusCode.NotFound)
      {
        // A 404 becomes NoDataFound only for GET or DELETE; a 404 to POST or PUT falls through to
        // UnknownReturn. Only these branches pass NoLogNotFound on, so the Unauthorized and
        // UnknownReturn results are always traced as errors.
        if (sMethode.Equals("GET", StringComparison.CurrentCultureIgnoreCase)
          || sMethode.Equals("DELETE", StringComparison.CurrentCultureIgnoreCase))
          return SetLastError(enError.NoDataFound, sError, Function, sTechnicalDetails, NoLogNotFound);
      }

      // 403 and 401 are treated alike.
      if (statusCode == HttpStatusCode.Forbidden
        ||statusCode == HttpStatusCode.Unauthorized)
        return SetLastError(enError.Unauthorized, sError, Function, sTechnicalDetails);

      // Anything not matched above ends here; like every path of this method, it returns false.
      return SetLastError(enError.UnknownReturn, sError, Function, sTechnicalDetails);
    }
    /// <summary>
    /// Basis-URL der Anmeldeseite 
    /// </summary>
    /// <returns></returns>
    public virtual string sBaseUrl()
    {
      // The base has no sign-in page and returns an empty string.
      return "";
    }

    /// <summary>
    /// SetLastError - Einheitlich einheltlich Setzen der Fehlermeldung
    /// </summary>
    /// <param name="Error"></param>
    /// <param name="sError"></param>
    /// <param name="Function"></param>
    /// <param name="sTechnicalDetails"></param>
    /// <param name="NoLogNotFound"></param>
    /// <returns></returns>
    public Boolean SetLastError(enError Error, string sError, string Function, string sTechnicalDetails = "", Boolean NoLogNotFound = false)
    {
      // Always returns false, so callers can write return SetLastError(...) to fail and record the
      // reason in one step. A user cancel, a fresh install and a NoDataFound the caller flagged as
      // expected are traced as info; every other code is traced as an error.
      LastErrorId = Error;
      LastError = sError;
      TechnicalDetails = sTechnicalDetails;
      if (Error == enError.UserAbbruchRegistrierung
        || Error == enError.CloudNewInstalled
        || (Error == enError.NoDataFound && NoLogNotFound)
        )
      {
        Tracer.Info($"eAREST {sProvider} {Error} {sError} {Function} {sTechnicalDetails}");
      }
      else
      {
        //Nur für Debug-Zwecke, da hier false returned wird und damit Programm-Flow laufen kann
        Tracer.Error($"eAREST {sProvider} {Error} {sError} {Function} {sTechnicalDetails}");
      }
      return false;
    }

    /// <summary>
    /// Clears only the code and the message; TechnicalDetails and ErrorTextBlock keep their values.
    /// </summary>
    protected void ResetLastError()
    {
      LastErrorId = enError.NoError;
      LastError = "";
    }

    /// <summary>
    /// Joins the provider label and the user name with ": ", for use in traces.
    /// </summary>
    public string sCloudIdent()
    {
      return sProvider + ": " + userName;
    }

    /// <summary>
    /// The WebDAV check comes before the switch, so any type that CloudProvider flags as WebDAV
    /// gets a WebDAV client. A type handled by neither returns null, which the caller has to check.
    /// </summary>
    public static eAREST Create(CloudProvider.ProviderTypes Type)
    {
      CloudProvider cloudProvider = new CloudProvider(Type);
      if (cloudProvider.IsWebDAV())
        return new WebDAV(Type);

      switch (Type)
      {
        case CloudProvider.ProviderTypes.Google:
          return new eARESTGoogle();
        case CloudProvider.ProviderTypes.Dropbox:
          return new eARESTDropBox();
        case CloudProvider.ProviderTypes.OneDrive:
          return new eARESTOneDrive();
        case CloudProvider.ProviderTypes.OneDrive2021:
          return new eARESTOneDrive2021();
        case CloudProvider.ProviderTypes.OneDriveBusiness:
          return new eARESTOneDriveBusiness();
        case CloudProvider.ProviderTypes.iCloud:
          return new eARESTiCloud();
      }
      return null;
    }
    /// <summary>
    /// The three trace helpers prefix every message with "eAREST" and the function name.
    /// </summary>
    protected void WriteInfo(string sFunction, string sInfo="")
    {
      Tracer.Info($"eAREST {sFunction} {sInfo}");
    }
    protected void WriteWarning(string sFunction, string sInfo="")
    {
      Tracer.Warning($"eAREST {sFunction} {sInfo}");
    }
    /// <summary>
    /// Passes back Tracer.Error's return value, which EmptyFolder uses as its own result.
    /// </summary>
    protected bool WriteError(string sFunction, string sInfo="")
    {
      return Tracer.Error($"eAREST {sFunction} {sInfo}");
    }
    /// <summary>
    /// Stopping the listener ends a pending wait for the browser redirect in authCodeLesen, which
    /// then reports the aborted wait through its HttpListenerException handler.
    /// </summary>
    public bool CancelInstall()
    {
      StopListener();
      return true;
    }

    /// <summary>
    /// The base has no user-and-password sign-in and returns false.
    /// </summary>
    public virtual async Task<Boolean> InstallLogin(string User, string Password,string sUserUrl, Boolean bIgnoreCertifikate, Vellaza.ProgressDialog pd, Boolean bInstall = true)
    {
      return false;
    }

    /// <summary>
    /// Exchanges the stored authCode for tokens again without opening a browser. readToken does not
    /// write the config, so the new tokens stay in memory until the next writeConfig.
    /// </summary>
    public async Task<Boolean> WriteNewLogin()
    {
      return await readToken();
    }

    public async Task<Boolean> Install(CysaTia.MarvinsBrowser Browser, Vellaza.ProgressDialog pd, Boolean bInstall = true)
    {
      // The listener has to be running before authCodeLesen opens the browser, because the Dropbox
      // and Google redirects are delivered to it.
      StartListener();
      Boolean rc = await authCodeLesen(Browser);
      if (!rc)
      {
        StopListener();
        return rc; //Fehler wurde schon gemeldet
      }
      // The progress dialog is optional; a null pd just skips the display.
      if (pd != null)
      {
        pd.Show();
        pd.updateText("Cloudverbindung einrichten ...");
      }
      // Uses the authCode that authCodeLesen just stored.
      rc = await readToken();
      if (rc)
      {
        // Saving the tokens here needs configFilePath, which readConfig sets.
        writeConfig(); //Tokens schreiben
        if (bInstall)
        {
          //Ordner nur erstellen, wenn sie noch nicht existieren
          if (!await checkFolders())
          {
            if (rc)
              rc = await createFolders();
            if (rc) //Lockfiles erzeugen (für 1. Client)
              rc = await GenerateFileIds(true);
          }
          // Startup writes a lock file if none can be read.
          if (rc) //DB-Zustand prüfen, ggf hochladen
            rc = await Startup();
        }
        else
        {
          //Kein neue Installation: Wir schauen nur mal, ob alle Ordner da sind.
          await checkFolders();
          Tracer.Info($"Install neue Zugangsdaten erfolgreich gespeichert. {sProvider}");
        }
      }
      // Every path after the authorization step reaches this line, so the listener is always
      // stopped before the result is returned.
      StopListener();
      return rc;
    }

    public Boolean readConfig(string basePath, Boolean bTryOnly=false)
    {
      // Set before the existence check, so a missing file still leaves a path that writeConfig can
      // create later.
      configFilePath = basePath + "/" + configFilename();
      if (!File.Exists(configFilePath))
      {
        // With bTryOnly a missing file fails quietly instead of being traced as an error.
        if (bTryOnly)
          return false;
        return Tracer.Error("eARest readConfig failed. File not Exists:" + configFilePath);
      }
      using (FileStream reader = new FileStream(configFilePath, FileMode.Open, FileAccess.Read))
      using (var binRead = new System.IO.BinaryReader(reader))
      {
        // Reads the whole file in one go; it is decoded as ASCII, so any byte above 127 becomes
        // '?'.
        byte[] bBuffer=new byte[reader.Length];
        binRead.Read(bBuffer, 0, Convert.ToInt32(reader.Length));
        configData = System.Text.Encoding.ASCII.GetString(bBuffer);
        // The result of readConfigData is not checked; whatever it could read stays in the fields.
        readConfigData();
        Tracer.Info($"ReadConfig {sProvider} tokenValidUntil :{tokenValidUntil.ToString()}");
        return true;
      }
    }

    /// <summary>
    /// Einmalige Aktionen beim Start des Clients
    /// </summary>
    /// <returns></returns>
    public virtual async Task<Boolean> Startup()
    {
      try
      {
        // LogNotFoundError is false, so a missing lock file on a GET-based fileInfo is not traced
        // as an error. Only Unauthorized stops the method; any other failure leads to writing a
        // fresh lock.
        if (!await fileInfo(KnownFiles.LockFile, Folders.Database,"" , false))
        {
          if (LastErrorId == enError.Unauthorized)
            return false;
          // The lock record reads "1;<UTC time>;<device>;<account>;". The "u" format gives
          // yyyy-MM-dd HH:mm:ssZ. DeleteLockFile writes the same form.
          string sDummy = string.Format("{0};{1};{2};{3};", 1, DateTime.UtcNow.ToString("u"), CysaTia.App.databaseManager.getDevice(), CysaTia.App.databaseManager.getUserAccount());
          // For a known file the upload path is always the Database folder (see BuildPathTrace),
          // so the Documents argument does not change where the lock lands.
          if (!await uploadFile(System.Text.Encoding.UTF8.GetBytes(sDummy), KnownFiles.LockFile, Folders.Documents))
            return false;
        }
      }
      catch (Exception ex)
      {
        return Tracer.LogException("eAREST Startup", ex);
      }
      return true;
    }
    /// <summary>
    /// Erzeugt PDF-Dateien von den Dateien, die im Folder=document liegen.
    /// /// </summary>
    /// <returns></returns>
    public async Task<Boolean> CloudFilesToPDF(string sPath, DatabaseManager.CheckerLog checkerLog)
    {
      // Downloads each file of the cloud Documents folder, loads it into the image manager under
      // access key 1, and writes a PDF named after the file into sPath. A failed file does not
      // stop the loop; it only turns the result to false and goes into checkerLog.
      try
      {
        bool rc = true;
        uint AccessKey = 1;
        int countPDFFiles = 0;
        //Datein aus Cloud-Ordner "document" holen:

        List<FileListItem> liFiles = await FilesInFolder(Folders.Documents);
        foreach (FileListItem file in liFiles)
        {
          byte[] bBuffer = await downloadFile(KnownFiles.ByFilename, Folders.Documents, file.Filename);
          if (bBuffer == null)
          {
            rc = Tracer.Error("GenPDFs downloadFile");
            checkerLog.Error($"GenPDFs downloadFile {file.Filename} failed");
          }
          else if (!CysaTia.App.imageManager.LoadMemoryDocument(AccessKey, bBuffer))
          {
            rc = Tracer.Error("GenPDFs LoadMemoryDocument");
            checkerLog.Error($"GenPDFs LoadMemoryDocument failed");
          }
          else
          {
            //Schreiben der PDF von Memory ins Dateisystem
            string sPDFError = CysaTia.App.imageManager.WritePDF(0, sPath, true, file.Filename, 0);
            if (!String.IsNullOrEmpty(sPDFError))
              countPDFFiles++;
            checkerLog.Info(sPDFError);
          }
        }
        return rc;

      }
      catch (Exception ex)
      {
        return Tracer.LogException("eAREST Startup", ex);
      }
    }

    /// <summary>
    /// Löscht den Datenbestand der Cloud: alle Dateien in Documents, Queue und Database, die
    /// Lockdatei eingeschlossen. Ein fehlender Ordner gilt als leer.
    /// </summary>
    public virtual async Task<Boolean> DeleteStorage()
    {
      // Empties Documents, Queue and Database in that order and stops at the first folder that
      // fails with a real error.
      WriteInfo("DeleteStorage", sCloudIdent());
      foreach (Folders folder in new Folders[] { Folders.Documents, Folders.Queue, Folders.Database })
      {
        // Reset before each folder so LastErrorId only reflects this folder. A false with NoError
        // or NoDataFound still counts as empty; FilesInFolder returns null without setting an
        // error on a 404 to its GET, which is how a missing folder passes.
        ResetLastError();
        if (!await EmptyFolder(folder) && LastErrorId != enError.NoError && LastErrorId != enError.NoDataFound)
          return false;
      }
      // Clears whatever NoDataFound the last folder left, so the caller sees a clean success.
      ResetLastError();
      return true;
    }

    /// <summary>
    /// Legt den Datenbestand der Cloud neu an wie Install: fehlende Ordner, FileIds, Lockdatei.
    /// User, EMail und Name dienen nur der Aufzeichnung; die Anmeldung an der Cloud besteht schon.
    /// </summary>
    public virtual async Task<Boolean> InitStorage(string sUser, string sEMail, string sName, string sPassword)
    {
      // The password is neither traced nor used here.
      WriteInfo("InitStorage", $"{sProvider} User:{sUser} EMail:{sEMail} Name:{sName}");
      Boolean rc = true;
      // Same creation steps as a first Install: create folders and lock file only when
      // checkFolders reports them missing.
      if (!await checkFolders())
      {
        rc = await createFolders();
        if (rc)
          rc = await GenerateFileIds(true);
      }
      // checkFolders reports a storage to create as CloudNewInstalled; that is no error here.
      if (rc)
      {
        ResetLastError();
        rc = await Startup();
      }
      return rc;
    }

    /// <summary>
    /// Prüft die Ordner auf Vollständigkeit
    /// </summary>
    /// <returns></returns>
    public virtual async Task<Boolean> checkFolders()
    {
      // The base cannot inspect the storage, so it reports CloudNewInstalled and returns false,
      // which makes Install and InitStorage create the folders.
      return this.SetLastError(enError.CloudNewInstalled, "", ""); ;
    }

    /// <summary>
    /// Ordner für die Cloud-Daten anlegen, falls sie noch nicht existieren
    /// </summary>
    /// <returns></returns>
    public virtual async Task<Boolean> createFolders()
    {
      // The result of each createFolder is ignored, so a folder that already exists does not stop
      // the others, and the method always returns true.
      WriteInfo("createFolders");
      await createFolder(Folders.Documents.ToString());
      await createFolder(Folders.Database.ToString());
      await createFolder(Folders.Queue.ToString());
      WriteInfo("createFolders OK");
      return true;
    }

    /// <summary>
    /// Prüft ob userinfoLesen und refresh funktioniert
    /// </summary>
    /// <returns></returns>
    public virtual async Task<Boolean> CheckCloudConnect()
    {
      // Kept so that a failed refresh does not hide an Unauthorized recorded before it. When the
      // token is still valid refreshToken returns true at once and nothing is checked on the
      // server.
      enError enErrorSave = LastErrorId;
      Boolean rcOK = await refreshToken();
      if (!rcOK && enErrorSave == enError.Unauthorized)
        LastErrorId = enErrorSave;
      return rcOK;
    }


    /// <summary>
    /// Benutzeransicht der Cloud abfragen
    /// </summary>
    /// <returns></returns>
    public virtual async Task<string> userinfoLesen()
    {
      // Returns userName on success, LastError's text after a web exception, and "ERROR" after any
      // other exception; the caller gets a string in every case and has to compare it to tell the
      // cases apart.
      await refreshToken();
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(userinfoEndpoint);
      try
      {
        // Dropbox takes its user info by POST; the other providers take it by GET with the same
        // bearer header.
        if (ProviderType == CloudProvider.ProviderTypes.Dropbox)
        {
          request.Method = "POST";
          request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        }
        else
        {
          request.Method = "GET";
          request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        }

        WebResponse userinfoResponse = await request.GetResponseAsync();
        using (StreamReader userinfoResponseReader = new StreamReader(userinfoResponse.GetResponseStream()))
        {
          // Read the Response and display the output
          String response = await userinfoResponseReader.ReadToEndAsync();
          output(response);
          // ReadUserInfo is what sets userName and, where available, ClientEmail.
          ReadUserInfo(response);
          userinfoResponse.Close();
          return userName;
        }
      }
      catch (WebException e)
      {
        await ErrorHandler(e, "userinfoLesen");
        return LastError;
      }
      catch (Exception e)
      {
        Tracer.LogException("userinfoLesen ", e);
      }
      return "ERROR";
    }

    /// <summary>
    /// neuen Folder in der Cloud erstellen
    /// </summary>
    /// <param name="Folder"></param>
    /// <returns></returns>
    public virtual async Task<Boolean> createFolder(string Folder)
    {
      // Posts a JSON body built by createFolderRequestBody to createFolderEndpoint; the response
      // goes to ReadCreateFolderInfo.
      WriteInfo("createFolder " + Folder);
      await refreshToken();
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(createFolderEndpoint);
        request.Method = "POST";
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        request.ContentType = "application/json";
        // Starts a fresh JSON parameter set so the subclass builder opens a new object instead of
        // appending to the last request's parameters.
        ResetRequestParameter(true);
        string reqBody = createFolderRequestBody(Folder);
        // ASCII is enough for the names used here, which come from the Folders enum.
        byte[] bodyBytes = System.Text.Encoding.ASCII.GetBytes(reqBody);
        request.ContentLength = bodyBytes.Length;
        using (Stream stream = request.GetRequestStream())
        {
          await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
          stream.Close();
        }

        WebResponse getResponse = await request.GetResponseAsync();
        using (StreamReader getResponseReader = new StreamReader(getResponse.GetResponseStream()))
        {
          // Read the Response and display the output
          String response = await getResponseReader.ReadToEndAsync();
          WriteInfo("createFolder", response);
          output(response);
          ReadCreateFolderInfo(response);
          getResponse.Close();
          return true;
        }
      }
      catch (WebException ex)
      {
        return await ErrorHandler(ex, "createFolder");
      }
      catch (Exception ex)
      {
        return Tracer.LogException("createFolder ", ex);
      }
      return false;
    }

    /// <summary>
    /// Any non-web exception during a token call is recorded as NoInternetConnect with the
    /// exception message.
    /// </summary>
    protected Boolean ErrorHandlerBaseException(Exception ex, string sFunction)
    {
      return this.SetLastError(enError.NoInternetConnect, "Exception:" + ex.Message, sFunction, "");
    }

    /// <summary>
    /// Reads one key from the last error body. An empty result means there was no body, it was not
    /// JSON, or the key is absent.
    /// </summary>
    protected string GetErrorDetails(string sKey)
    {
      if (string.IsNullOrEmpty(ErrorTextBlock))
        return "";
      JsonBase jsonError = new JsonBase();
      if (!jsonError.Read(ErrorTextBlock))
        return "";
      return jsonError.root.GetValueString(sKey);
    }

    /// <summary>
    /// WebException Handling
    /// </summary>
    /// <param name="ex"></param>
    /// <param name="sFunction"></param>
    /// <param name="LogNotFoundError"></param>
    /// <returns></returns>
    protected async Task<Boolean> ErrorHandler(WebException ex, string sFunction, Boolean LogNotFoundError = true)
    {
      // Cleared first so a body from an earlier failure is never reported with this one.
      ErrorTextBlock = "";
      // ProtocolError means the server answered with an error status. Its status, headers and body
      // are traced, and the body becomes ErrorTextBlock. A ProtocolError without a response falls
      // through to the final UnknownException.
      if (ex.Status == WebExceptionStatus.ProtocolError)
      {
        var errorResponse = ex.Response as HttpWebResponse;
        if (errorResponse != null)
        {
          WriteInfo($"{sFunction} {(int)errorResponse.StatusCode} {errorResponse.StatusCode} Description:{errorResponse.StatusDescription}");
          string sHeader = "";
          // Builds one trace line of the form "    Header Key: value; Key: value" over all
          // response headers.
          for (int i=0;i< errorResponse.Headers.Count;i++)
          {
            if (string.IsNullOrEmpty(sHeader))
              sHeader = "    Header ";
            else
              sHeader += "; ";
            sHeader += string.Format("{0}: {1}",errorResponse.Headers.Keys[i], ((NameValueCollection)errorResponse.Headers)[i]);
          }
          Tracer.Info(sHeader);

          using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
          {
            try
            {
              ErrorTextBlock = await reader.ReadToEndAsync();
              Tracer.Info($"    ErrorTextBlock:{ErrorTextBlock}");
            }
            catch (WebException e)
            {
              // If the body cannot be read, the status description stands in for it, so the mapper
              // still has text to match.
              ErrorTextBlock = errorResponse.StatusDescription;
              Tracer.LogException("ErrorHandler reader.ReadToEndAsync() WebException. StatusDescription " + ErrorTextBlock, e);
            }
            catch (Exception e)
            {
              ErrorTextBlock = errorResponse.StatusDescription;
              Tracer.LogException("ErrorHandler reader.ReadToEndAsync() failed. StatusDescription " + ErrorTextBlock, e);
            }

            // A 404 to GET or PROPFIND with LogNotFoundError false returns false without calling
            // SetLastError, so LastErrorId keeps what it held before, usually NoError after the
            // caller's reset. DeleteStorage relies on this to treat a missing folder as empty.
            if (errorResponse.StatusCode == HttpStatusCode.NotFound
              && (errorResponse.Method.Equals("GET", StringComparison.CurrentCultureIgnoreCase) || errorResponse.Method.Equals("PROPFIND", StringComparison.CurrentCultureIgnoreCase))
              )
            {
              if (!LogNotFoundError)
                return false; //Keine Aufzeichnung als ERROR, damit keine Annahme, Cloud ist nicht vorhanden
            }

            // The summary line reads like "GET /v1.0/me Error:401 Unauthorized"; the body goes in
            // as technical details, which is where the mapper prefixes usually match.
            return this.SetLastErrorMapper(errorResponse.Method, errorResponse.StatusCode, string.Format("{0} {1} Error:{2} {3}", errorResponse.Method, errorResponse.ResponseUri.AbsolutePath, (int)errorResponse.StatusCode, errorResponse.StatusDescription), sFunction, ErrorTextBlock, errorResponse.StatusDescription, false);
          }
        }
      }
      // The checks below cover failures without an HTTP status, where nothing came back from the
      // server.
      if (ex.Status == WebExceptionStatus.NameResolutionFailure)
      {
        return this.SetLastError(enError.NoInternetConnect, "Keine Internetverbindung", sFunction, "");
      }

      if (ex.Status == WebExceptionStatus.TrustFailure)
      {
        return this.SetLastError(enError.ZertifikatUngueltig, "Zertifikat ist ungültig", sFunction, ex.Message);
      }
      if (ex.Status == WebExceptionStatus.ConnectFailure)
      {
        return this.SetLastError(enError.ServerNichtErreichbar, "Der Server ist nicht erreichbar", sFunction, ex.Message);
      }
      // A cancelled request may still carry a response; its body is then read and kept as the
      // technical details.
      if (ex.Status == WebExceptionStatus.RequestCanceled)
      {
        var errorResponse = ex.Response as HttpWebResponse;
        if (errorResponse != null)
        {
          output("HTTP: " + errorResponse.StatusCode.ToString());
          using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
          {
            ErrorTextBlock = await reader.ReadToEndAsync();
            return this.SetLastError(enError.UngueltigeDaten, "Server RequestCanceled ErrorResponse", sFunction, ErrorTextBlock);
          }
        }
        else
          return this.SetLastError(enError.UngueltigeDaten, "Server RequestCanceled", sFunction, ex.Message);
      }

      // Any other status is recorded with its WebExceptionStatus and message.
      return this.SetLastError(enError.UnknownException, "Bei der Cloudverbindung ist ein Fehler aufgetreten", sFunction, string.Format("Exception: {0} {1}", ex.Status, ex.Message));
    }

    /// <summary>
    /// Erzeugung Formulardaten bei Upload
    /// </summary>
    /// <param name="File"></param>
    /// <param name="folder"></param>
    /// <param name="fileName"></param>
    /// <param name="Boundary"></param>
    /// <returns></returns>
    public virtual string uploadFileMeta(KnownFiles File, Folders folder, string fileName, string Boundary)
    {
      // Receives the opening delimiter in Boundary and has to return the meta part starting with
      // it; the base sends no meta part.
      return "";
    }

    /// <summary>
    /// FileIDs einmal auslesen, aus Cache zurückgeben
    /// </summary>
    /// <param name="bCreateLockFile">Wenn fehlt auch die LockFile erzeugen</param>
    /// <returns></returns>
    public virtual async Task<Boolean> GenerateFileIds(Boolean bCreateLockFile)
    {
      // The base has no file ids to prepare and reports success.
      return true;
    }

    /// <summary>
    /// Lockdatei lesen
    /// </summary>
    /// <param name="bAutoUnlock"></param>
    /// <returns></returns>
    public virtual async Task<byte[]> ReadLockFile(Boolean bAutoUnlock)
    {
      // bAutoUnlock is not used here; the lock file is simply downloaded.
      return await downloadFile(eAREST.KnownFiles.LockFile, eAREST.Folders.Documents);
    }
    /// <summary>
    /// The base needs no unlock step.
    /// </summary>
    public virtual async Task<Boolean> UnlockLockFile()
    {
      return true;
    }
    public virtual async Task<CloudLockReturn> WriteLockFile(string sData, string sRevisionRead, Boolean bCreate = false)
    {
      // The base uploads without any revision check, so it returns only NoError or TechnicalError.
      ResetLastError();
      byte[] data = System.Text.Encoding.UTF8.GetBytes(sData);
      if (await uploadFile(data, eAREST.KnownFiles.LockFile, eAREST.Folders.Documents))
        return CloudLockReturn.NoError;
      return CloudLockReturn.TechnicalError;
    }
    /// <summary>
    /// Deleting the lock means overwriting it with a fresh record of the same form Startup writes.
    /// Only TechnicalError counts as failure; a VersionError still returns true.
    /// </summary>
    public virtual async Task<Boolean> DeleteLockFile(string sRevisionRead)
    {
      ResetLastError();

      string sDummy = string.Format("{0};{1};{2};{3};", 1, DateTime.UtcNow.ToString("u"), CysaTia.App.databaseManager.getDevice(), CysaTia.App.databaseManager.getUserAccount());
      CloudLockReturn lockSituation = await WriteLockFile(sDummy, sRevisionRead);
      return lockSituation != CloudLockReturn.TechnicalError;
    }

    public virtual async Task<Boolean> uploadFile(byte[] data, KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
    {
      ResetLastError();
      // Reset first so a failed upload leaves empty file info rather than the previous file's.
      AktFileInfo.Reset();
      WriteInfo("uploadFile " + data.Length.ToString() + " bytes " + BuildPathTrace(File, folder, fileName));
      await refreshToken();
      try
      {
        // For a known file the fixed name replaces any given fileName.
        if (File != KnownFiles.ByFilename)
          fileName = KnownFileName(File);
        // The path from BuildPathTrace is the real request path, not only a trace text;
        // getUploadFileEndpoint may build the URL from it.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(getUploadFileEndpoint(BuildPathTrace(File, folder, fileName)));
        request.Method = "POST";
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        AddAdditionalUploadHeader(request, File, folder, fileName);

        string sFooter = "";
        byte[] metaData = new byte[0];
        if (bUseMultipartForm)
        {
          // The boundary is fixed, so the data must not contain the line "--12345Boundary67890".
          string sBoundary = "12345Boundary67890";

          string Header = string.Format("\r\n--{0}\r\n", sBoundary);
          sFooter = string.Format("\r\n--{0}--", sBoundary);

          // The opening delimiter is handed over as the Boundary argument. The meta text must
          // therefore already start with it. The footer closes the body.
          // The meta text is sent as UTF-8, as its part declares, and counted in bytes.
          metaData = System.Text.Encoding.UTF8.GetBytes(uploadFileMeta(File, folder, fileName, Header));
          // Length adds the data bytes, the UTF-8 meta bytes and the footer, which is pure ASCII,
          // so its character count equals its byte count. For 1,000 data bytes and 200 meta bytes
          // the footer "\r\n--12345Boundary67890--" adds 24, giving 1,224.
          request.ContentLength = data.Length + metaData.Length + sFooter.Length;
          request.ContentType = "multipart/form-data; boundary=" + sBoundary;
        }
        else
        {
          request.ContentLength = data.Length;
          request.ContentType = "application/octet-stream";
        }

        using (MemoryStream memStrm = new MemoryStream())
        {
          // Den Inhalt unserer Datei an den Stream anhängen (im Speicher ;))
          if (bUseMultipartForm)
            memStrm.Write(metaData, 0, metaData.Length);
          memStrm.Write(data, 0, data.Length);
          if (bUseMultipartForm)
            memStrm.Write(System.Text.Encoding.ASCII.GetBytes(sFooter), 0, sFooter.Length);
          // MemoryStream.ToArray still works after Close, so the body can be taken after the
          // stream is closed.
          memStrm.Close();
          byte[] MultiPartBody = memStrm.ToArray();
          using (Stream stream = request.GetRequestStream())
          {
            // Writes exactly ContentLength bytes; the body built above has that size.
            stream.Write(MultiPartBody, 0, (int)request.ContentLength);
            stream.Close();
          }
        }

        WebResponse getResponse = await request.GetResponseAsync();
        using (StreamReader getResponseReader = new StreamReader(getResponse.GetResponseStream()))
        {
          String response = await getResponseReader.ReadToEndAsync();
          getResponse.Close();
          // The result comes from ReadUploadFileInfo, which returns false in the base, so a
          // subclass must override it for uploads to succeed.
          Boolean bOK = await ReadUploadFileInfo(response, File);
          WriteInfo($"uploadFile finish {fileName} {AktFileInfo.LastUpdate.ToString()} id:{AktFileInfo.FileId}");
          return bOK;
        }
      }
      catch (WebException ex)
      {
        return await ErrorHandler(ex, "uploadFile");
      }
      catch (Exception ex)
      {
        return Tracer.LogException("uploadFile " + fileName, ex);
      }
    }

    /// <summary>
    /// ByFilename has no fixed name and gives "". A value outside the enum records UngueltigeDaten
    /// and also gives "".
    /// </summary>
    public string KnownFileName(KnownFiles File)
    {
      switch (File)
      {
        case KnownFiles.AktDB: return "MainDB.dat";
        case KnownFiles.BackupDB: return "MainDB_2.dat";
        case KnownFiles.VolltextDB: return "VolltextDB.dat";
        case KnownFiles.LockFile: return "LockCloudData4.dat";
        case KnownFiles.ByFilename: return "";
        default:
          this.SetLastError(enError.UngueltigeDaten, $"{File} ist ungültig", "FolderId");
          return "";
      }
    }
    /// <summary>
    /// A known file always maps to /Database/&lt;name&gt;, whatever folder is passed; ByFilename
    /// gives /&lt;folder&gt; without a name and /&lt;folder&gt;/&lt;name&gt; with one. LockFile
    /// gives /Database/LockCloudData4.dat, and ByFilename with Queue and "a.pdf" gives
    /// /Queue/a.pdf.
    /// </summary>
    protected string BuildPathTrace(KnownFiles File, Folders folder = Folders.Database, string fileName = "")
    {
      if (File != KnownFiles.ByFilename)
        return string.Format("/{0}/{1}", Folders.Database, KnownFileName(File));
      if (fileName.Length == 0)
        return string.Format("/{0}", folder);
      return string.Format("/{0}/{1}", folder, fileName);

    }

    /// <summary>
    /// Same as BuildPathTrace except that ByFilename with an empty name still ends in a slash, as
    /// in /Documents/. Subclasses may override it.
    /// </summary>
    protected virtual string BuildPath(KnownFiles File, Folders folder = Folders.Database, string fileName = "")
    {
      if (File != KnownFiles.ByFilename)
        return string.Format("/{0}/{1}", Folders.Database, KnownFileName(File));
      return string.Format("/{0}/{1}", folder, fileName);
    }

    /// <summary>
    /// Hook for reading response headers before the body is read; the base reads nothing.
    /// </summary>
    protected virtual void ReadDownLoadFileHeader(WebResponse response)
    { }

    public virtual async Task<byte[]> downloadFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
    {
      // Three timers: the whole call, from the request onward, and the body read alone; all three
      // are traced once the download finishes.
      System.Diagnostics.Stopwatch stopwatchGesamt = new System.Diagnostics.Stopwatch();
      System.Diagnostics.Stopwatch stopwatchResponse = new System.Diagnostics.Stopwatch();
      System.Diagnostics.Stopwatch stopwatchProzess = new System.Diagnostics.Stopwatch();
      stopwatchGesamt.Start();
      ResetLastError();
      WriteInfo("downloadFile " + BuildPathTrace(File, folder, fileName));
      AktFileInfo.Reset();
      // CheckCloudConnect is used instead of a plain refresh so an Unauthorized recorded before
      // the call survives a failed refresh.
      if (!await CheckCloudConnect())
        return null;
      stopwatchResponse.Start();
      try
      {
        // An empty endpoint returns null and leaves LastErrorId as the endpoint builder set it.
        string sEndpoint = await downloadFileEndpoint(File, folder, fileName);
        if (string.IsNullOrEmpty(sEndpoint))
          return null;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sEndpoint);
        request.Method = "GET";
        AddAdditionalDownloadHeader(request, File, folder, fileName);
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        WebResponse getResponse = await request.GetResponseAsync();
        ReadDownLoadFileHeader(getResponse);
        // File info that a provider sends in this response header is read before the body.
        string response = getResponse.Headers["dropbox-api-result"];
        if (!string.IsNullOrEmpty(response)) //DropBox speichert Fileinfo im HTTP-Header
        {
          ReadDownloadFileInfo(response);
        }

        using (MemoryStream memStrm = new MemoryStream())
        {
          using (Stream stream = getResponse.GetResponseStream())
          {
            // Read the Response and display the output
            stopwatchProzess.Start();
            // The body is read in 4,096-byte blocks. The counter check traces progress every 501
            // blocks, so with full blocks the first trace comes after 2,052,096 bytes.
            byte[] buffer = new byte[4096];
            int totalBytesRead = 0;
            int bytesRead = 0;
            int analyze = 0;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
              totalBytesRead += bytesRead;
              memStrm.Write(buffer, 0, bytesRead);
              if (analyze++ >= 500)
              {
                WriteInfo($"downloadFile BlockSize {bytesRead} ReadBytes {totalBytesRead} of {getResponse.ContentLength}");
                analyze = 0;
              }
            }
            // The response must carry a Content-Length equal to the bytes read. A mismatch is only
            // traced, so null comes back while LastErrorId stays NoError.
            if (totalBytesRead != getResponse.ContentLength)
            {
              WriteError($"downloadFile finish Error Size totalBytesRead:{totalBytesRead} Filesize:{getResponse.ContentLength}");
              getResponse.Close();
              return null;
            }
            WriteInfo($"downloadFile finish {fileName} Read {totalBytesRead} Bytes Time Gesamt:{stopwatchGesamt.ElapsedMilliseconds} Response:{stopwatchResponse.ElapsedMilliseconds} Read:{stopwatchProzess.ElapsedMilliseconds}");
            byte[] abData = memStrm.ToArray();
            memStrm.Close();
            getResponse.Close();
            return abData;
          }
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
      // Every failure returns null; LastErrorId says why, except for the size mismatch above.
      return null;
    }

    public virtual async Task<Boolean> moveFile(KnownFiles file, KnownFiles newFile, Folders folder = Folders.Documents, Folders newFolder = Folders.Documents, string fileName = "", string newFileName = "")
    {
      ResetLastError();
      // Both paths go through BuildPath, so a known file is always addressed in the Database
      // folder.
      string filePath = BuildPath(file, folder, fileName);
      string newFilePath = BuildPath(newFile, newFolder, newFileName);
      WriteInfo("moveFile " + filePath + "->" + newFilePath);
      AktFileInfo.Reset();
      await refreshToken();
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(moveFileEndpoint);
        request.Method = "POST";
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        request.ContentType = "application/json";
        ResetRequestParameter(true);
        string reqBody = moveFileRequestBody(filePath, newFilePath);
        // UTF-8 keeps non-ASCII characters in file names intact.
        byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(reqBody);
        request.ContentLength = bodyBytes.Length;
        using (Stream stream = request.GetRequestStream())
        {
          await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
          stream.Close();
        }

        WebResponse getResponse = await request.GetResponseAsync();
        using (StreamReader getResponseReader = new StreamReader(getResponse.GetResponseStream()))
        {
          String response = await getResponseReader.ReadToEndAsync();
          WriteInfo("moveFile", response);
          output(response);
          // ReadMoveFileInfo's result is ignored; the method returns true once a response arrived.
          ReadMoveFileInfo(response);
          getResponse.Close();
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
      return false;
    }

    /// <summary>
    /// Posts the body from deleteFileRequestBody to deleteFileEndpoint. A failure that ErrorHandler
    /// records as NoDataFound counts as success, so deleting an absent file is not an error.
    /// </summary>
    public virtual async Task<Boolean> deleteFile(KnownFiles File, Folders folder = Folders.Documents, string fileName = "")
    {
      ResetLastError();
      WriteInfo("deleteFile " + BuildPathTrace(File, folder, fileName));
      AktFileInfo.Reset();
      await refreshToken();
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(deleteFileEndpoint);
        request.Method = "POST";
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        request.ContentType = "application/json";
        ResetRequestParameter(true);
        string reqBody = deleteFileRequestBody(File, folder, fileName);
        byte[] bodyBytes = System.Text.Encoding.ASCII.GetBytes(reqBody);
        request.ContentLength = bodyBytes.Length;
        using (Stream stream = request.GetRequestStream())
        {
          await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
          stream.Close();
        }

        WebResponse getResponse = await request.GetResponseAsync();
        using (StreamReader getResponseReader = new StreamReader(getResponse.GetResponseStream()))
        {
          String response = await getResponseReader.ReadToEndAsync();
          WriteInfo("deleteFile", response);
          output(response);
          ReadDeleteFileInfo(response);
          getResponse.Close();
          return true;
        }
      }
      catch (WebException ex)
      {
        Boolean bOK = await ErrorHandler(ex, "deleteFile");
        if (!bOK && LastErrorId == eAREST.enError.NoDataFound)
          return true; //Wenn nicht gefunden, lassen wir auch ok gelten
        return bOK;
      }
      catch (Exception ex)
      {
        return Tracer.LogException("deleteFile ", ex);
      }
      return false;
    }
    /// <summary>
    /// Hooks for FilesInFolder: the listing URL, an optional POST body, and the parser. An empty
    /// body makes FilesInFolder send a GET.
    /// </summary>
    protected virtual string filesInFolderEndpoint(Folders folder)
    {
      return "";
    }
    protected virtual string filesInFolderRequestBody(Folders folder)
    {
      return "";
    }
    /// <summary>
    /// The parser returns the entries, or null on failure; the base always returns null.
    /// </summary>
    public virtual List<FileListItem> FilesInFolderReturn(string ResponseText)
    {

      return null;
    }

    /// <summary>
    /// Diagnosefunktion: Ruft von allen Cloud-Files mit der API die Daten (Dateiname, Lastaccess ...) ab und schreibt sie ins Log
    /// </summary>
    /// <param name="sPath"></param>
    /// <param name="folder"></param>
    /// <returns></returns>
    public virtual async Task<Boolean> DumpFolder(string sPath, Folders folder = Folders.Documents)
    {
      // The base has nothing to dump and returns false.
      return false;
    }

    /// <summary>
    /// Returns null on any failure. A 404 to the GET is not recorded as an error, so callers see
    /// null with LastErrorId unchanged for a missing folder.
    /// </summary>
    public virtual async Task<List<FileListItem>> FilesInFolder(Folders folder = Folders.Documents)
    {
      WriteInfo("FilesInFolder " + BuildPathTrace(KnownFiles.ByFilename, folder));
      await refreshToken();
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(filesInFolderEndpoint(folder));
        ResetRequestParameter(true);
        string reqBody = filesInFolderRequestBody(folder);
        // GET is the default; a non-empty request body switches the request to POST.
        request.Method = "GET";
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        request.ContentType = "application/json";
        if (!string.IsNullOrEmpty(reqBody))
        {
          request.Method = "POST";
          byte[] bodyBytes = System.Text.Encoding.ASCII.GetBytes(reqBody);
          request.ContentLength = bodyBytes.Length;
          using (Stream stream = request.GetRequestStream())
          {
            await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
            stream.Close();
          }
        }

        WebResponse getResponse = await request.GetResponseAsync();
        using (StreamReader getResponseReader = new StreamReader(getResponse.GetResponseStream()))
        {
          String response = await getResponseReader.ReadToEndAsync();
          getResponse.Close();
          return FilesInFolderReturn(response);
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
    /// Alle Files aus diesem Folder im Filesystem ablegen (ohne Unterordner)
    /// </summary>
    /// <param name="sBasePath"></param>
    /// <param name="folder"></param>
    /// <returns></returns>
    public virtual async Task<Boolean> DownloadFolder(string sBasePath, Folders folder = Folders.Documents)
    {
      // Downloads every listed file of one cloud folder into <sBasePath>/<folder>/, creating the
      // local folder first.
      WriteInfo("DownloadFolder " + BuildPathTrace(KnownFiles.ByFilename, folder));
      string sFolderPath = sBasePath + "/" + folder.ToString() + "/";
      if (!Directory.Exists(sFolderPath))
        Directory.CreateDirectory(sFolderPath);
      await refreshToken();
      try
      {
        List<FileListItem> liFiles = await FilesInFolder(folder);
        if (liFiles == null)
          return false;
        // Each target is resolved to a full path and must lie inside the local folder. An item
        // named "../x.dat" resolves one level up, fails the prefix test and is skipped with an
        // error trace.
        string sFullFolderPath = Path.GetFullPath(sFolderPath);
        foreach(FileListItem item in liFiles)
        {
          string sTargetPath = Path.GetFullPath(Path.Combine(sFolderPath, item.Filename));
          if (!sTargetPath.StartsWith(sFullFolderPath, StringComparison.OrdinalIgnoreCase))
          {
            WriteError("DownloadFolder", $"Filename {item.Filename} is outside of {sFullFolderPath}");
            continue;
          }
          byte[] buffer = await downloadFile(KnownFiles.ByFilename, folder, item.Filename);
          // One failed download ends the whole run with false; the files already written stay on
          // disk.
          if (buffer == null)
            return false;
          File.WriteAllBytes(sTargetPath, buffer);
        }
        return true;
      }
      catch (WebException ex)
      {
        await ErrorHandler(ex, "EmptyFolder", false);
      }
      return false;
    }

    /// <summary>
    /// With NoLockFile true the lock file and IDs.DAT are kept and every other file is deleted.
    /// </summary>
    public virtual async Task<Boolean> EmptyFolder(Folders folder = Folders.Documents, Boolean NoLockFile=false)
    {
      WriteInfo("EmptyFolder " + BuildPathTrace(KnownFiles.ByFilename, folder));
      await refreshToken();
      try
      {
        List<FileListItem> liFiles = await FilesInFolder(folder);
        if (liFiles == null)
          return false;

        foreach (FileListItem item in liFiles)
        {
          if (!NoLockFile || (!item.Filename.Equals(this.KnownFileName(KnownFiles.LockFile), StringComparison.OrdinalIgnoreCase) && !item.Filename.Equals("IDs.DAT", StringComparison.OrdinalIgnoreCase)))
          {
            // The first failed delete stops the loop; files deleted before it stay deleted.
            if (!await deleteFile(KnownFiles.ByFilename, folder, item.Filename))
              return WriteError("EmptyFolder", $"Delete File {BuildPathTrace(KnownFiles.ByFilename, folder, item.Filename)} failed");
          }
          else
            Tracer.Info("NoLockFile not deleted " + item.Filename);
        }

        return true; //Alles gelöscht
      }
      catch (WebException ex)
      {
        await ErrorHandler(ex, "EmptyFolder", false);
      }
      catch (Exception ex)
      {
        Tracer.LogException("EmptyFolder ", ex);
      }
      return false;
    }


    /// <summary>
    /// Posts the JSON body from fileInfoRequestBody and passes the answer to ReadFileInfoInfo,
    /// whose result is ignored; true means the server answered.
    /// </summary>
    public virtual async Task<Boolean> fileInfo(KnownFiles File, Folders folder = Folders.Documents, string fileName = "", Boolean LogNotFoundError = true)
    {
      ResetLastError();
      AktFileInfo.Reset();
      await refreshToken();
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fileInfoEndpoint);
        request.Method = "POST";
        request.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
        request.ContentType = "application/json";
        ResetRequestParameter(true);
        string reqBody = fileInfoRequestBody(File, folder, fileName);
        byte[] bodyBytes = System.Text.Encoding.ASCII.GetBytes(reqBody);
        request.ContentLength = bodyBytes.Length;
        using (Stream stream = request.GetRequestStream())
        {
          await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
          stream.Close();
        }

        WebResponse getResponse = await request.GetResponseAsync();
        using (StreamReader getResponseReader = new StreamReader(getResponse.GetResponseStream()))
        {
          String response = await getResponseReader.ReadToEndAsync();
          ReadFileInfoInfo(response);
          getResponse.Close();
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
      return false;
    }
    protected bool writeConfig()
    {
      // FileMode.Create truncates an existing file, so the file always holds exactly the current
      // fields.
      using (FileStream writer = new FileStream(configFilePath, FileMode.Create))
      using (var binWrite = new System.IO.BinaryWriter(writer))
      {
        // Cleared first so setConfigData starts from an empty text rather than the remains of the
        // last readConfigData.
        ResetConfigData();
        setConfigData();
        byte[] bBuffer = System.Text.Encoding.ASCII.GetBytes(configData);
        binWrite.Write(bBuffer, 0, bBuffer.Length);
        return true;
      }
    }

    /// <summary>
    /// Returns the raw value of one query parameter, without URL decoding. For
    /// ".../?code=abc&amp;state=xyz" and key "state" it returns "xyz"; the key matches
    /// case-insensitively, and a missing query or key gives null.
    /// </summary>
    protected string sGetUrlValue(string sUrl, string sKey)
    {
      int posi = sUrl.IndexOf("?");
      if (posi == -1)
        return null;

      string queryString = sUrl.Substring(posi + 1);
      string[] splittedQueryString = queryString.Split('&');
      string sCompare = sKey + "=";
      foreach (string itemValue in splittedQueryString)
      {
        if (itemValue.StartsWith(sCompare, StringComparison.InvariantCultureIgnoreCase))
          return itemValue.Substring(sCompare.Length);
      }
      return null;
    }

    /// <summary>
    /// The provider branches in this class read this value, so a subclass that does not override it
    /// takes none of them.
    /// </summary>
    public virtual CloudProvider.ProviderTypes ProviderType => CloudProvider.ProviderTypes.NoCloud;

    /// <summary>
    /// Called after authCodeLesen has put redirect_uri, response_type and state into
    /// RequestParameter; the subclass appends its own parameters and returns the full URL.
    /// </summary>
    protected virtual string authorizationRequest()
    {
      return "";
    }

    /// <summary>
    /// Called after readToken has added code and redirect_uri; the subclass appends its own
    /// parameters and returns the body text.
    /// </summary>
    protected virtual string tokenRequestBody()
    {
      return "";
    }
    protected virtual string UserInfoRequestBody()
    {
      return "";
    }
    protected virtual string createFolderRequestBody(string folder)
    {
      return "";
    }
    protected virtual string fileInfoRequestBody(KnownFiles File, Folders folder, string fileName)
    {
      return "";
    }
    /// <summary>
    /// The base ignores the path and uses the fixed upload endpoint.
    /// </summary>
    protected virtual string getUploadFileEndpoint(string sPath)
    {
      return uploadFileEndpoint;
    }
    protected virtual void AddAdditionalUploadHeader(HttpWebRequest Request, KnownFiles File, Folders folder, string fileName)
    {
    }
    /// <summary>
    /// The base returns false, which makes the base uploadFile report failure.
    /// </summary>
    protected virtual async Task<Boolean> ReadUploadFileInfo(string Info, KnownFiles file)
    {
      return false;
    }
    /// <summary>
    /// An empty result makes downloadFile return null.
    /// </summary>
    protected virtual async Task<string> downloadFileEndpoint(KnownFiles File, Folders folder, string fileName)
    {
      return "";
    }
    protected virtual void AddAdditionalDownloadHeader(HttpWebRequest Request, KnownFiles File, Folders folder, string fileName)
    {
    }

    protected virtual Boolean ReadDownloadFileInfo(string Info)
    {
      return false;
    }

    protected virtual Boolean ReadFileInfoInfo(string Info)
    {
      return false;
    }
    
    protected virtual string moveFileRequestBody(string filepath, string newFilepath)
    {
      return "";
    }
    protected virtual Boolean ReadMoveFileInfo(string Info)
    {
      return false;
    }

    protected virtual string fileInFolderEndpoint(Folders folder)
    {
      return "";
    }
    protected virtual string deleteFileRequestBody(KnownFiles File, Folders folder, string fileName)
    {
      return "";
    }
    protected virtual Boolean ReadDeleteFileInfo(string Info)
    {
      return false;
    }
    protected void StartListener()
    {
      // A listener that already exists is left as it is and not restarted.
      if (httpListener != null)
      {
        Tracer.Warning("eAREST StartListener läuft bereits");
        return;
      }
      httpListener = new System.Net.HttpListener();
      // Reset on every start so a swapped OneDrive redirect does not carry over into another
      // provider's sign-in.
      redirectURI = "http://localhost:54152/";
      try
      {
        Tracer.Info("eAREST StartListener add " + redirectURI);
        // HttpListener prefixes must end in "/", which this one does. A failure is only traced.
        httpListener.Prefixes.Add(redirectURI);
      }
      catch (Exception ex)
      {
        Tracer.LogException("StartListener Prefixes " + redirectURI, ex);
      }

      // For the OneDrive types only the redirect URI changes; the local listener is still started.
      if (ProviderType == CloudProvider.ProviderTypes.OneDrive
        || ProviderType == CloudProvider.ProviderTypes.OneDriveBusiness
        || ProviderType == CloudProvider.ProviderTypes.OneDrive2021)
      {
        redirectURI = "https://login.live.com/oauth20_desktop.srf"; //Es gibt keine lokale Antwort bei OneDrive, wir tun nur so
      }
      try
      {
        httpListener.Start();
      }
      catch (Exception ex)
      {
        Tracer.LogException($"StartListener Start ProviderType:{ProviderType}", ex);
      }
      // A listener that did not start is only traced; the caller carries on.
      if (!httpListener.IsListening)
      {
        Tracer.Error($"StartListener ProviderType:{ProviderType} not Listening");
        return;
      }
      Tracer.Info($"StartListener ProviderType:{ProviderType} Is Listening");
    }

    protected void StopListener()
    {
      Tracer.Info($"StopListener ProviderType:{ProviderType}");
      if (httpListener != null)
      {
        try
        {
          // Stopping makes a pending GetContextAsync fail, which authCodeLesen handles.
          httpListener.Stop();
        }
        catch (Exception ex)
        {
          Tracer.LogException($"StopListener ProviderType:{ProviderType}", ex);
        }
      }
      // Cleared even if Stop threw, so the next StartListener creates a new listener.
      httpListener = null;
    }

    /// <summary>
    /// Empty while waiting; "Abbruch" once the browser control unloaded without a result; otherwise
    /// the captured redirect URL or, on the listener path, its query string.
    /// </summary>
    private string authCodeLesenUrl = "";
    /// <summary>
    /// Polls every 100 ms and has no timeout; it only ends when a Navigated or Unloaded handler
    /// sets authCodeLesenUrl.
    /// </summary>
    async Task<Boolean> WaitForBrowser()
    {
      while (authCodeLesenUrl.Length == 0)
      {
        await Task.Delay(100);
      }
      return true;
    }

    /// <summary>
    /// authContextLesen mit Microsoft Browser ueber hintergrunddabe:
    /// </summary>
    /// <param name="Browser"></param>
    /// <returns></returns>
    protected async Task<Boolean> authCodeLesen(CysaTia.MarvinsBrowser Browser)
    {
      // 32 random bytes give 43 base64url characters: 44 base64 characters with one '=' padding,
      // minus the padding. The redirect must return this exact state.
      string state = randomDataBase64url(32);
      // URL-form parameters, since they become the query string of the authorization URL.
      ResetRequestParameter();
      AddRequestParameter("redirect_uri", redirectURI);
      AddRequestParameter("response_type", "code");
      AddRequestParameter("state", state);
      authCodeLesenUrl = "";
      // Dropbox and Google sign in in the system browser and redirect to the local listener. The
      // others sign in in the embedded browser control, whose Navigated events are watched for the
      // redirect.
      if (ProviderType == CloudProvider.ProviderTypes.Dropbox
        || ProviderType == CloudProvider.ProviderTypes.Google)
      {
        await Vellaza.AlertHandler.ShowInfo("Es öffnet sich Ihr Browser zur Anmeldung der Cloud. Nach erfolgreicher Anmeldung werden Sie automatisch zurück zu Vellaza geleitet.\n\nSollte nach Bestätigung dieses Dialoges Ihr Browser nicht automatisch im Vordergrund sein, bringen Sie ihn bitte manuell in den Vordergrund.", true);
        CysaTia.ShellExecuter.ShowBrowser(authorizationRequest());
      }
      else
      {
        // Closing the browser control before any result arrives counts as a user cancel.
        Browser.Unloaded += (a, b) =>
        {
          if (string.IsNullOrWhiteSpace(authCodeLesenUrl))
            authCodeLesenUrl = "Abbruch";
        };
        
        Browser.Navigated += (object sender, CysaTia.NavigatedEventArgs e) =>
        {
          if (ProviderType == CloudProvider.ProviderTypes.iCloud)
          {
            if (e.Uri == null || e.Uri.AbsoluteUri == null)
            {
              Tracer.Error("eARest authCodeLesen Browser.Navigated e.Uri == null || e.Uri.AbsoluteUri == null");
              return;
            }
            Tracer.Error("eARest iCloud Navigate to " + e.Uri.GetLeftPart(UriPartial.Path));
            // iCloud's sign-in ends on a page whose URL carries the ckWebAuthToken read below.
            if (e.Uri.AbsoluteUri.Contains("ckWebAuthToken="))
            {
              authCodeLesenUrl = e.Uri.AbsoluteUri;
            }
          }
          else
          {
            if (e.Uri == null || e.Uri.AbsoluteUri == null)
            {
              Tracer.Error("eARest authCodeLesen Browser.Navigated e.Uri == null || e.Uri.AbsoluteUri == null");
              return;
            }

            Tracer.Info($"authCodeLesen Navigated " + e.Uri.GetLeftPart(UriPartial.Path));
            // Waits for the browser to reach the redirect URI; for the OneDrive types that is the
            // desktop URL set in StartListener.
            if (e.Uri.AbsoluteUri.Contains(redirectURI))
            {
              authCodeLesenUrl = e.Uri.AbsoluteUri;
            }
          }
        };

        string sDebug = authorizationRequest();
        Tracer.Info("eARest authCodeLesen Browser.Navigated: " + sDebug);
        Browser.Navigate(sDebug);
      }
      Boolean rc = true;
      try
      {
        string sError = "";
        string incomingState = null;
        
        // These providers are read from the URL the browser control captured; Dropbox and Google
        // are read from the listener below.
        if (ProviderType == CloudProvider.ProviderTypes.OneDrive
        || ProviderType == CloudProvider.ProviderTypes.OneDriveBusiness
        || ProviderType == CloudProvider.ProviderTypes.OneDrive2021
        || ProviderType == CloudProvider.ProviderTypes.iCloud)
        {
          rc = await WaitForBrowser();
          if (authCodeLesenUrl == "Abbruch")
          {
            SetLastError(enError.UserAbbruchRegistrierung, "Die Registrierung wurde von User abgebrochen", "authCodeLesen", string.Format("OAuth authorization error: {0}.", sError));
            return false;
          }
          sError = sGetUrlValue(authCodeLesenUrl, "error");
          if (sError == null)
          {
            if (ProviderType == CloudProvider.ProviderTypes.iCloud)
            {
              authCode = sGetUrlValue(authCodeLesenUrl, "ckWebAuthToken");
              // iCloud returns no state, so the one sent is used and the state check below passes.
              incomingState = state;
            }
            else
            {
              authCode = sGetUrlValue(authCodeLesenUrl, "code");
              incomingState = sGetUrlValue(authCodeLesenUrl, "state");
            }
          }
          else
          {
            Tracer.Error("Error Cloud. authCodeLesenUrl:"+ authCodeLesenUrl);
          }
        }
        else
        {
          // Waits for the first request to reach the listener and reads code, state or error from
          // its query.
          HttpListenerContext context = await httpListener.GetContextAsync();
          sError = context.Request.QueryString.Get("error");
          if (sError == null)
          {
            authCode = context.Request.QueryString.Get("code");
            incomingState = context.Request.QueryString.Get("state");
          }
          authCodeLesenUrl = context.Request.QueryString.ToString();
        }

        if (sError != null)
        {
          // access_denied, matched case-insensitively, means the user declined and is recorded as
          // a cancel; any other error code counts as invalid data.
          if (String.Compare(sError, "access_denied", true) == 0)
          {
            rc = this.SetLastError(enError.UserAbbruchRegistrierung, "Die Registrierung wurde von User abgebrochen", "authCodeLesen", string.Format("OAuth authorization error: {0}.", sError));
          }
          else
            rc = this.SetLastError(enError.UngueltigeDaten, "Der Server liefert ungültige Daten", "authCodeLesen", string.Format("OAuth authorization error: {0}.", sError));
        }
        if (rc)
        {
          // A response that has neither an error nor both code and state is rejected.
          if (authCode == null || incomingState == null)
          {
            rc = this.SetLastError(enError.UngueltigeDaten, "Der Server liefert ungültige Daten", "authCodeLesen", "Malformed authorization response. " + authCodeLesenUrl);
          }
        }
        if (rc)
        {
          // The OAuth state check: a redirect whose state differs from the one sent in the
          // authorization request is rejected.
          if (incomingState != state)
          {
            rc = this.SetLastError(enError.UngueltigeDaten, "Der Server liefert ungültige Daten", "authCodeLesen", string.Format("Received request with invalid state ({0})", incomingState));
          }
        }
      }
      catch (HttpListenerException ex)
      {
        Tracer.LogException("authCodeLesen HttpListenerException", ex);
        if (ex.ErrorCode == 995)//Der E/A-Vorgang wurde wegen des Anhaltens bzw. der Programmbeendigung für einen Thread abgebrochen "The I/O operation has been aborted because of either a thread exit or an application request"
          rc = this.SetLastError(enError.UserAbbruchRegistrierung, "Abbruch durch Benutzer HttpListenerException authcodelesen", "authCodeLesen", ex.Message);
        else
          rc = this.SetLastError(enError.UnknownException, "Bei der Cloudverbindung ist ein Fehler aufgetreten", "authCodeLesen", ex.Message);
      }
      catch (WebException ex)
      {
        if (ex.Status == WebExceptionStatus.ProtocolError)
        {
          var errorResponse = ex.Response as HttpWebResponse;
          if (errorResponse != null)
          {
            output("HTTP: " + errorResponse.StatusCode.ToString());
            using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
            {
              ErrorTextBlock = await reader.ReadToEndAsync();
              rc = this.SetLastError(enError.UngueltigeDaten, "Bei der Cloudverbindung ist ein Fehler aufgetreten", "authCodeLesen", ErrorTextBlock);
            }
          }
        }
        // rc is still true when there was no readable error response, so this records the
        // exception status instead.
        if (rc)
        {
          rc = this.SetLastError(enError.UngueltigeDaten, $"Bei der Cloudverbindung ist ein Fehler aufgetreten. ex.Status:{ex.Status}", "authCodeLesen", ErrorTextBlock);
        }

      }
      catch (Exception ex)
      {
        Tracer.LogException("authCodeLesen", ex);
        rc = this.SetLastError(enError.UnknownException, "Bei der Cloudverbindung ist ein Fehler aufgetreten", "authCodeLesen", ex.Message);
      }
      // After signing in in the system browser, the app window is brought back to the front.
      if (ProviderType == CloudProvider.ProviderTypes.Dropbox
        || ProviderType == CloudProvider.ProviderTypes.Google)
      {
        CysaTia.WindowUtilities.SetVellazaAsForegroundWindow();
      }
      return rc;
    }

    /// <summary>
    /// Hooks that read the token response of readToken and refreshToken into the token fields;
    /// callers ignore their result.
    /// </summary>
    protected virtual Boolean ReadAdditionToken(string tokenEndpoint)
    {
      return false;
    }

    protected virtual Boolean ReadAdditionRefreshToken(string tokenBody)
    {
      return false;
    }

    /// <summary>
    /// Success means the token endpoint answered; a body the subclass could not parse still returns
    /// true. Nothing is written to the config here.
    /// </summary>
    protected virtual async Task<Boolean> readToken()
    {
      try
      {
        HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(tokenEndpoint);
        tokenRequest.Method = "POST";
        tokenRequest.ContentType = "application/x-www-form-urlencoded";
        tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

        // URL-form parameters; tokenRequestBody adds the provider's own fields to these two.
        ResetRequestParameter();
        AddRequestParameter("code", authCode);
        AddRequestParameter("redirect_uri", redirectURI);
        string sBody = tokenRequestBody(); // eigene Ergänzungen, typisch für Provider
        byte[] bodyBytes = System.Text.Encoding.ASCII.GetBytes(sBody);
        tokenRequest.ContentLength = bodyBytes.Length;
        using (Stream stream = tokenRequest.GetRequestStream())
        {
          await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
          stream.Close();
        }

        WebResponse tokenResponse = await tokenRequest.GetResponseAsync();
        using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream()))
        {
          String tokenBody = await reader.ReadToEndAsync();
          output(tokenBody);
          ReadAdditionToken(tokenBody);
          tokenResponse.Close();
          return true;
        }
      }
      catch (WebException ex)
      {
        return await ErrorHandler(ex, "readToken");
      }
      catch (Exception ex)
      {
        return ErrorHandlerBaseException(ex, "readToken");
      }
    }

    protected virtual async Task<Boolean> refreshToken(Boolean ForceRefresh=false)
    {
      // Skips the request while the token is still valid, unless ForceRefresh is set. Both sides
      // are local times, as the subclasses compute tokenValidUntil from DateTime.Now.
      if (DateTime.Now <= tokenValidUntil && !ForceRefresh)
        return true;
      try
      {
        HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(tokenEndpoint);
        tokenRequest.Method = "POST";
        tokenRequest.ContentType = "application/x-www-form-urlencoded";
        tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

        ResetRequestParameter();
        AddRequestParameter("client_id", client_id);
        // The OneDrive types are sent without client_secret.
        if (ProviderType != CloudProvider.ProviderTypes.OneDrive
          && ProviderType != CloudProvider.ProviderTypes.OneDriveBusiness
          && ProviderType != CloudProvider.ProviderTypes.OneDrive2021)
          AddRequestParameter("client_secret", client_secret);
        AddRequestParameter("refresh_token", refresh_token);
        AddRequestParameter("grant_type", "refresh_token");

        // The body is the parameter text as built above; there is no subclass hook for the refresh
        // body.
        string sBody = RequestParameter;
        byte[] bodyBytes = System.Text.Encoding.ASCII.GetBytes(sBody);
        tokenRequest.ContentLength = bodyBytes.Length;
        using (Stream stream = tokenRequest.GetRequestStream())
        {
          await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
          stream.Close();
        }

        WebResponse tokenResponse = await tokenRequest.GetResponseAsync();
        using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream()))
        {
          String tokenBody = await reader.ReadToEndAsync();
          output(tokenBody);
          ReadAdditionRefreshToken(tokenBody);
          Tracer.Info($"RefreshToken {sProvider} tokenValidUntil :{tokenValidUntil.ToString()}");
          // Every successful refresh saves the new tokens, so configFilePath must be set.
          writeConfig();
          tokenResponse.Close();
          return true;
        }
      }
      catch (WebException ex)
      {
        return await ErrorHandler(ex, "refreshToken");
      }
      catch (Exception ex)
      {
        return ErrorHandlerBaseException(ex, "refreshToken");
      }

    }
    protected void ResetConfigData()
    {
      // Must run before setConfigData; writeConfig does this.
      configData = "";
    }
    /// <summary>
    /// Length-prefixed so the value may itself contain ':' or tag letters; "abc" becomes "S3:abc".
    /// </summary>
    protected void AddConfigDataString(string Data)
    {
      configData += string.Format("S{0}:{1}", Data.Length, Data);
    }
    /// <summary>
    /// 1 becomes "I1:".
    /// </summary>
    protected void AddConfigDataInt(int Data)
    {
      configData += string.Format("I{0}:", Data);
    }

    /// <summary>
    /// Stored as the raw tick count and read back with FromBinary, which keeps the ticks but not
    /// the DateTimeKind.
    /// </summary>
    protected void AddConfigDataDateTime(DateTime Data)
    {
      configData += string.Format("D{0}:", Data.Ticks);
    }


    protected string readConfigDataString()
    {
      // Config values are read back as a chain in exactly the order setConfigData wrote them. Each
      // reader takes one item off the front of configData, so reading in a different order, or
      // skipping a reader, misaligns every value after it. A string item is 'S', its length, ':',
      // then exactly that many characters. For "S5:hello" this returns "hello" and leaves what
      // follows. If the next item is not a string, or no item is left, "" comes back and nothing
      // is consumed.
      if (!configData.StartsWith('S'))
        return "";
      int posiColon = configData.IndexOf(':');
      int len = int.Parse(configData.Substring(1, posiColon - 1));
      string result = configData.Substring(posiColon + 1, len);
      configData = configData.Substring(posiColon + 1 + len);
      return result;
    }

    /// <summary>
    /// Returns -1 for a wrong tag, a parse error or an empty text; indexing into an empty
    /// configData throws and is caught, so nothing is consumed then.
    /// </summary>
    protected int readConfigDataInt()
    {
      int result = -1;
      try
      {
        if (configData[0] != 'I')
          return -1;
        int posiColon = configData.IndexOf(':');
        result = int.Parse(configData.Substring(1, posiColon - 1));
        configData = configData.Substring(posiColon + 1);
      }
      catch (Exception ex)
      {
        Tracer.LogException("eARest readConfigDataInt", ex);
      }
      return result;
    }
    protected DateTime readConfigDataDateTime()
    {
      // A wrong tag, or no item left, gives DateTime.MinValue and consumes nothing. A token read
      // this way counts as already expired, so the next call refreshes it.
      if (!configData.StartsWith('D'))
        return DateTime.MinValue;
      int posiColon = configData.IndexOf(':');
      DateTime result = DateTime.FromBinary(Int64.Parse(configData.Substring(1, posiColon - 1)));
      configData = configData.Substring(posiColon + 1);
      return result;
    }

    /// <summary>
    /// Must be called before each new parameter set, or the parameters of the last request stay at
    /// the front. JsonFormat chooses between {"a":"1","b":"2"} and a=1&amp;b=2.
    /// </summary>
    protected void ResetRequestParameter(Boolean JsonFormat = false)
    {
      RequestParameterJsonFormat = JsonFormat;
      RequestParameter = "";
    }
    /// <summary>
    /// Appends a ready-made JSON fragment on its own line.
    /// </summary>
    protected void AddRequestParameterJsonValue(String sValue)
    {
      RequestParameter += sValue + "\n";
    }
    /// <summary>
    /// ("name", "x", ",") gives "name":"x", with Value inserted verbatim.
    /// </summary>
    protected string JsonParaValue(string Para, string Value, string sAbschluss = "")
    {
      return string.Format("\"{0}\":\"{1}\"{2}", Para, Value, sAbschluss);
    }
    /// <summary>
    /// ("name", "x") gives {"name":"x"}.
    /// </summary>
    protected string JsonParaValueGeklammert(string Para, string Value, string sAbschluss = "")
    {
      return string.Format("{{\"{0}\":\"{1}\"}}{2}", Para, Value, sAbschluss);
    }

    protected void AddRequestParameter(string Para, string Value, Boolean bEncode = true)
    {
      if (RequestParameterJsonFormat)
      {
        if (RequestParameter.Length > 0)
          RequestParameter += ",";
        else
          RequestParameter += "{";
        RequestParameter += string.Format("\"{0}\":\"{1}\"", Para, Value);
      }
      else
      {
        if (RequestParameter.Length > 0)
          RequestParameter += "&";
        RequestParameter += string.Format("{0}={1}", Para, (bEncode ? System.Net.WebUtility.UrlEncode(Value) : Value));
      }
    }
    protected async Task<Boolean> WriteRequestBody(System.Net.WebRequest Request)
    {
      // Closes the JSON object, but only if at least one pair was added.
      if (RequestParameterJsonFormat && RequestParameter.Length > 0)
        RequestParameter += "}";

      string sBody = RequestParameter;
      byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(sBody);
      Request.ContentLength = bodyBytes.Length;
      using (Stream stream = Request.GetRequestStream())
      {
        await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
        stream.Close();
      }
      return true;
    }

    /// <summary>
    /// JSON mode writes unquoted true or false; form mode uses Boolean.ToString, giving True or
    /// False.
    /// </summary>
    protected void AddRequestParameter(string Para, Boolean Value)
    {
      if (RequestParameterJsonFormat)
      {
        if (RequestParameter.Length > 0)
          RequestParameter += ",";
        else
          RequestParameter += "{";
        RequestParameter += string.Format("\"{0}\": {1}", Para, Value ? "true" : "false");
      }
      else
      {
        if (RequestParameter.Length > 0)
          RequestParameter += "&";
        RequestParameter += string.Format("{0}={1}", Para, Value);
      }
    }


    /// <summary>
    /// Does nothing; the response texts handed to it are discarded.
    /// </summary>
    public void output(string output)
    {
    }
    /// <summary>
    /// Bytes 0xFB 0xFF encode to "+/8=" and come out as "-_8".
    /// </summary>
    public static string base64urlencodeNoPadding(byte[] buffer)
    {
      string base64 = Convert.ToBase64String(buffer);

      // Converts base64 to base64url.
      base64 = base64.Replace("+", "-");
      base64 = base64.Replace("/", "_");
      // Strips padding.
      base64 = base64.Replace("=", "");

      return base64;
    }
    /// <summary>
    /// Fills length bytes from the cryptographic random generator and returns them
    /// base64url-encoded.
    /// </summary>
    protected static string randomDataBase64url(uint length)
    {
      RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
      byte[] bytes = new byte[length];
      rng.GetBytes(bytes);
      return base64urlencodeNoPadding(bytes);
    }

    /// <summary>
    /// The input is encoded as ASCII first, so any non-ASCII character hashes as '?'. The result is
    /// the 32-byte digest.
    /// </summary>
    public static byte[] sha256(string inputStirng)
    {
      byte[] bytes = System.Text.Encoding.ASCII.GetBytes(inputStirng);
      SHA256Managed sha256 = new SHA256Managed();
      return sha256.ComputeHash(bytes);
    }

    /// <summary>
    /// Hooks for reading the user info and create-folder responses; the base reads nothing.
    /// </summary>
    protected virtual Boolean ReadUserInfo(string accountInfo)
    {
      return false;
    }
    protected virtual Boolean ReadCreateFolderInfo(string Info)
    {
      return false;
    }

    /// <summary>
    /// Returns the text from the key up to the next ';', key included: ("b=", "a=1;b=2;") gives
    /// "b=2". Without the key or a following ';' it returns "".
    /// </summary>
    protected string valueNoHigh(string key, string buffer)
    {
      int found = buffer.IndexOf(key);
      if (found < 0)
        return "";
      int foundkomma = buffer.IndexOf(';', found);
      if (foundkomma < 0)
        return "";
      return buffer.Substring(found, foundkomma - found);
    }

    /// <summary>
    /// Scans the text for the first "key" anywhere, including inside nested objects, so a key such
    /// as id matches its first occurrence in the whole response. For ("size", "{\"size\":
    /// 42,\"name\":\"x\"}") it skips the colon and spaces and returns "42"; a quoted value returns
    /// the text between the quotes.
    /// </summary>
    protected string value(string key, string buffer)
    {
      string hkey = "\"" + key + "\"";
      int found = buffer.IndexOf(hkey);
      if (found < 0)
        return "";
      int len = buffer.Length;
      found = buffer.IndexOf(':', found);
      if (found < 0)
        return "";
      if (found < len)
        found++;
      while (buffer[found] == ' ' && found < len)
        found++;
      if (found >= len)
        return "";
      int foundkomma = found;
      int cut = 0;
      if (buffer[found] == '"')
      { //Wert in Hochkomma erkennen und den Rest ( weil mein Komma oder Klammern enthalten sein können ) auslesen
        foundkomma++;
        cut = buffer.IndexOf('"', foundkomma);
        string sResult = "";
        // Each \" inside a quoted value is kept as a plain quote, and the value goes on to the
        // next unescaped quote. "a\"b" gives a"b. A quote after an odd number of backslashes is
        // escaped, so "C:\\dir\\" ends at its last quote.
        while (JsonBase.IsEscapedQuote(buffer, cut, foundkomma))//wenn es einen geschützten Hochkomma gibt
        {
          sResult += buffer.Substring(foundkomma, cut - foundkomma - 1);
          sResult += '"';
          foundkomma = cut + 1;
          cut = buffer.IndexOf('"', foundkomma);
        }
        if (cut < 0)
          return "";
        if (cut - foundkomma > 0)
          sResult += buffer.Substring(foundkomma, cut - foundkomma);
        return sResult;
      }
      // An unquoted value ends at the first ',' or '}', whichever comes first; without a ',' it
      // ends at a line break.
      int foundklammer = buffer.IndexOf('}', foundkomma);
      int foundkomma1 = buffer.IndexOf(',', foundkomma);
      if (foundkomma1 == -1)
        foundkomma1 = buffer.IndexOf('\n', foundkomma);
      cut = foundkomma1;
      if ((foundklammer < foundkomma1 && foundklammer > 0) || cut == -1)
        cut = foundklammer;
      return buffer.Substring(foundkomma, cut - foundkomma);
    }

    /// <summary>
    /// One entry of a folder listing, filled by the subclass parser; fields it does not set keep
    /// the defaults below.
    /// </summary>
    public class FileListItem
    {
      public string Filename;
      public DateTime LastAccess;
      public int FileSize;
      public uint AccessKey;
      public uint Version;
      public FileListItem(string filename)
      {
        Filename = filename;
        LastAccess = DateTime.MinValue;
        FileSize = 0;
        AccessKey = 0;
        Version = 0;
      }
    }

    /// <summary>
    /// Reset at the start of each file operation and filled by the response readers; subclasses
    /// take the lock file's revision from it.
    /// </summary>
    public FileInfo AktFileInfo = new FileInfo();

    public class FileInfo
    {
      public string FileId = "";
      public string FileRevision = "";
      public DateTime LastUpdate = DateTime.MinValue;
      public string sLastUpdate = "";

      public override string ToString()
      {
        return $"FileId:{FileId}, FileRevision:{FileRevision}, LastUpdate{LastUpdate.ToString()}";
      }

      /// <summary>
      /// Returns every field to its empty value so a failed call leaves no stale id or revision.
      /// </summary>
      public void Reset()
      {
        FileId = "";
        FileRevision = "";
        sLastUpdate = "";
        LastUpdate = DateTime.MinValue;
      }
    }

    /// <summary>
    /// ByFilename means "use the given folder and fileName"; every other value names a fixed file
    /// that always lives in the Database folder.
    /// </summary>
    public enum KnownFiles
    {
      ByFilename,
      AktDB,
      BackupDB,
      VolltextDB,
      LockFile
    }

    /// <summary>
    /// The enum names double as the cloud folder names through ToString, in paths and in
    /// createFolder.
    /// </summary>
    public enum Folders
    {
      Documents,
      Database,
      Queue
    }
  }
}
