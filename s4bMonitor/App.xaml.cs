/*
 * Kills any running connector process when the application exits.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace s4bMonitor
{
  [ExcludeFromCodeCoverage]
  public partial class App : Application
  {
    private void Application_Exit( object sender, ExitEventArgs e )
    {
      Skype4BizDriver.FindAndKill();
    }
  }
}
