/*
 * Gathers the helpers the monitor window uses. It fetches JSON from the configured HTTP prefix
 * through one shared HttpClient, keeping the status text in responseString and the parsed ping
 * reply in JObj, and turns JSON into a WPF tree for display. It also sends files by FTP or through
 * OnPremApi, sends mail, rewrites two app settings, and decrypts semicolon-separated mail and FTP
 * settings keyed by the org ID.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OnPremUtils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraleTro;

namespace s4bMonitor
{
  public class Support
  {
    public string responseString;
    public JObject JObj;

    private Timer timerGaldeTiaStatus;
    /// <summary>
    /// Shared by Update and PingAsync; the constructor caps each request at 30 seconds, after which
    /// the call throws and the failure is logged.
    /// </summary>
    readonly private HttpClient client = new HttpClient();
    readonly private string httpPrefix = SkyperConfig.HttpPrefix;

    string smtpserver = null;
    string FTPServer = null;

    public Support()
    {
      client.Timeout = TimeSpan.FromSeconds(30);
    }

    #region check status page
    /// <summary>
    /// Recursively mirrors a JSON token under Node and returns Node, or null for a null token. A
    /// value becomes a bold leaf with its text, an object adds one child per property, and an array
    /// adds one child per element headed by its index. For example, {"a":[5]} gives a → 0 → 5.
    /// </summary>
    public TreeViewItem AddNode( JToken token, TreeViewItem Node )
    {
      if( token == null )
      {
        return null;
      }
      Node.IsExpanded = true;
      if( token is JValue )
      {
        Node.Items.Add( new TreeViewItem() { Header = token.ToString(), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush( Color.FromRgb( 40, 48, 83 ) ) } );
        return Node;
      }
      else if( token is JObject )
      {
        TreeViewItem item;
        JObject obj = (JObject)token;
        foreach( JProperty property in obj.Properties() )
        {
          // displayName headers are italic rather than bold; the value below them still comes from
          // the recursive call.
          if( property.Name == "displayName" )
          {
            // Items.Add returns the new item's index, which is used to fetch it back as the parent
            // for the recursion.
            item = (TreeViewItem)Node.Items[Node.Items.Add( new TreeViewItem() { Header = property.Name, FontStyle = FontStyles.Italic, Foreground = new SolidColorBrush( Color.FromRgb( 40, 48, 83 ) ) } )];
          }
          else if( property.Value.ToString() == "[]" )
          {
            // An empty array is replaced in the source JSON itself by the string NoData, so the
            // recursion shows a NoData leaf; callers see this change in their own JObject.
            property.Value = "NoData";
            item = (TreeViewItem)Node.Items[Node.Items.Add( new TreeViewItem() { Header = property.Name, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush( Color.FromRgb( 40, 48, 83 ) ) } )];
          }
          else
          {
            item = (TreeViewItem)Node.Items[Node.Items.Add( new TreeViewItem() { Header = property.Name, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush( Color.FromRgb( 40, 48, 83 ) ) } )];
          }
          AddNode( property.Value, item );
        }
        return Node;
      }
      else if( token is JArray )
      {
        JArray array = (JArray)token;
        for( int i = 0; i < array.Count; i++ )
        {
          TreeViewItem item = (TreeViewItem)Node.Items[Node.Items.Add( new TreeViewItem() { Header = i.ToString(), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush( Color.FromRgb( 40, 48, 83 ) ) } )];
          AddNode( array[i], item );
        }
        return Node;
      }
      else
      {
        Debug.WriteLine( string.Format( "{0} not implemented", token.Type ) );
        return Node;
      }
    }
    #endregion

    #region FTP Upload
    public bool FTPUpload( string logFilePath, string hostName, string userId, string password )
    {
      string fileName = logFilePath.Split( '\\' ).Last();
      hostName = VerifyHostName( hostName );
      if( !hostName[hostName.Length - 1].Equals( '/' ) )
        hostName += "/";
      FtpWebRequest reqFTP = (FtpWebRequest)FtpWebRequest.Create( "ftp://" + hostName + fileName );
      reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
      reqFTP.Credentials = new NetworkCredential( userId, password );
      reqFTP.EnableSsl = true;
      bool success = true;
      try
      {
        // The file is read as text and re-encoded as UTF-8, and ContentLength is set from those
        // bytes.
        byte[] fileContents;
        using( StreamReader sourceStream = new StreamReader( logFilePath ) )
          fileContents = Encoding.UTF8.GetBytes( sourceStream.ReadToEnd() );
        reqFTP.ContentLength = fileContents.Length;
        using( Stream requestStream = reqFTP.GetRequestStream() )
          requestStream.Write( fileContents, 0, fileContents.Length );
      }
      catch( Exception ex )
      {
        AppLogger.Error( "File upload error: " + ex.Message );
        success = false;
      }
      if( success )
      {
        try
        {
          FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
          // 226 is the FTP reply code for a completed transfer; any other status description
          // counts as failure.
          success = response.StatusDescription.Contains( "226" );
          response.Close();
        }
        catch( WebException ex )
        {
          ex.Response?.Close();
          AppLogger.Error( "File upload error: " + ex.Message );
          success = false;
        }
      }

      return success;
    }

    private string VerifyHostName( string hostName )
    {
      if( hostName.Contains( @"ftp://" ) )
      {
        return hostName.Replace( @"ftp://", "" );
      }
      return hostName;
    }
    #endregion

    #region Ping
    /// <summary>
    /// Returns the parsed ping reply and keeps it in JObj, or logs the failure and returns null, in
    /// which case JObj keeps the previous reply.
    /// </summary>
    public async Task<JObject> PingAsync()
    {
      try
      {
        var responsePing = await client.GetStringAsync( httpPrefix + "ping" );
        var formattedJson = JsonFormatter( responsePing );
        JObj = JObject.Parse( formattedJson );
        return JObj;
      }
      catch( Exception ex )
      {
        AppLogger.Error( ex );
        return null;
      }
    }
    #endregion

    /// <summary>
    /// Replaces the orgID and hideSkypeUI settings and saves the configuration, storing hideSkypeUI
    /// as "True" or "False". On error it shows the message in a box and returns false.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public bool UpdateConfigFile( string orgId, bool hideSkypeUI )
    {
      try
      {
        // update orgId and hideSkypeUI in the .config file
        SkyperConfig.Conf.AppSettings.Settings.Remove( "orgID" );
        // Each key is removed before it is added so that it holds only the new value.
        SkyperConfig.Conf.AppSettings.Settings.Add( "orgID", orgId );
        SkyperConfig.Conf.AppSettings.Settings.Remove( "hideSkypeUI" );
        SkyperConfig.Conf.AppSettings.Settings.Add( "hideSkypeUI", hideSkypeUI.ToString() );
        SkyperConfig.Conf.Save( ConfigurationSaveMode.Modified );

        return true;
      }
      catch( Exception ex )
      {
        MessageBox.Show( ex.Message );
        return false;
      }
    }

    /// <summary>
    /// Fetches get/status into responseString. On any failure the field is set to null, so readers
    /// must check for null instead of relying on older text.
    /// </summary>
    public async Task Update()
    {
      try
      {
        responseString = await client.GetStringAsync( httpPrefix + @"get/status" );
      }
      catch( Exception ex )
      {
        responseString = null;
        AppLogger.Error( ex );
      }
    }

    #region Version number
    public string UpdateSkypeConnectorVersion()
    {
      string version = "Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
      return version.Remove( version.Length - 2 );
    }
    #endregion

    #region Upload Logfile
    /// <summary>
    /// Sends the chosen file's whole text through OnPremApi under its bare file name and returns
    /// whether the reply reports success; read or send errors are logged and give false.
    /// </summary>
    public bool Upload_Logfile( System.Windows.Forms.OpenFileDialog openFileDialog )
    {
      var onPremApi = new OnPremApi( "onprem-api.config",
         SkyperConfig.OnpremApiAclToken, SkyperConfig.OrgID,
         ExtensionData.UserUriHash );
      try
      {
        var content = File.ReadAllText( openFileDialog.FileName );
        var response = onPremApi.__fs_write( Path.GetFileName( openFileDialog.FileName ), content, "" );

        // a successful write answers with "ERROR: null"
        if( response.Contains( "ERROR: null" ) )
        {
          return true;
        }
        return false;
      }
      catch( Exception e )
      {
        AppLogger.Error( e.Message );
        return false;
      }
    }
    #endregion

    #region Send Email 
    /// <summary>
    /// Decrypts mail settings with the org ID as key, splits them on semicolons and keeps the first
    /// field as the SMTP server. For example, "a;b;c" yields three fields and smtpserver "a".
    /// Decryption errors reach the caller.
    /// </summary>
    public string[] DecodeMail( string EncodedText )
    {
      string orgid = SkyperConfig.OrgID;
      string smtp = DecryptString( orgid, EncodedText );
      string[] arrEmail = smtp.Split( ';' );
      smtpserver = arrEmail[0];//For SMTP
      return arrEmail;
    }

    /// <summary>
    /// Same decryption and split as DecodeMail, but the first field is kept as the FTP server.
    /// </summary>
    public string[] DecodeFTP( string EncodedText )
    {
      string orgid = SkyperConfig.OrgID;
      string ftp = DecryptString( orgid, EncodedText );
      string[] arrFTP = ftp.Split( ';' );
      FTPServer = arrFTP[0];//For FTP
      return arrFTP;
    }

    /// <summary>
    /// this is to send parametrised email
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void Email( string fromEmail, string password, string Body, string toEmail, Attachment Atc, string smtpServer )
    {
      // Sends over SMTP on port 587 with SSL, logging in with the sender's own address and
      // password. The attachment is optional, and a send failure is shown in a message box instead
      // of thrown.
      MailMessage msg = new MailMessage();
      msg.From = new MailAddress( fromEmail );
      msg.To.Add( toEmail );
      msg.Subject = "Message from" + SkyperConfig.OrgID;
      msg.Body = Body;
      msg.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

      if( Atc != null )
        msg.Attachments.Add( Atc );


      using( var smtpClient = new SmtpClient( smtpServer, 587 ) )
      {
        smtpClient.EnableSsl = true;
        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
        smtpClient.UseDefaultCredentials = false;
        smtpClient.Credentials = new NetworkCredential( fromEmail, password );

        try
        {
          smtpClient.Send( msg );
        }
        catch( Exception ex )
        {
          MessageBox.Show( "Error: Could not send because " + ex.ToString() );
        }
      }
    }

    #endregion

    #region Formatter
    /// <summary>
    /// Reparses the JSON, writes it back indented and then adjusts line breaks around commas and
    /// braces; invalid input throws.
    /// </summary>
    public string JsonFormatter( string json )
    {
      dynamic parsedJson = JsonConvert.DeserializeObject( json );
      return JsonConvert.SerializeObject( parsedJson, Formatting.Indented ).Replace( ",", "," + Environment.NewLine )
            .Replace( "{", "{" + Environment.NewLine )
            .Replace( "}", Environment.NewLine + "}" ).Replace( "\r\n", "" ).Replace( "\r\n\r\n", "\r\n" );
    }
    #endregion

    #region read Lync.Name value from the Json file
    /// <summary>
    /// Returns the value of the first top-level displayName property, or an empty string; nested
    /// objects are not searched.
    /// </summary>
    public string Readname( JObject jobj )
    {
      foreach( JProperty prop in jobj.Properties() )
      {
        if( prop.Name == "displayName" )
        {
          return prop.Value.ToString();
        }
      }
      return "";
    }
    #endregion

    /// <summary>
    /// Walks the tree depth-first and sets each leaf that has a parent to normal weight, so only
    /// branch headers stay bold; it returns the same collection it was given.
    /// </summary>
    public ItemCollection TraverseSearch( ItemCollection nodes )
    {
      foreach( TreeViewItem item in nodes )
      {
        if( item.HasItems )
        {
          TraverseSearch( item.Items );
        }
        else
        {
          if( item.Parent != null )
          {
            item.SetValue( TextBlock.FontWeightProperty, FontWeights.Normal );
          }
        }
      }
      return nodes;
    }

    /// <summary>
    /// Base64-decodes the text and decrypts it with AES in the library's default mode and padding.
    /// The key is the UTF-8 bytes of key, which must be 16, 24 or 32 bytes long, or setting it
    /// throws; the plaintext is read back as text.
    /// </summary>
    private string DecryptString( string key, string cipherText )
    {
      byte[] iv = new byte[16];
      byte[] buffer = Convert.FromBase64String( cipherText );

      using( Aes aes = Aes.Create() )
      {
        aes.Key = Encoding.UTF8.GetBytes( key );
        aes.IV = iv;
        ICryptoTransform decryptor = aes.CreateDecryptor( aes.Key, aes.IV );

        using( MemoryStream memoryStream = new MemoryStream( buffer ) )
        {
          using( CryptoStream cryptoStream = new CryptoStream( memoryStream, decryptor, CryptoStreamMode.Read ) )
          {
            using( StreamReader streamReader = new StreamReader( cryptoStream ) )
            {
              return streamReader.ReadToEnd();
            }
          }
        }
      }
    }

  }
}
