/*
 * Maps the status JSON, with its Connector and Lync objects, onto plain classes whose values all
 * stay strings, including times and counters.
 */
using Newtonsoft.Json;

namespace s4bMonitor
{
  public class Lync
  {
    public string lyncObject { get; set; }

    public string lyncObjectState { get; set; }

    public string contactStatus { get; set; }

    public string userUri { get; set; }
  }

  public class Connector
  {
    public string dtsUtc { get; set; }

    public string upTimeSecs { get; set; }

    public string exceptionCounter { get; set; }

    public string userUriHash { get; set; }
  }

  public class GetStatus
  {
    [JsonProperty( "Connector" )]
    public Connector Connector { get; set; }

    [JsonProperty( "Lync" )]
    public Lync Lync { get; set; }

    public static GetStatus Deserialize( string response )
    {
      // Properties absent from the JSON stay null, and malformed JSON throws.
      return JsonConvert.DeserializeObject<GetStatus>( response );
    }
  }
}
