// Stand-in for the Skype for Business client (its SDK, Microsoft.Lync.Model): starting a call, as the client's automation does.
using System;
using System.Collections.Generic;
using System.Threading;
using BraleTro;
using Microsoft.Lync.Model.Conversation;

namespace Microsoft.Lync.Model.Extensibility
{
    public enum AutomationModalities
    {
        Audio
    }

    public class ConversationWindow
    {
        internal ConversationWindow(Conversation.Conversation conversation)
        {
            Conversation = conversation;
        }

        public IntPtr Handle { get { return IntPtr.Zero; } }

        public Conversation.Conversation Conversation { get; }
    }

    public class Automation
    {
        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris, object contextData, AsyncCallback callback, object state)
        {
            var client = LyncClient.GetClient(false);
            var conversation = new Conversation.Conversation(client.ConversationManager, client.Self.Contact, participantUris, CallDirection.Outbound);

            return AsyncOp.Start(null, callback, state, new ConversationWindow(conversation), () =>
            {
                client.ConversationManager.Add(conversation);
                conversation.AudioVideo.SetState(ModalityState.Connecting);
                Thread.Sleep(Modality.RingMs);
                conversation.AudioVideo.SetState(ModalityState.Connected, ModalityState.Connecting);
            });
        }

        public ConversationWindow EndStartConversation(IAsyncResult asyncResult)
        {
            return (ConversationWindow)((AsyncOp)asyncResult).Value;
        }
    }
}
