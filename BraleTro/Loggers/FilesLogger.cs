using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace BraleTro.Loggers
{
    public class FilesLogger : ILogger
    {
        private EventWaitHandle waitHandle =
            new EventWaitHandle(true, EventResetMode.AutoReset, "S4B_Connector_SHARED_BY_ALL_PROCESSES");

        public FilesLogger()
        {
                waitHandle.WaitOne();
                try
                {
                    if (!Directory.Exists(Paths.LogPath))
                        Directory.CreateDirectory(Paths.LogPath);

                    long size = GetLogsDirectorySize();
                    if (size > 40000000 && Paths.LogPath.Length > 10)
                        Directory.Delete(Paths.LogPath, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                finally
                {
                    waitHandle.Set();
                }
        }

        public void Error(string message)
        {
                waitHandle.WaitOne();
                try
                {
                    string path = CurrentLoggingDirectory.CreateCurrentDirectory();
                    File.AppendAllText(path + "\\error.txt", message);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                finally
                {
                    waitHandle.Set();
                }
        }

        public void Message(string message)
        {
                waitHandle.WaitOne();
                try
                {
                    string path = CurrentLoggingDirectory.CreateCurrentDirectory();
                    File.AppendAllText(path + "\\info.txt", message);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);

                }
                finally
                {
                    waitHandle.Set();
                }
        }

        private long GetLogsDirectorySize()
        {
            var dirPath = new DirectoryInfo(Paths.LogPath);
            return dirPath.EnumerateFiles("*.*", SearchOption.AllDirectories).Sum(file => file.Length);
        }
    }
}
