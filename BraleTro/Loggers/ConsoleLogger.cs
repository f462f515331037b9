/*
 * Writes log text to the console: errors in red, messages in whatever color the caller set, with
 * the color reset after each line.
 */
using System;

namespace BraleTro.Loggers
{
    /// <summary>
    /// Simple wrapper for .NET console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Error(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        public void Message(string message)
        {
            Console.WriteLine(message);
            Console.ResetColor();
        }
    }
}
