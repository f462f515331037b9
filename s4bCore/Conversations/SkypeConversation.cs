/*
 * Adapts one Lync conversation to IConversationService and drives its audio/video modality for
 * answer, hold, transfer, merge, mute and disconnect. Most actions go through the client's
 * Begin/End asynchronous calls, each completed in its callback. Modality state changes are
 * recorded in an AVModalityProxy, which DirectionHint also uses as a last resort. Participant and
 * state events are forwarded to the ConversationWrapper that CWrapperTracker holds for the same
 * inner conversation. State changes are wired in the constructor, but participant events only once
 * SetupParticipantsChangesHandlers is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using BraleTro;
using s4bCore.PbxClients;

namespace s4bCore.Conversations
{
    [ExcludeFromCodeCoverage]
    public class SkypeConversation: IConversationService
    {
        /// <summary>
        /// The wrapped Lync conversation; it is also the key returned by GetKeyObject and used for
        /// every tracker lookup.
        /// </summary>
        private readonly Conversation conversation;

        public AVModalityProxy AVModalityProxy { get; }

        /// <summary>
        /// Snapshot of participant URIs taken after each handled modality state change, which
        /// DidWarmTransferOccured compares against the current list.
        /// </summary>
        private string[] previousParticipantsUris = new string[0];
        /// <summary>
        /// Last defined direction seen, kept so that later DirectionHint calls can still answer
        /// once the inner value reads Not_Defined.
        /// </summary>
        private CallDirection previousDirection = CallDirection.Not_Defined;

        public SkypeConversation(Conversation conversation)
        {
            this.conversation = conversation;
            this.AVModalityProxy = new AVModalityProxy();

            // Subscribing in the constructor means every state change after construction reaches
            // the proxy history.
            this.conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += OnModalityStateChanged;
        }

        public IEnumerable<string> ParticipantsUris
        {
            get { return this.conversation.Participants.Select(p => p.Contact.Uri); }
        }

        public string SecondAgentName
        {
            get
            {
                // The first participant whose URI differs from the self URI is taken; when only
                // the local user is present the result is an empty string.
                Participant secondAgent = conversation.Participants.FirstOrDefault(p =>  p.Contact.Uri != this.SelfUri);

                return   secondAgent == null
                        ? string.Empty 
                        : (string)secondAgent.Properties[ParticipantProperty.DisplayName];
            }
        }

        public bool IsSelfMuted
        {
            get { return conversation.SelfParticipant.IsMuted; }
        }

        public string SelfUri
        {
            get { return this.conversation.SelfParticipant.Contact.Uri; }
        }

        public ModalityState State
        {
            get { return conversation.Modalities[ModalityTypes.AudioVideo].State; }
        }

        public IDictionary<ConversationProperty, object> Properties
        {
            get { return conversation.Properties; }
        }

        public void SetupParticipantsChangesHandlers()
        {
            // Each call adds another subscription, so calling this twice would forward every add
            // and remove twice.
            this.conversation.ParticipantAdded += this.OnParticipantAdded;
            this.conversation.ParticipantRemoved += this.OnParticipantRemoved;
        }

        public List<string> GetReferrers()
        {
            var referrerUris = new List<string>();

            foreach (var participant in conversation.Participants)
            {
                // Participants with no referrer, and the local user, are skipped, so the list
                // holds only remote referrer URIs and is empty when none were referred.
                if (participant.Properties[ParticipantProperty.Referrer] == null || participant.IsSelf)
                    continue;

                referrerUris.Add(participant.Properties[ParticipantProperty.Referrer].ToString());
            }

            return referrerUris;
        }

        /// <summary>
        /// Resolves the direction by falling back in order: the inner conversation's value, the
        /// last remembered value, the direction found in the modality history, then Outbound. For
        /// example, if the inner value is Not_Defined but an earlier call saw Inbound, Inbound is
        /// returned without consulting the history.
        /// </summary>
        public string DirectionHint()
        {
            const string INN_CONV = "m_inn_Conversation";
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;

            var convType = typeof(Conversation);
            // Reads the non-public field named by INN_CONV through reflection to reach the inner
            // conversation object whose Direction is read below.
            FieldInfo fieldInfo = convType.GetField(INN_CONV, bindingFlags);

            var inner = fieldInfo.GetValue(conversation) as Microsoft.Office.Uc.IConversation;
            var direction = inner.Direction;

            // A defined value also refreshes the remembered direction for later calls.
            if (direction != CallDirection.Not_Defined)
                this.previousDirection = direction;
            else if(this.previousDirection != CallDirection.Not_Defined)
            {
                direction = previousDirection;
            }
            else
            {
                var avModalityDirection = this.AVModalityProxy.GetDirectionFromHistory();
                if (avModalityDirection != CallDirection.Not_Defined)
                    direction = avModalityDirection;
                else
                {
                    AppLogger.Error("Call have no direction defaulting to outbound");
                    direction = CallDirection.Outbound;
                }
            }

            return direction.ToString();
        }

        public bool Disconnect()
        {
            // Returns false without acting when the modality does not allow disconnecting; true
            // only means the asynchronous disconnect was started.
            if (conversation.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Disconnect))
            {
                var modality = conversation.Modalities[ModalityTypes.AudioVideo];
                modality.BeginDisconnect(
                    ModalityDisconnectReason.None,
                    asyncResult => { modality.EndDisconnect(asyncResult); },
                    null);
                return true;
            }

            return false;
        }

        public bool Answer()
        {
            // Accept is called synchronously, and only when the modality currently allows it.
            if (conversation.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Accept))
            {
                conversation.Modalities[ModalityTypes.AudioVideo].Accept();
                return true;
            }

            return false;
        }

        public object GetKeyObject()
        {
            return conversation;
        }

        public bool CanInvoke(ModalityAction modalityAction)
        {
            return conversation.Modalities[ModalityTypes.AudioVideo].CanInvoke(modalityAction);
        }

        public void Hold()

        {
            // Unlike Answer and Disconnect, no CanInvoke check is made before starting the hold or
            // the retrieve below.
            var modality = this.conversation.Modalities[ModalityTypes.AudioVideo];
            modality.BeginHold(asyncResult => { modality.EndHold(asyncResult); }, null);
        }

        public void Retrieve()
        {
            var modality = this.conversation.Modalities[ModalityTypes.AudioVideo];
            modality.BeginRetrieve(asyncResult => { modality.EndRetrieve(asyncResult); }, null);
        }

        public void BlindTransfer(IPbxClient client, string telsip)
        {
            // The target is resolved to a contact through the PBX client, and the transfer is
            // started on this conversation's AV modality; the state and failed URIs from
            // EndTransfer are discarded.
            Contact contact = client.GetContactByUri(telsip);
            var avm = this.conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

            avm.BeginTransfer(contact, TransferOptions.None,
            asyncResult =>
            {
                ModalityState state;
                IList<string> failedURIs;
                avm.EndTransfer(out state, out failedURIs, asyncResult);
            }, null);
        }

        public void ConsultativeTransfer(ConversationWrapper parentConversation)
        {
            // The transfer runs on the parent call's modality with this conversation as the
            // consultation target, so the parent's key object must be a Lync Conversation or the
            // cast throws.
            var parentModality = ((Conversation)parentConversation.Conversation.GetKeyObject()).Modalities[ModalityTypes.AudioVideo];
            parentModality.BeginConsultativeTransfer(this.conversation, TransferOptions.None,
            asyncResult =>
            {
                ModalityState state;
                IList<string> failedURIs;
                parentModality.EndConsultativeTransfer(out state, out failedURIs, asyncResult);
            }, null);
        }

        public void Merge(ConversationWrapper parentConversation)
        {
            // This conversation is merged with the parent's inner conversation for the audio/video
            // modality only.
            this.conversation.BeginMerge((Conversation) parentConversation.Conversation.GetKeyObject(), ModalityTypes.AudioVideo,
                asyncResult => { this.conversation.EndMerge(asyncResult); }, null);
        }

       

        public void SelfMute()
        {
            this.conversation.SelfParticipant.BeginSetMute(true, asyncResult =>
            {
                this.conversation.SelfParticipant.EndSetMute(asyncResult);
            }, null);
        }

        public void SelfUnMute()
        {
            this.conversation.SelfParticipant.BeginSetMute(false, asyncResult =>
            {
                this.conversation.SelfParticipant.EndSetMute(asyncResult);
            }, null);
        }

        // EVENTS
        private void OnParticipantRemoved(object sender, ParticipantCollectionChangedEventArgs e)
        {
            // Forwards the removed participant's URI to the wrapper tracked for this conversation.
            CWrapperTracker.GetConversationWrapperByInnerObject(conversation).OnParticipantRemoved(e.Participant.Contact.Uri);
        }

        private void OnParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            CWrapperTracker.GetConversationWrapperByInnerObject(conversation).OnParticipantAdded(e.Participant.Contact.Uri);
        }

        private void OnModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            var senderModality = (AVModality)sender;
            var conversationWrapper = CWrapperTracker.GetConversationWrapperByInnerObject(this.conversation);


            // Only the OnHold to Disconnected step during the Transfering stage is swallowed; the
            // same step at any other stage is processed normally.
            if (conversationWrapper != null 
                && conversationWrapper.TriggerSourceStage == TriggerSourceStage.Transfering
                && e.OldState == ModalityState.OnHold
                && e.NewState == ModalityState.Disconnected)
            // Skype bug - merge sometimes puts conversation to Held->Disconnected->Connected 
            //  - lets not send Disconnected event or end the conversation
            {
                AppLogger.Message("Skype bug - merge sometimes puts conversation to Held->Disconnected->Connected - lets not send Disconnected event or end the conversation");
                return;
            }

            // The change reaches the proxy before the conversation is ended below.
            this.AVModalityProxy.OnModalityStateChangedHandlerByKeyObject(senderModality.Conversation, e.OldState, e.NewState, e.StatusCode.ToString(), false);


            // A disconnected modality ends the whole conversation unless it is already terminated;
            // failures from End are logged rather than propagated, so the snapshot below still
            // runs.
            if (e.NewState == ModalityState.Disconnected && senderModality.Conversation.State != ConversationState.Terminated)
            {
                try
                {
                    senderModality.Conversation.End();
                }
                catch (Exception ex)
                {
                    AppLogger.Message(ex.Message, false, ConsoleColor.White);
                }
            }

            // Taken after each handled change, including disconnects, so the next change compares
            // against the participants seen at this one.
            this.previousParticipantsUris = this.ParticipantsUris.ToArray();
        }

        private bool DidWarmTransferOccured(ModalityStateChangedEventArgs e)
        {
            // True for a two-party inbound call moving from Notified to Connected when at least
            // one current participant was absent from the last snapshot. Example: previous {a, b}
            // and current {a, c} gives true; current {a, b} gives false.
            return this.ParticipantsUris.Count() == 2
                && this.DirectionHint() == CallDirection.Inbound.ToString()
                && e.OldState == ModalityState.Notified
                && e.NewState == ModalityState.Connected
                && ParticipantsUris.All(current => previousParticipantsUris.Contains(current)) == false;
        }

    }
}
