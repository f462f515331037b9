/*
 * Abstracts the softphone client that conversations run on: its identity, state, contact lookup,
 * status publishing and dialing, plus the LyncEventsProxy that receives its events.
 */
using System;
using System.Collections.Generic;
using Microsoft.Lync.Model;
using s4bCore.Conversations;

namespace s4bCore.PbxClients
{
    public interface IPbxClient
    {
        string Uri { get; }

        LyncEventsProxy LyncEventsProxy { get; }

        IEnumerable<IConversationService> Conversations { get; }

        LyncClientCapabilityTypes Capabilities { get; }

        ClientState? State { get; }

        /// <summary>
        /// Returns a function that reports whether the dial operation has completed, so callers can
        /// poll it.
        /// </summary>
        Func<bool> Dial(List<string> participants, ConversationWrapper outerWrapper = null);

        Contact GetContactByUri(string uri);

        object GetContactInformation(ContactInformationType contactInformationType);

        object GetKeyObject();

        void Reload();

        void SetStatus(List<KeyValuePair<PublishableContactInformationType, object>> status, bool fromApp);
    }
}
