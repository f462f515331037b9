/*
 * Builds fixed locations under the user's local application data folder: an app folder named after
 * AppName, a Logs folder inside it, and the Skyper.config path.
 */
using System.IO;

namespace BraleTro
{
    /// <summary>
    /// Common storage for paths of files, directories and Skype executable
    /// </summary>
    public static class Paths
    {
        public const string AppName = "Skype4Business Ralvirex Connector";
        
        public static readonly string AppPath =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), AppName);
        public static readonly string LogPath = Path.Combine(AppPath,"Logs");
        public static readonly string ConfigName = "Skyper.config";
        public static readonly string ConfigPath = Path.Combine(AppPath, ConfigName);

    }
}
