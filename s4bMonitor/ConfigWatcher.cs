/*
 * Builds a file watcher on the application directory, limited to the config file name, that sends
 * every change, deletion, creation and rename of that file to the main window's OnConfigChanged
 * handler.
 */
using System.IO;
using BraleTro;

namespace s4bMonitor
{
  public class ConfigWatcher
  {
    public MainWindow mw;
    public ConfigWatcher( MainWindow mw )
    {
      this.mw = mw;
    }

    public FileSystemWatcher PrepareConfigWatcher()
    {
      FileSystemWatcher watcher = new FileSystemWatcher();
      watcher.Path = Paths.AppPath;
      watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security;
      watcher.Filter = Paths.ConfigName;
      watcher.Changed += new FileSystemEventHandler( mw.OnConfigChanged );
      watcher.Deleted += new FileSystemEventHandler( mw.OnConfigChanged );
      watcher.Created += new FileSystemEventHandler( mw.OnConfigChanged );
      watcher.Renamed += new RenamedEventHandler( mw.OnConfigChanged );
      // Events can fire as soon as this is set, even before the method returns, and disposing the
      // returned watcher stops them.
      watcher.EnableRaisingEvents = true;
      return watcher;
    }
  }
}
