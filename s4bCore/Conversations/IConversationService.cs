/*
 * Defines the call operations and state the rest of the connector uses on one conversation, so
 * callers work through this contract rather than the Lync conversation object. GetKeyObject
 * exposes the underlying object for tracker lookups and for transfer and merge between two
 * conversations.
 */
using System.Collections.Generic;
using Microsoft.Lync.Model.Conversation;
using s4bCore.PbxClients;

namespace s4bCore.Conversations
{
    public interface IConversationService
    {
        IEnumerable<string> ParticipantsUris { get; }

        bool IsSelfMuted { get; }

        string SelfUri { get; }

        ModalityState State { get; }

        IDictionary<ConversationProperty, object> Properties { get; }

        AVModalityProxy AVModalityProxy { get; }

        string SecondAgentName { get; }

        bool Answer();

        void BlindTransfer(IPbxClient client, string telsip);

        bool CanInvoke(ModalityAction modalityAction);

        void ConsultativeTransfer(ConversationWrapper parentConversation);

        string DirectionHint();

        bool Disconnect();

        object GetKeyObject();

        List<string> GetReferrers();

        void Hold();

        void Merge(ConversationWrapper parentConversation);

        void Retrieve();

        void SelfMute();

        void SelfUnMute();

        void SetupParticipantsChangesHandlers();
    }
}
