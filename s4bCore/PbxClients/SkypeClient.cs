/*
 * Implements IPbxClient on top of the running Lync client. Reload attaches to the client, creates
 * a fresh LyncEventsProxy and subscribes to conversation and self-contact events, so it must run
 * before any member other than State is used. Dialing goes through the automation API, and its
 * callback wraps the resulting conversation and stores it in CWrapperTracker. The
 * ConversationAdded handler wraps only conversations not already tracked. Status publishes
 * requested by the app suppress availability events for half a second afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using BraleTro;
using Microsoft.Lync.Model.Extensibility;
using s4bCore.Conversations;

namespace s4bCore.PbxClients
{
    [ExcludeFromCodeCoverage]
    public class SkypeClient : IPbxClient
    {
        private LyncClient client;
        /// <summary>
        /// Time of the last status publish requested by the app; it stays DateTime.MinValue until
        /// then, so no event is suppressed at start.
        /// </summary>
        private DateTime lastStatusSetDate;
        private const int SW_HIDE = 0;


        [DllImport("User32", EntryPoint = "ShowWindow")]
        static extern int ShowWindow(int hwnd, int nCmdShow);

        public SkypeClient()
        {

        }

        public void Reload()
        {
            this.client = LyncClient.GetClient(false);
            // A new proxy brings a new removed-conversation buffer and cleanup task on every
            // Reload.
            this.LyncEventsProxy = new LyncEventsProxy();

            this.client.ConversationManager.ConversationAdded += OnConversationAdded;
            this.client.ConversationManager.ConversationRemoved += OnConversationRemoved;
            this.client.Self.Contact.ContactInformationChanged += ContactInformationChanged;
        }


        public void ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            // Events within 500 ms of an app-requested status set are ignored. Example: SetStatus
            // with fromApp at time t, then a change event at t+300 ms is dropped, while one at
            // t+600 ms is forwarded.
            if ((DateTime.Now - this.lastStatusSetDate).TotalMilliseconds < 500)
                return;

            // Only availability changes are forwarded; other contact information changes are
            // ignored.
            if (e.ChangedContactInformation.Any(info => info == ContactInformationType.Availability))
                LyncEventsProxy.AvailabilityChanged((ContactAvailability)this.GetContactInformation(ContactInformationType.Availability));
        }

        public object GetKeyObject()
        {
            return this.client;
        }
        public string Uri => client.Uri;
        public LyncEventsProxy LyncEventsProxy { get; private set; }

        public IEnumerable<IConversationService> Conversations
        {
            // Only conversations that already have a tracked wrapper are listed; untracked ones
            // are filtered out.
            get { return client.ConversationManager.Conversations.Select(c => CWrapperTracker.GetConversationWrapperByInnerObject(c)?.Conversation).Where(c => c != null); }
        }

        public LyncClientCapabilityTypes Capabilities
        {
            get { return client.Capabilities; }
        }

        public ClientState? State
        {
            // Null until Reload has assigned the client.
            get { return this.client?.State; }
        }

        public void SetStatus(List<KeyValuePair<PublishableContactInformationType, object>> status, bool fromApp)
        {
            // Only app-originated requests open the suppression window checked in
            // ContactInformationChanged.
            if (fromApp)
                this.lastStatusSetDate = DateTime.Now;

            client.Self.BeginPublishContactInformation(status, ar =>
            {
                client.Self.EndPublishContactInformation(ar);
            }, null);
        }

        public object GetContactInformation(ContactInformationType contactInformationType)
        {
            // Returns Offline, whatever type was requested, when the self contact is not
            // available.
            if (client.Self.Contact == null)
                return ContactAvailability.Offline;

            return this.client.Self.Contact.GetContactInformation(contactInformationType);
        }

        public Contact GetContactByUri(string uri)
            {
            return this.client.ContactManager.GetContactByUri(uri);
        }

        public Func<bool> Dial(List<string> participants, ConversationWrapper outerWrapper = null)
        {
            var automation = LyncClient.GetAutomation();
            bool operationFinished = false;

            // Runs in the automation callback: it ends the start, optionally hides the window,
            // waits up to 8 seconds for the window's conversation, then wraps and registers it
            // before flagging completion.
            AsyncCallback del = ar =>
            {
                var conversationWindow = automation.EndStartConversation(ar);

                if (SkyperConfig.HideSkypeUI)
                    ShowWindow(conversationWindow.Handle.ToInt32(), SW_HIDE);

                StateWait.WaitForStateChange(() => conversationWindow.Conversation != null);
                
                // Without an outer wrapper the call becomes a new Connector-triggered
                // conversation; with one it becomes a consultation call added to the outer
                // wrapper's inner conversations, and it is stored in the tracker in both cases.
                if (outerWrapper == null)
                {
                    var newConversation = new ConversationWrapper( new SkypeConversation(conversationWindow.Conversation) , TriggerSource.Connector);
                    newConversation.TriggerSourceStage = TriggerSourceStage.Done;
                    CWrapperTracker.Store.Add(newConversation);
                }
                else
                {
                    var consultConversation = new ConversationWrapper( new SkypeConversation (conversationWindow.Conversation), outerWrapper, true);
                    consultConversation.SetRalvirexStage(TriggerSourceStage.Done);
                    outerWrapper.InnerConversations.Add(consultConversation);
                    CWrapperTracker.Store.Add(consultConversation);
                }

                // Set last, so the returned function reports true only after the wrapper is
                // stored.
                operationFinished = true;
            };

            automation.BeginStartConversation(AutomationModalities.Audio, participants, null, del,null);
            // The closure captures the local flag, which lets the caller poll for completion, for
            // example with StateWait.
            return () => operationFinished;
        }

        private void OnConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            this.LyncEventsProxy.ConversationRemovedHandler(e.Conversation);
        }

        private void OnConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            // A conversation already tracked, such as one registered by Dial, is only logged;
            // otherwise it is wrapped as a new PBX-triggered conversation.
            var foundWrapper = CWrapperTracker.GetConversationWrapperByInnerObject(e.Conversation);
            if (foundWrapper != null)
            {
                this.LyncEventsProxy.CreatedConversationAddedHandler(foundWrapper);
                return;
            }
            
            this.LyncEventsProxy.ConversationAddedHandler( new SkypeConversation(e.Conversation) );
        }
    }
}
