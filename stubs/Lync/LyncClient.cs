// Stand-in for the Skype for Business client (its SDK, Microsoft.Lync.Model), written from this project's callers.
// One user is signed in; its SIP URI is the environment variable S4B_USER_URI. A line "ring <uri>" on standard input is an incoming call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid,
        SignedOut,
        SignedIn
    }

    public enum LyncClientCapabilityTypes
    {
        None,
        CanConversation
    }

    public enum ContactAvailability
    {
        None,
        Free,
        FreeIdle,
        Busy,
        BusyIdle,
        DoNotDisturb,
        TemporarilyAway,
        Away,
        Offline
    }

    public enum ContactInformationType
    {
        Availability
    }

    public enum PublishableContactInformationType
    {
        Availability
    }

    public class LyncClient
    {
        private static readonly object lockObject = new object();
        private static LyncClient client;
        private static readonly Automation automation = new Automation();

        private LyncClient(string uri)
        {
            Uri = uri;
            Self = new Self(new Contact(uri, ContactAvailability.Free));
            ConversationManager = new ConversationManager();
            ContactManager = new ContactManager();
        }

        public static LyncClient GetClient(bool sideBySide)
        {
            lock (lockObject)
            {
                if (client == null)
                {
                    client = new LyncClient(Environment.GetEnvironmentVariable("S4B_USER_URI") ?? "sip:agent@localhost");
                    new Thread(client.ReadConsole) { IsBackground = true }.Start();
                }
                return client;
            }
        }

        public static Automation GetAutomation()
        {
            return automation;
        }

        public string Uri { get; }

        public ClientState State { get { return ClientState.SignedIn; } }

        public LyncClientCapabilityTypes Capabilities { get { return LyncClientCapabilityTypes.CanConversation; } }

        public Self Self { get; }

        public ConversationManager ConversationManager { get; }

        public ContactManager ContactManager { get; }

        public Conversation.Conversation Ring(string callerUri)
        {
            var conversation = new Conversation.Conversation(ConversationManager, Self.Contact, new[] { callerUri }, BraleTro.CallDirection.Inbound);
            ConversationManager.Add(conversation);
            conversation.AudioVideo.SetState(ModalityState.Notified);
            return conversation;
        }

        private void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("ring "))
                    Ring(line.Substring(5).Trim());
            }
        }
    }

    public class Self
    {
        internal Self(Contact contact)
        {
            Contact = contact;
        }

        public Contact Contact { get; }

        public IAsyncResult BeginPublishContactInformation(IEnumerable<KeyValuePair<PublishableContactInformationType, object>> information, AsyncCallback callback, object state)
        {
            var availability = (ContactAvailability)information.First(i => i.Key == PublishableContactInformationType.Availability).Value;
            if (!Enum.IsDefined(typeof(ContactAvailability), availability))
                throw new ArgumentException("Availability is not valid: " + availability);

            return AsyncOp.Start(() => Contact.SetAvailability(availability), callback, state);
        }

        public void EndPublishContactInformation(IAsyncResult asyncResult)
        {
        }
    }

    public class Contact
    {
        private ContactAvailability availability;

        internal Contact(string uri, ContactAvailability availability)
        {
            Uri = uri;
            this.availability = availability;
        }

        public string Uri { get; }

        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;

        public object GetContactInformation(ContactInformationType contactInformationType)
        {
            return availability;
        }

        internal void SetAvailability(ContactAvailability newAvailability)
        {
            availability = newAvailability;
            ContactInformationChanged?.Invoke(this, new ContactInformationChangedEventArgs(ContactInformationType.Availability));
        }
    }

    public class ContactInformationChangedEventArgs : EventArgs
    {
        internal ContactInformationChangedEventArgs(params ContactInformationType[] changed)
        {
            ChangedContactInformation = changed;
        }

        public IEnumerable<ContactInformationType> ChangedContactInformation { get; }
    }

    public class ContactManager
    {
        public Contact GetContactByUri(string uri)
        {
            return new Contact(uri, ContactAvailability.None);
        }
    }

    internal class AsyncOp : IAsyncResult
    {
        private AsyncOp(object state, object value)
        {
            AsyncState = state;
            Value = value;
        }

        public object AsyncState { get; }

        public object Value { get; }

        public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);

        public bool CompletedSynchronously { get { return false; } }

        public bool IsCompleted { get { return true; } }

        // Like the client: the work, then the caller's callback, then what follows it, on a thread of the client's own.
        internal static IAsyncResult Start(Action work, AsyncCallback callback, object state, object value = null, Action then = null)
        {
            var op = new AsyncOp(state, value);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                work?.Invoke();
                callback?.Invoke(op);
                then?.Invoke();
            });
            return op;
        }
    }
}
