/*
 * Sends each log line to every logger in a static list. LoadAppLogger adds the console and file
 * loggers. LoadConfigBasedLoggers adds a server logger only when the loaded config enables it, so
 * it must run after SkyperConfig.Load. Every entry gets a timestamp in front and a blank line
 * after it. Each Error call raises a shared counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTro.Loggers;

namespace BraleTro
{
    public class AppLogger
    {
        private static int exceptionCounter = 0;

        static List<ILogger> loggers = new List<ILogger>();
        /// <summary>
        /// Adds loggers without checking for earlier ones, so calling this twice writes every line
        /// twice.
        /// </summary>
        public static void LoadAppLogger()
        {
            loggers.Add(new ConsoleLogger());
            loggers.Add(new FilesLogger());
        }

        public static void LoadConfigBasedLoggers()
        {
            if (SkyperConfig.ReportLogsToServer)
                loggers.Add(new ServerLogger());
        }

        public static void Message(string message, bool consoleOnly = false, ConsoleColor color = ConsoleColor.White)
        {
            message = WrapMessage(message);
            // The color is set before any logger runs; ConsoleLogger resets it after writing, so
            // it applies to this message only.
            Console.ForegroundColor = color;

            // consoleOnly picks the first console logger; if none was loaded, the null-conditional
            // makes this do nothing.
            if (consoleOnly)
                loggers.FirstOrDefault(logger => logger is ConsoleLogger)?.Message(message);
            else
                loggers.ForEach(logger => logger.Message(message));
        }

        public static void Error(string message)
        {
            message = WrapMessage(message);
            loggers.ForEach(logger => logger.Error(message));
            // Counts every Error call, including the ones made for exceptions, and
            // ExceptionCounter reads this total.
            exceptionCounter++;
        }

        public static void Error(Exception exception)
        {
            Error(exception.Message);
        }

        public static int ExceptionCounter { get { return exceptionCounter; } }

        private static string WrapMessage(string message)
        {
            return DateTime.Now.ToString() + Environment.NewLine + message + Environment.NewLine + Environment.NewLine;
        }

    }
}
