using Newtonsoft.Json;

namespace BraleTro
{
    public enum CallState
    {
        None,
        Ringing,
        Connected,
        Hangup,
        Held,
        Connecting
    }
}
