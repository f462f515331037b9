/*
 * Produces a JSON status string that combines the Lync client's presence, state and availability
 * with connector uptime, exception count and user identifiers. Doubled braces in the format
 * strings produce literal braces.
 */
using System;
using BraleTro;
using Microsoft.Lync.Model;


namespace s4bCore
{
    public class SystemStatus
    {
        private ApiOps apiOps = null;

        public SystemStatus(ApiOps apiOps)
        {
            this.apiOps = apiOps;
        }

        public string ReadAll()
        {
            return @"{{""Lync"": {0}, ""Connector"": {1}}}".xFormat(ReadLyncStatus(), ReadConnectorStatus());
        }

        private string ReadLyncStatus()
        {
            string contactAvailability;
            // Each probe falls back to NotFound instead of throwing, so the report can still be
            // built when the client is missing or not loaded.
            string lyncObject =  this.apiOps.ExeBox.PbxClient.GetKeyObject() != null ?  "Found": "NotFound";
            string lyncObjectState = this.apiOps.ExeBox.PbxClient.State?.ToString() ?? "NotFound";

            try
            {
                contactAvailability =  ((ContactAvailability) this.apiOps.ExeBox.PbxClient.GetContactInformation(ContactInformationType.Availability)).ToString();
            }
            catch (Exception)
            {
                contactAvailability = "NotFound";
            }

            return @"{{""lyncObject"": ""{0}"", ""lyncObjectState"": ""{1}"", ""contactStatus"": ""{2}"", ""userUri"": ""{3}""}}"
                .xFormat(lyncObject, lyncObjectState, contactAvailability, ExtensionData.RalvirexExt);
        }

        private  string ReadConnectorStatus()
        {
            // StartDTS must hold a value here; uptime is its tick difference from the current UTC
            // time.
            TimeSpan upTime = new TimeSpan((DateTime.UtcNow.Ticks- this.apiOps.StartDTS.Value.Ticks));
            return @"{{""dtsUtc"": ""{0}"", ""upTimeSecs"": ""{1}"", ""exceptionCounter"": ""{2}"", ""userUriHash"": ""{3}""}}"
                 .xFormat(this.apiOps.StartDTS.ToString(), upTime.TotalSeconds.ToString(), AppLogger.ExceptionCounter.ToString(), ExtensionData.UserUriHash);      
        }
    }
}
