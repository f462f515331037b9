// Stand-in for the Skype for Business client (its SDK, Microsoft.Lync.Model): conversations, participants and the audio modality.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BraleTro;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityState
    {
        Invalid,
        Disconnected,
        Connecting,
        Notified,
        Joining,
        Connected,
        OnHold,
        Transferring
    }

    public enum ModalityAction
    {
        Accept,
        Hold,
        Retrieve,
        Disconnect
    }

    public enum ModalityTypes
    {
        AudioVideo
    }

    public enum ModalityDisconnectReason
    {
        None
    }

    public enum TransferOptions
    {
        None
    }

    public enum ConversationState
    {
        Active,
        Terminated
    }

    public enum ConversationProperty
    {
        Id,
        LastActivityTime
    }

    public enum ParticipantProperty
    {
        DisplayName,
        Referrer
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; }
    }

    public class ConversationManager
    {
        private readonly List<Conversation> conversations = new List<Conversation>();

        public IList<Conversation> Conversations
        {
            get { lock (conversations) return conversations.ToList(); }
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        internal void Add(Conversation conversation)
        {
            lock (conversations)
                conversations.Add(conversation);
            ConversationAdded?.Invoke(this, new ConversationManagerEventArgs(conversation));
        }

        internal void Remove(Conversation conversation)
        {
            lock (conversations)
                conversations.Remove(conversation);
            ConversationRemoved?.Invoke(this, new ConversationManagerEventArgs(conversation));
        }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        internal ParticipantCollectionChangedEventArgs(Participant participant)
        {
            Participant = participant;
        }

        public Participant Participant { get; }
    }

    public class Conversation
    {
        private readonly Microsoft.Office.Uc.IConversation m_inn_Conversation;
        private readonly ConversationManager manager;

        internal Conversation(ConversationManager manager, Contact self, IEnumerable<string> uris, CallDirection direction)
        {
            this.manager = manager;
            m_inn_Conversation = new Microsoft.Office.Uc.UcConversation(direction);
            SelfParticipant = new Participant(self, true, null);
            Participants.Add(SelfParticipant);
            foreach (var uri in uris)
                Participants.Add(new Participant(new Contact(uri.StartsWith("sip:") || uri.StartsWith("tel:") ? uri : "tel:" + uri, ContactAvailability.None), false, null));
            AudioVideo = new AVModality(this);
            Modalities.Add(ModalityTypes.AudioVideo, AudioVideo);
            Properties[ConversationProperty.Id] = Guid.NewGuid().ToString();
            Properties[ConversationProperty.LastActivityTime] = DateTime.Now;
        }

        internal AVModality AudioVideo { get; }

        public IList<Participant> Participants { get; } = new List<Participant>();

        public Participant SelfParticipant { get; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();

        public IDictionary<ConversationProperty, object> Properties { get; } = new Dictionary<ConversationProperty, object>();

        public ConversationState State { get; private set; }

        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;

        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;

        public void End()
        {
            if (State == ConversationState.Terminated)
                return;
            State = ConversationState.Terminated;
            manager.Remove(this);
        }

        public IAsyncResult BeginMerge(Conversation target, ModalityTypes modalityTypes, AsyncCallback callback, object state)
        {
            return AsyncOp.Start(() =>
            {
                foreach (var farEnd in Participants.Where(p => !p.IsSelf).ToList())
                {
                    var added = new Participant(farEnd.Contact, false, SelfParticipant.Contact.Uri);
                    target.Participants.Add(added);
                    target.ParticipantAdded?.Invoke(target, new ParticipantCollectionChangedEventArgs(added));
                }
                AudioVideo.SetState(ModalityState.Disconnected);
            }, callback, state);
        }

        public void EndMerge(IAsyncResult asyncResult)
        {
        }
    }

    public class Participant
    {
        internal Participant(Contact contact, bool isSelf, string referrer)
        {
            Contact = contact;
            IsSelf = isSelf;
            Properties[ParticipantProperty.DisplayName] = contact.Uri.Substring(4).Split('@')[0];
            Properties[ParticipantProperty.Referrer] = referrer;
        }

        public Contact Contact { get; }

        public IDictionary<ParticipantProperty, object> Properties { get; } = new Dictionary<ParticipantProperty, object>();

        public bool IsSelf { get; }

        public bool IsMuted { get; private set; }

        public IAsyncResult BeginSetMute(bool mute, AsyncCallback callback, object state)
        {
            return AsyncOp.Start(() => IsMuted = mute, callback, state);
        }

        public void EndSetMute(IAsyncResult asyncResult)
        {
        }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        internal ModalityStateChangedEventArgs(ModalityState oldState, ModalityState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ModalityState OldState { get; }

        public ModalityState NewState { get; }

        public int StatusCode { get { return 0; } }
    }

    public class Modality
    {
        internal const int RingMs = 1000;
        internal const int TransferringMs = 300;

        internal Modality(Conversation conversation)
        {
            Conversation = conversation;
        }

        public ModalityState State { get; private set; } = ModalityState.Disconnected;

        public Conversation Conversation { get; }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public bool CanInvoke(ModalityAction action)
        {
            switch (action)
            {
                case ModalityAction.Accept: return State == ModalityState.Notified;
                case ModalityAction.Hold: return State == ModalityState.Connected;
                case ModalityAction.Retrieve: return State == ModalityState.OnHold;
                default: return State != ModalityState.Disconnected;
            }
        }

        public void Accept()
        {
            SetState(ModalityState.Connected);
        }

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object state)
        {
            return AsyncOp.Start(() => SetState(ModalityState.Disconnected), callback, state);
        }

        public void EndDisconnect(IAsyncResult asyncResult)
        {
        }

        public IAsyncResult BeginHold(AsyncCallback callback, object state)
        {
            return AsyncOp.Start(() => SetState(ModalityState.OnHold), callback, state);
        }

        public void EndHold(IAsyncResult asyncResult)
        {
        }

        public IAsyncResult BeginRetrieve(AsyncCallback callback, object state)
        {
            return AsyncOp.Start(() => SetState(ModalityState.Connected), callback, state);
        }

        public void EndRetrieve(IAsyncResult asyncResult)
        {
        }

        public IAsyncResult BeginConsultativeTransfer(Conversation consultConversation, TransferOptions options, AsyncCallback callback, object state)
        {
            return AsyncOp.Start(() =>
            {
                Transfer();
                consultConversation.AudioVideo.SetState(ModalityState.Disconnected);
            }, callback, state);
        }

        public void EndConsultativeTransfer(out ModalityState state, out IList<string> failedUris, IAsyncResult asyncResult)
        {
            state = State;
            failedUris = new List<string>();
        }

        internal void Transfer()
        {
            SetState(ModalityState.Transferring);
            Thread.Sleep(TransferringMs);
            SetState(ModalityState.Disconnected);
        }

        internal void SetState(ModalityState newState, ModalityState? onlyFrom = null)
        {
            lock (this)
            {
                var oldState = State;
                if (oldState == newState || (onlyFrom != null && oldState != onlyFrom))
                    return;
                State = newState;
                Conversation.Properties[ConversationProperty.LastActivityTime] = DateTime.Now;
                ModalityStateChanged?.Invoke(this, new ModalityStateChangedEventArgs(oldState, newState));
            }
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public class AVModality : Modality
    {
        internal AVModality(Conversation conversation) : base(conversation)
        {
        }

        public IAsyncResult BeginTransfer(Contact contact, TransferOptions options, AsyncCallback callback, object state)
        {
            return AsyncOp.Start(Transfer, callback, state);
        }

        public void EndTransfer(out ModalityState state, out IList<string> failedUris, IAsyncResult asyncResult)
        {
            state = State;
            failedUris = new List<string>();
        }
    }
}

namespace Microsoft.Office.Uc
{
    public interface IConversation
    {
        CallDirection Direction { get; }
    }

    internal class UcConversation : IConversation
    {
        internal UcConversation(CallDirection direction)
        {
            Direction = direction;
        }

        public CallDirection Direction { get; }
    }
}
