/*
 * Produces a JSON health snapshot of the running instance: its start time, uptime in seconds,
 * whether the PBX client's key object exists, one entry per open conversation and the user URI
 * hash. If anything fails while the snapshot is built, an error object holding the exception
 * message is returned instead of the snapshot.
 */
using s4bCore;
using s4bCore.Conversations;
using System;
using System.Collections.Generic;
using System.Text;
using BraleTro;

namespace s4bCore
{
    public class Ping
    {
        private ApiOps apiOps = null;

        public Ping(ApiOps apiOps)
        {
            this.apiOps = apiOps;
        }

        //Metoda zwraca dane o działającej instancji
        public string GetData()
        {
            try
            {
                var lyncObj = (apiOps.ExeBox.PbxClient.GetKeyObject() != null) ? "Found" : "NotFound";
                // Uptime is the raw tick difference converted to seconds, so 900,000,000 ticks
                // gives 90. If StartDTS has no value, .Value throws and the error JSON is
                // returned.
                var upSecs = new TimeSpan(DateTime.UtcNow.Ticks - apiOps.StartDTS.Value.Ticks).TotalSeconds;


                return "{{\"dtsUtc\": \"{0}\", \"upSecs\": \"{1}\", \"lyncObj\": \"{2}\", \"pingData\": {3}, \"userUriHash\": \"{4}\"}}".xFormat(apiOps.StartDTS.ToString(),
                    upSecs.ToString(), lyncObj, ConversationsInfo(), ExtensionData.UserUriHash);
            }
            catch (Exception ex)
            {
                // The message is inserted without escaping.
                return "{{\"Error\": 1, \"ErrMsg\": \"{0}\"}}".xFormat(ex.Message);
            }
        }

        private string ConversationsInfo()
        {
            List<string> data = new List<string>();
            try
            {
                foreach (IConversationService conv in apiOps.ExeBox.PbxClient.Conversations)
                {

                    var convState = conv.State.ToString();
                    // Both casts throw if a property is missing or has another type, and the catch
                    // below then ends the loop.
                    var conversationId = (string)conv.Properties[Microsoft.Lync.Model.Conversation.ConversationProperty.Id];
                    var lastActivity = (DateTime)conv.Properties[Microsoft.Lync.Model.Conversation.ConversationProperty.LastActivityTime];
                    var modality = conv.State.ToString();
                    var isSelfMuted = (conv.IsSelfMuted) ? "YES" : "NO";
                    StringBuilder partial = new StringBuilder();
                    partial.Append("{{\"ConversationID\": \"{0}\", \"ConversationState\": \"{1}\", \"IsSelfMuted\": \"{2}\",".xFormat(conversationId, convState, isSelfMuted));
                    partial.Append("\"tsLastActivity\": \"{0}\", \"URIs\": \"{1}\", \"Modality\": \"{2}\"}}".xFormat(lastActivity.ToString(),
                        string.Join(";", conv.ParticipantsUris), modality));

                    data.Add(partial.ToString());
                }
            }
            catch (Exception ex)
            {
                // After the error is logged, the conversations already formatted are still
                // returned, so a failure partway through yields a shorter array rather than an
                // error.
                AppLogger.Error("Skype error: " + ex);
            }

            return "[{0}]".xFormat(string.Join(",", data));
        }

    }
}
