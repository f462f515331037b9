using System;
using System.IO;
using BraleTro;

namespace BraleTro.Loggers
{
    /// <summary>
    /// This class provides methods to get path to current logging directory.
    /// </summary>
    public static class CurrentLoggingDirectory
    {
        /// <summary>
        /// This method returns path to current logging directory and creates it if it doen't exist.
        /// </summary>
        /// <returns>Path to current logging directory.</returns>
        public static string CreateCurrentDirectory()
        {
            var now = DateTime.Now;
            // One folder per device hash and clock hour, for example
            // devid_<hash>\year_…\month_3\day_7\hour_9. The numbers are not zero-padded.
            var path =
                Paths.LogPath +
                string.Format("\\devid_{0}\\year_{1}\\month_{2}\\day_{3}\\hour_{4}", ExtensionData.UserUriHash, now.Year, now.Month, now.Day, now.Hour);

            // CreateDirectory also creates any missing parent folders under LogPath.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }
    }
}
