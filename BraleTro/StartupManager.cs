/*
 * Creates, removes and checks a shortcut in the current user's Startup folder. The shortcut is
 * named after AppName with a .lnk extension and points to s4bMonitor.exe in the install folder.
 * All three methods build the same path, so they must keep matching.
 */
using IWshRuntimeLibrary;
using System;
using System.IO;

namespace BraleTro
{
    /// <summary>
    /// Manages auto startup operations.
    /// </summary>
    public class StartupManager
    {
        private const string FileName = "s4bMonitor.exe";

        /// <summary>
        /// installFolder must hold s4bMonitor.exe; the shortcut starts the program with that folder
        /// as its working directory.
        /// </summary>
        public static void AddToStartup(string installFolder)
        {
            WshShell wshShell = new WshShell(); //Create Instance of Wsh Shell
            string startup = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);

            //Creating Shortcut
            IWshShortcut shortcut = (IWshShortcut)wshShell.CreateShortcut(startup + "\\" + Paths.AppName + ".lnk");

            //Add path for the shortcut
            shortcut.TargetPath = installFolder + @"\" + FileName;

            //Add Working Directory
            shortcut.WorkingDirectory = installFolder;

            //Add Description for shortcut
            shortcut.Description = Paths.AppName;
            shortcut.Save();
        }

        public static void RemoveFromStartup()
        {
            string startup = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);
            // File.Delete does nothing when the shortcut is absent, so this can run whether or not
            // one was created.
            System.IO.File.Delete(startup + "\\" + Paths.AppName + ".lnk");
        }

        public static bool StartupFileExists()
        {
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return System.IO.File.Exists(startup + "\\" + Paths.AppName + ".lnk");
        }
    }
}
