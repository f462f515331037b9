namespace BraleTro.Loggers
{
    internal interface ILogger
    {
        void Message(string message);
        void Error(string message);
    }
}
