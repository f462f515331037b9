using Newtonsoft.Json;

namespace BraleTro
{
    public enum RalleDor
    {
        None,
        Ringing,
        Connected,
        Hangup,
        Held,
        Connecting
    }
}
