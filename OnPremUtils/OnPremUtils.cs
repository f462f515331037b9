/*
 * Reads settings from a .config file found beside the executable or in its conf subfolder, and
 * uses them to POST text to an HTTP endpoint with identity headers. ConfigReader finds and opens
 * the file and stores the executable folder and command line in static fields. OnPremApi builds a
 * ConfigReader in its constructor and copies the URL, report level, header names and header values
 * out of appSettings. __fs_write then sends a UTF-8 body with those headers plus a file-name
 * header. Utils opens SQL Server LocalDB connections and disposes any disposable arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace OnPremUtils 
{
  public class SysConsts
  {
    public const string OK = "\n\tOK";
    public const string OK_BUFF = "\n\tOK: [{0}]";
    public const string ERROR = "\n\tERROR";
    public const string ERROR_BUFF = "\n\tERROR: [{0}]";
    public const string FALSE = "0";
    public const string TRUE = "1";
    public const string PRIMARY = "PRIMARY";
  }
  public static class ClassExtensions
  {
    /// <summary>
    /// The string array is passed as string.Format's object array, so each element fills one
    /// placeholder: "OK: [{0}]".xFmt("done") gives "OK: [done]"; a placeholder with no matching
    /// argument throws FormatException.
    /// </summary>
    public static string xFmt(this string str, params string[] args) {
      return string.Format(str, args);
    }
  }
  public class ConfigReader
  {
    /// <summary>
    /// These are static, so every new ConfigReader overwrites startFolder and commandLine for all
    /// users of the class.
    /// </summary>
    public static string serverRoot = null;
    public static string orgID = null;
    public static string startFolder = null;
    public static string commandLine = null;
    Configuration conf = null;
    public ConfigReader(string filename = "onprem.config")
    {
      // *** Config file can exist in the same folder as the exe, or it can exist in the /conf folder beneath the exe folder
      var ea = Assembly.GetExecutingAssembly();
      string exename = ea.GetName().Name;
      string dllname = ea.ManifestModule.Name;
      // Removing the module file name from the full path leaves the folder with its trailing
      // backslash, e.g. C:\app\tool.exe becomes C:\app\.
      startFolder = ea.Location.Replace(dllname, "");
      if (!Directory.Exists(startFolder))
        throw new DirectoryNotFoundException(string.Format("FolderNotFound: {0}", startFolder));
      commandLine = Environment.CommandLine;
      ExeConfigurationFileMap map = new ExeConfigurationFileMap();
      // FindFullFilePath reads startFolder, so that field must be set before this call.
      map.ExeConfigFilename = FindFullFilePath(filename);
      conf = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
    }
    ~ConfigReader()
    {
    }
    public Configuration Conf
    {
      get { return conf; }
    }
    public string AppSettingsValue(string key)
    {
      // Keys are matched with default string equality, so lookup is case-sensitive.
      if (string.IsNullOrEmpty(key))
        throw new Exception("KeyIsNullOrEmpty");
      if (conf.AppSettings.Settings.AllKeys.Contains(key))
        return conf.AppSettings.Settings[key].Value;
      else
        throw new KeyNotFoundException(string.Format("KeyNotFoundException; AppSettingsValue / key: {0}", key));
    }
    /// <summary>
    /// Always opens the default onprem.config, whatever file other instances use, and only changes
    /// keys that already exist; an unknown key throws instead of being added.
    /// </summary>
    public static void SaveSettingsKeyVal(string key, string keyval) {
      ConfigReader this_config = new ConfigReader();
      string found_key = this_config.conf.AppSettings.Settings.AllKeys.FirstOrDefault<string>(i => i == key);
      if (found_key == null)
        throw new Exception(string.Format("KeyNotFoundInConfigFile: {0}", key));
      this_config.Conf.AppSettings.Settings[found_key].Value = keyval;
      // Save writes back to the mapped file located by FindFullFilePath.
      this_config.Conf.Save(ConfigurationSaveMode.Minimal, forceSaveAll: true);
    }
    /// <summary>
    /// Search order is the name as given (relative to the current working directory), then the
    /// executable folder, then its conf subfolder; the error reports only the last path tried.
    /// </summary>
    string FindFullFilePath(string fn)
    {
      if (File.Exists(fn))                              // *** Is there a file called 'fn' in the current folder?
        return fn;                                    // *** Yes!
      // The format is chosen so exactly one backslash separates folder and file name whether or
      // not startFolder already ends with one.
      string fullpath = startFolder.EndsWith(@"\") ? @"{0}{1}" : @"{0}\{1}";
      string fullfn = string.Format(fullpath, startFolder, fn);
      if (File.Exists(fullfn))
        return fullfn;
                                                      // *** Otherwise look for fn in the '/conf' subfolder of the EXE folder
      fullpath = startFolder.EndsWith(@"\") ? @"{0}conf\{1}" : @"{0}\conf\{1}";
      fullfn = string.Format(fullpath, startFolder, fn);
      if (File.Exists(fullfn))
        return fullfn;
      throw new FileNotFoundException(string.Format("ConfigFileNotFound: {0}", fullfn));
    }
  }
  interface IOnPremAPI
  {
    string __fs_write(string fn, string bdy, string ctype, List<HttpHeader> extraHdrs = null);
    string __fs_read(string dir, string fn, string ctype, List<HttpHeader> extraHdrs = null);
    string __fs_list(string dir, string pattern, string ctype, List<HttpHeader> extraHdrs = null);
  }
  public class HttpHeader
  {
    public readonly string key;   // http header name
    public readonly string val;   // http header value
    public HttpHeader(string k, string v)
    {
      key = k;
      val = v;
    }
  }
  public class OnPremApi : IOnPremAPI
  {
    public readonly ConfigReader confReader = null;
    public readonly string confName = null;
    public readonly int reportLevel = 0;
    public readonly string fsapiWriteUrl = null;

    public readonly string aclHdrName = null;
    public string aclToken = null;
    public readonly string orgIDHdrName = null;
    public string orgID = null;
    public readonly string devIDHdrName = null;
    public string devID = null;
    public string resContentType = null;
    public long resContentLength = 0;
    /// <summary>
    /// Every setting is required: a missing key throws KeyNotFoundException and a non-numeric
    /// reportLevel makes int.Parse throw; the message is printed and the exception rethrown.
    /// </summary>
    public OnPremApi(string confName)
    {
      try
      {
        this.confName = confName;
        confReader = new ConfigReader(this.confName);
        string rl = confReader.AppSettingsValue(OnPremApiConstants.paramReportLevel);
        reportLevel = int.Parse(rl);
        fsapiWriteUrl = confReader.AppSettingsValue(OnPremApiConstants.paramFsapiWriteUrl);
        aclHdrName = confReader.AppSettingsValue(OnPremApiConstants.paramAclTokenHeader);
        aclToken = confReader.AppSettingsValue(OnPremApiConstants.paramAclToken);
        orgIDHdrName = confReader.AppSettingsValue(OnPremApiConstants.paramOrgIDHeader);
        orgID = confReader.AppSettingsValue("orgID");
        devIDHdrName = confReader.AppSettingsValue(OnPremApiConstants.paramDevIDHeader);
        devID = confReader.AppSettingsValue("devID");
      }
      catch (Exception ex)
      {
        Console.WriteLine(string.Format("-- OnPremApi --\n{0}", ex.Message));
        throw ex;
      }
    }
    /// <summary>
    /// The base constructor runs first, so the config must still hold all keys; these arguments
    /// then replace the token, org and device values read from it.
    /// </summary>
    public OnPremApi(string confName, string aclToken, string orgID, string devID) : this(confName)
    {
      this.aclToken = aclToken;
      this.orgID = orgID;
      this.devID = devID;
    }
    public string __fs_list(string dir, string pattern, string ctype, List<HttpHeader> xhdrs = null)
    {
      throw new NotImplementedException();
    }
    public string __fs_read(string dir, string fn, string ctype, List<HttpHeader> xhdrs = null)
    {
      throw new NotImplementedException();
    }
    /// <summary>
    /// Returns the trimmed response text, or null after printing the message when anything fails,
    /// including a missing URL.
    /// </summary>
    public string __fs_write(string fn, string bdy, string ctype, List<HttpHeader> xhdrs = null)
    {
      WebClient webClient = null;
      try
      {
        if (string.IsNullOrEmpty(fsapiWriteUrl))
          throw new Exception("StringIsNullOrEmpty: __fs_write/fsapiWriteUrl");
        HttpHeader fnHeader = new HttpHeader(OnPremApiConstants.RALVIREX_FN, fn);
        // When the caller passes a list, the file-name header is appended to that same list
        // object.
        if (xhdrs == null)
          xhdrs = new List<HttpHeader>();
        xhdrs.Add(fnHeader);
        webClient = new WebClient();
        SetWebClient(ref webClient, ref xhdrs);
        byte[] postBuff = Encoding.UTF8.GetBytes(bdy);
        byte[] respnBuff = webClient.UploadData(fsapiWriteUrl, "POST", postBuff);
        // The reply is decoded as ASCII although the request body is sent as UTF-8.
        string respn = Encoding.ASCII.GetString(respnBuff);
        // These fields are updated only on success, so after a failed call they still hold the
        // previous response's values.
        resContentType = webClient.ResponseHeaders[HttpResponseHeader.ContentType];
        // Falls back to the received byte count when the Content-Length header is absent or not a
        // number.
        resContentLength = long.TryParse(webClient.ResponseHeaders[HttpResponseHeader.ContentLength], out long length) ? length : respnBuff.LongLength;
        Utils.TryDispose(webClient);
        return respn.Trim();
      }
      catch (Exception ex)
      {
        Console.WriteLine(string.Format("-- __fs_write --\n{0}", ex.Message));
        Utils.TryDispose(webClient);
        return null;
      }
    }
    /// <summary>
    /// The three identity headers from configuration are added first, then any extra headers in
    /// list order.
    /// </summary>
    private void SetWebClient(ref WebClient webClient, ref List<HttpHeader> xhdrs)
    {
      webClient.Headers.Add(aclHdrName, aclToken);
      webClient.Headers.Add(orgIDHdrName, orgID);
      webClient.Headers.Add(devIDHdrName, devID);
      if (xhdrs == null)
        return;
      foreach(var hdr in xhdrs)
        webClient.Headers.Add(hdr.key, hdr.val);
    }
  }
  class OnPremApiConstants
  {
    public const string paramFsapiWriteUrl = "fsapiWriteUrl";
    public const string paramReportLevel = "reportLevel";
    public const string paramDevIDHeader = "onpremApiDevIDHeader";
    public const string paramOrgIDHeader = "onpremApiOrgIDHeader";
    public const string paramAclTokenHeader = "onpremApiAclTokenHeader";
    public const string paramAclToken = "onpremApiAclToken";

    /// <summary>
    /// Header name that carries the target file name in __fs_write.
    /// </summary>
    public const string RALVIREX_FN = "RALVIREX-FN";
  }
  public class Utils
  {
    /// <summary>
    /// LocalDB default instance with Windows authentication and no database named, so the login's
    /// default database is used.
    /// </summary>
    public static readonly string MSSQLLocalDBConnString = @"Server=(localdb)\MSSQLLocalDB;Integrated Security=true";
    /// <summary>
    /// Arguments that are null or not IDisposable are skipped.
    /// </summary>
    public static void TryDispose(params object[] args) {
      foreach (var arg in args)
      {
        IDisposable disposable = arg as IDisposable;
        if (disposable != null)
          disposable.Dispose();
      }
    }
    /// <summary>
    /// The connection is returned open, and the caller must dispose it; on failure the message is
    /// printed and the exception rethrown with its original stack.
    /// </summary>
    public static SqlConnection MSSQLLocalDBConnection() {
      try
      {
        // E.g.: "Server=(localdb)\MSSQLLocalDB;Integrated Security=true"
        var conn = new SqlConnection(MSSQLLocalDBConnString);
        conn.Open();
        if (conn.State != ConnectionState.Open)
          Console.WriteLine("UnableToOpenDatabase");
        return conn;
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        throw;
      }
    }
    /// <summary>
    /// Uses the caller's connection string with no catch, so open failures reach the caller
    /// directly.
    /// </summary>
    public static SqlConnection MSSQLLocalDBConnection(string conn) {
      // E.g.: "Server=(localdb)\MSSQLLocalDB;Integrated Security=true"
      var connection = new SqlConnection(conn);
      connection.Open();
      return connection;
    }
    /// <summary>
    /// Retrieves an open SqlConnection object to Database 'dbname'
    /// </summary>
    /// <param name="dbname"></param>
    /// <returns></returns>
    public static SqlConnection OnPremDatabaseConnection(string dbname) {
      if (string.IsNullOrEmpty(dbname))
        throw new Exception("DatabaseNameIsNullOrEmpty");
      // Opens on the default database first; ChangeDatabase then switches this open connection to
      // dbname.
      SqlConnection conn = MSSQLLocalDBConnection();
      try
      {
        conn.ChangeDatabase(dbname);
      }
      catch
      {
        // Disposes the connection when the switch fails, so no open connection is left behind when
        // the exception propagates.
        conn.Dispose();
        throw;
      }
      return conn;
    }
  }
}
