/*
 * Builds the JSON text of outgoing events for Lync conversations and agent status by concatenating
 * and formatting strings by hand; only the modality history is serialized by Json.NET.
 * ModalityStateChange and ParticipantsStateChange read context from a ConversationWrapper through
 * the private helpers and pass the finished payload to WrapAsProducerEvent, which adds the
 * organization, the event type and a UTC producer timestamp. The referrer and participant-history
 * helpers return fragments that begin with a comma, so they can be appended straight after the
 * previous key. AVModalityStateChange holds one modality transition, and ParticipantHistoryRecord
 * holds one participant history entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using s4bCore.Conversations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BraleTro;

namespace s4bCore
{
    public class JsonMaker
    {
        /// <summary>
        /// Returns an AVModalityChange event holding the conversation context, the current
        /// transition and the whole modality history passed in by the caller.
        /// </summary>
        public static string ModalityStateChange(AVModalityStateChange sc, ConversationWrapper conversationMetaData, List<AVModalityStateChange> modalityHistory)
        {
            List<string> quotedURIs = new List<string>();

            foreach (var uri in conversationMetaData.Conversation.ParticipantsUris)
            {
                // Everything from the first ';' onward is dropped, so "sip:a@x;opaque=y" becomes
                // "\"sip:a@x\"".
                quotedURIs.Add("\"{0}\"".xFormat(uri.Split(new[] { ';' }).First()));
            }

            // b is compared with a, so the order is descending, and it is taken on the quoted form
            // before the tel:/sip: prefixes are removed.
            quotedURIs.Sort((a, b) => string.Compare(b, a));

            string orgID = SkyperConfig.OrgID;
            string sysExtension = ExtensionData.RalvirexExt;
            string skypeUser = CleanupUserUri(conversationMetaData.Conversation.SelfUri);
            // Cleanup runs on the joined array text, so it strips the prefixes from every URI in
            // one pass.
            string participantsURIs = CleanupUserUri("[{0}]".xFormat(string.Join(",", quotedURIs)));
            // StringEnumConverter writes OldState and NewState as enum names rather than numbers.
            string stateChangeHistory = JsonConvert.SerializeObject(modalityHistory, new StringEnumConverter());
            string referrerBy = CleanupUserUri(CreateReferrerByUriString(conversationMetaData));
            string referrerTo = CleanupUserUri(CreateReferrerToUriString(conversationMetaData));
            string participantHistory = string.Empty;
            if (SkyperConfig.ReportParticipantsChanges)
            {
                participantHistory = CreateParticipantsHistoryString(conversationMetaData);
            } else
            {
                // With reporting turned off, the key is still written but holds null.
                participantHistory = ", \"ParticipantsHistory\":null";
            }


            // The opening "{" is concatenated outside the formatted template. The contextData
            // object is left open after {8} so that ConsultType, ParentPbxCallId and the
            // second-agent data can be appended before the "}}" that closes it. ParentPbxCallId is
            // written as "" when no parent conversation is found.
            string json = "{"
            + "\"contextData\": {{\"participantsURIs\": {0}, \"skypeUser\": \"{1}\", \"sysExtension\": \"{2}\", \"orgID\": \"{3}\", \"pbxCallID\": \"{4}\", \"DirectionHint\": \"{5}\"{6}{7}{8}".xFormat
                (participantsURIs, skypeUser, sysExtension, orgID, conversationMetaData.PbxCallId, conversationMetaData.Conversation.DirectionHint(), referrerBy, referrerTo, participantHistory) +
            $", \"ConsultType\": \"{conversationMetaData.ConsultType}\", \"ParentPbxCallId\": \"{CWrapperTracker.GetParentConversation(conversationMetaData.PbxCallId)?.PbxCallId}\"," +
            GetSecondAgentData(conversationMetaData) +

            "}},\"currentStateChange\": {{\"oldState\": \"{0}\", \"newState\": \"{1}\", \"statusCode\": \"{2}\", \"hexUtcTimestamp\": \"{3}\"}},".xFormat
            (sc.OldState.ToString(), sc.NewState.ToString(), sc.StatusCode, sc.HexUtcTimestamp) +

            "\"stateChangeHistory\": {0}}}".xFormat(stateChangeHistory);

            return JsonMaker.WrapAsProducerEvent(json, "DEV", "DEV", "AVModalityChange");
            
        }

        public static string StatusChange(string skypeStatus)
        {
            // Payload of an AgentStatusChange event: only the extension and the status text passed
            // in.
            string json = "{{\"sysExtension\": \"{0}\", \"skypeStatus\": \"{1}\"}}".xFormat(ExtensionData.RalvirexExt, skypeStatus);
            return JsonMaker.WrapAsProducerEvent(json, "DEV", "DEV", "AgentStatusChange");
        }

        /// <summary>
        /// Builds the same contextData as ModalityStateChange without the state fields. Here the
        /// URIs keep any ';' parameters and are not sorted, and the participant history is always
        /// included.
        /// </summary>
        public static string ParticipantsStateChange(ConversationWrapper conversationMetaData)
        {
            List<string> quotedURIs = new List<string>();

            foreach (var uri in conversationMetaData.Conversation.ParticipantsUris)
                quotedURIs.Add("\"{0}\"".xFormat(uri));

            string orgID = SkyperConfig.OrgID;
            string sysExtension = ExtensionData.RalvirexExt;
            string skypeUser = CleanupUserUri(conversationMetaData.Conversation.SelfUri);
            string participantsURIs = CleanupUserUri("[{0}]".xFormat(string.Join(",", quotedURIs)));
            string referrerBy = CleanupUserUri(CreateReferrerByUriString(conversationMetaData));
            string referrerTo = CleanupUserUri(CreateReferrerToUriString(conversationMetaData));
            string participantHistory = CreateParticipantsHistoryString(conversationMetaData);

            string json = "{"
            + "\"contextData\": {{\"participantsURIs\": {0}, \"skypeUser\": \"{1}\", \"sysExtension\": \"{2}\", \"orgID\": \"{3}\", \"pbxCallID\": \"{4}\", \"DirectionHint\": \"{5}\"{6}{7}{8}}}".xFormat
                (participantsURIs, skypeUser, sysExtension, orgID, conversationMetaData.PbxCallId, conversationMetaData.Conversation.DirectionHint(), referrerBy, referrerTo, participantHistory) +

            "}";

            return JsonMaker.WrapAsProducerEvent(json, "DEV", "DEV", "ParticipantsStateChange");

        }

        public static string WrapAsProducerEvent(string json, string providerEnv, string targetEnv, string eventType)
        {
            // The payload goes in as raw text, so it must already be valid JSON.
            string prefix = "{\"organizationId\": \"" + SkyperConfig.OrgID + "\", \"event\": ";
            string eventData = "{{\"provider\": \"skype\", \"providerEnv\": \"{0}\", \"targetEnv\": \"{1}\", \"type\": \"{2}\", \"ver\": \"0.2.0\", \"payload\": {3}}}".xFormat(providerEnv, targetEnv, eventType, json);
            // The producer timestamp uses the current UTC time with milliseconds and
            // culture-invariant digits, for example "2020-01-02T03:04:05.678Z".
            string sufix = ",\"adaptor\": \"skype-for-business-v2\"" +
                ",\"producerTimestamp\": \"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture) + "\"" +
                ",\"extension\": \"" + ExtensionData.RalvirexExt + "\"}";

            // zlozenie calego eventu z czesci
            return prefix + eventData + sufix;
        }

        /// <summary>
        /// Nests a complete producer event, including its own organizationId, as the "event" value
        /// of a second object that also carries organizationId.
        /// </summary>
        public static string WrapAsProcessorEvent(string json, string providerEnv, string targetEnv, string eventType)
        {
            string prefix = "{\"organizationId\": \"" + SkyperConfig.OrgID + "\", \"event\": ";
            string eventData = WrapAsProducerEvent(json, providerEnv, targetEnv, eventType);
            string sufix = "}";

            // zlozenie calego eventu z czesci
            return prefix + eventData + sufix;
        }

        // Rekurencyjnie generuje JSON z obiektu
        public static string MakeJsonFromObject(Object obj, int maxDepth = 10, int currentDepth = 0)
        {
            // Once the depth limit is reached, the object is written as its quoted ToString()
            // instead of being expanded.
            if (currentDepth == maxDepth)
                return "\"" + obj.ToString() + "\"";

            List<string> o = new List<string>();

            // Only public properties are read; fields are not included.
            foreach (PropertyInfo field in obj.GetType().GetProperties())
            {
                try
                {
                    object value = field.GetValue(obj);
                    // Strings and primitive values are written as quoted text (5 becomes "5");
                    // every other value becomes a nested object one level deeper.
                    if (!field.PropertyType.IsPrimitive && !(value is string))
                    {
                        o.Add("\"" + field.Name + "\": " + MakeJsonFromObject(value, maxDepth, currentDepth + 1));
                    }
                    else
                    {
                        o.Add("\"" + field.Name + "\": \"" + value.ToString() + "\"");
                    }
                }
                catch (Exception)
                {
                    // Any exception from reading the property or from the nested call, such as a
                    // null value that is then expanded, is caught, and the property is written as
                    // the quoted ToString() of the containing object.
                    o.Add("\"" + field.Name + "\": \"" + obj.ToString() + "\"");
                }
            }

            return "{" + string.Join(",", o) + "}";
        }

        /// <summary>
        /// Has no leading comma because the text before it already ends with one. A null name gives
        /// "".
        /// </summary>
        static string GetSecondAgentData(ConversationWrapper conversationMetaData)
        {
            return "\"SecondAgentData\": {" +
                "\"Name\": \"" + conversationMetaData.Conversation.SecondAgentName + "\"" +
                "}";
        }

        /// <summary>
        /// Removes every "tel:" and "sip:" anywhere in the string, not only at the start.
        /// </summary>
        static string CleanupUserUri(string uris)
        {
            return uris.Replace("tel:", "").Replace("sip:", "");
        }

        static string CreateReferrerByUriString(ConversationWrapper conversationMetaData)
        {
            // An empty referrer list gives ", \"ReferrersByUri\": []".
            return ", \"ReferrersByUri\": [" + string.Join(",", (conversationMetaData.ReferrerByUriList.Select(referrer => "\"" + referrer + "\"")))  + "]";
        }

        static string CreateReferrerToUriString(ConversationWrapper conversationMetaData)
        {
            return ", \"ReferrersToUri\": [" + string.Join(",", (conversationMetaData.ReferrerToUriList.Select(referrer => "\"" + referrer + "\""))) + "]";
        }

        static string CreateParticipantsHistoryString(ConversationWrapper conversationMetaData)
        {
            // Each entry's time is converted to UTC and written as "yyyy-MM-dd HH:mm:ss", and the
            // action is written as its enum name.
            return ", \"ParticipantsHistory\": [ " + string.Join(",", (conversationMetaData.ParticipantsHistory.Select(participant =>
            "{{\"uri\": \"{0}\", \"timeStamp\": \"{1}\", \"action\": \"{2}\"}}".xFormat(participant.Uri, participant.TimeStamp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), participant.ParticipantHistoryRecordAction.ToString()))))
            + "]";
        }
    }


    public class AVModalityStateChange
    {

        /// <summary>
        /// Set only in the constructor, so the timestamp marks when the change object was created.
        /// </summary>
        private readonly string ts;

        public AVModalityStateChange(Microsoft.Lync.Model.Conversation.ModalityState oldState,
            Microsoft.Lync.Model.Conversation.ModalityState newState, string source, string statusCode)
        {
            this.OldState = oldState;
            this.NewState = newState;
            this.ts = SkypeUtils.HexUtcTimestamp();
            this.Source = source;
            this.StatusCode = statusCode;
        }

        /// <summary>
        /// For example "Connecting=&gt;Connected". Being a public property, it is also written out
        /// when the history list is serialized.
        /// </summary>
        public string StateChange
        {
            get
            {
                return "{0}=>{1}".xFormat(OldState.ToString(), NewState.ToString());
            }
        }

        public string StatusCode { get; set; }

        /// <summary>
        /// Unikalna sekwencja znaków w formie heksadecymalnej w formacie UTC
        /// </summary>
        public string HexUtcTimestamp
        {
            get
            {
                return ts;
            }
        }

        /// <summary>
        /// Na co wskazywał URI kontakt, w którym wystąpiła zmiana. Innymi słowy, do kogo należy kontakt, u którego wkleska zmiana.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Stan tunelu przed zmianą
        /// </summary>
        public Microsoft.Lync.Model.Conversation.ModalityState OldState { get; set; }

        /// <summary>
        /// Stan tunelu po zmianie
        /// </summary>
        public Microsoft.Lync.Model.Conversation.ModalityState NewState { get; set; }
    }

    /// <summary>
    /// Holds one entry of a conversation's participant history, which
    /// CreateParticipantsHistoryString writes out.
    /// </summary>
    public class ParticipantHistoryRecord
    {
        public string Uri;
        public DateTime TimeStamp;
        public ParticipantHistoryRecordAction ParticipantHistoryRecordAction;

        public ParticipantHistoryRecord(string uri, DateTime timeStamp, ParticipantHistoryRecordAction participantHistoryRecordAction)
        {
            this.Uri = uri;
            this.TimeStamp = timeStamp;
            this.ParticipantHistoryRecordAction = participantHistoryRecordAction;
        }
    }
}
