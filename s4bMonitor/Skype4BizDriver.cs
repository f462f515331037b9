/*
 * Launches and stops the external connector executable by process name. Start first kills any
 * running copy, then launches a new one hidden, or in a normal window when the console setting is
 * on. Failures in Start come back as false, with the message left in lastErrorMsg.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BraleTro;

namespace s4bMonitor
{
  public class Skype4BizDriver
  {
    static private string skypeConnectorName = "SkypeConnector.exe";
    /// <summary>
    /// Serializes Start so two callers cannot interleave their kill and launch steps.
    /// </summary>
    static private object lockObject = new object();
    public static string lastErrorMsg = null;

    public static bool Start()
    {
      lock( lockObject )  // may not be needed, but add it for safety
      {
        try
        {
          // The name is relative, so it is looked up in the current working directory.
          if( !File.Exists( skypeConnectorName ) )
            throw new FileNotFoundException( skypeConnectorName );

          FindAndKill();

          ProcessStartInfo processStartInfo = new ProcessStartInfo();
          processStartInfo.FileName = skypeConnectorName;
          processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
          if( SkyperConfig.ShowConsole )
            processStartInfo.WindowStyle = ProcessWindowStyle.Normal;

          Process.Start( processStartInfo )?.Dispose();
          return true;
        }
        catch( Exception ex )
        {
          lastErrorMsg = ex.Message;
          return false;
        }
      }
    }

    static public void FindAndKill()
    {
      try
      {
        // Process names carry no extension, so ".exe" is dropped before comparing.
        string procname = skypeConnectorName.Replace( ".exe", "" );
        // find and kill SkypeConnector.exe if running
        var processList = Process.GetProcesses().Where( i => i.ProcessName == procname );
        foreach( var process in processList )
          process.Kill();
      }
      catch( Exception ex )
      {
        AppLogger.Error( ex );
      }
    }
  }
}
