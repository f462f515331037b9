/*
 * Receives conversation and availability events from the PBX client and keeps CWrapperTracker in
 * step: new conversations get a wrapper, and removed ones lose theirs. Conversations that end
 * abnormally are parked in a buffer that a background cleanup task purges. Callers can then check
 * whether a PBX call ID may belong to a call being renewed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using BraleTro;
using s4bCore.Conversations;

namespace s4bCore
{
    public class LyncEventsProxy
    {
        private readonly RemovedConversationBuffer removedConversationBuffer = new RemovedConversationBuffer();

        private readonly CleanupTask cleanupTask = new CleanupTask();

        /// <summary>
        /// Public map from conversation service to an ID string; it is created in the constructor
        /// and not filled by this class.
        /// </summary>
        public readonly Dictionary<IConversationService, string> ConversationIDs = null;


        public LyncEventsProxy()
        {
            this.ConversationIDs = new Dictionary<IConversationService, string>();
            // The buffer is registered before the task starts, so the first cleanup cycle already
            // covers it.
            this.cleanupTask.AddObjectToCleanup(removedConversationBuffer);
            this.cleanupTask.Start();
        }

        public bool CheckIfPbxMightBeingRenewed(string pbx)
        {
            return this.removedConversationBuffer.CheckIfPbxIsInBuffer(pbx);
        }

        public RemovedConversationWrapper GetConversationByOldPbx(string oldPbx)
        {
            return this.removedConversationBuffer.GetConversationByOldPbx(oldPbx);
        }
        
        public void ConversationAddedHandler(IConversationService skypeConversation)
        {
            // Conversations arriving here have no wrapper yet, so they are tagged as PBX-triggered
            // before being stored.
            var outerWrapper = new ConversationWrapper(skypeConversation, TriggerSource.Pbx);
            CWrapperTracker.Store.Add(outerWrapper);

            CreatedConversationAddedHandler(outerWrapper);
        }

        public void AvailabilityChanged(ContactAvailability availability)
        {
            var data = JsonMaker.StatusChange(availability.ToString());

            new GaldeTia().Push(data);
            Console.WriteLine("\t--- statusChange: {0} ---".xFormat(availability.ToString()));
        }

        public void ConversationRemovedHandler(object innerObject)
        {
            // Unknown conversations are ignored, so a second removal of the same conversation does
            // nothing.
            var foundWrapper = CWrapperTracker.GetConversationWrapperByInnerObject(innerObject);
            if (foundWrapper == null)
                return;

            CWrapperTracker.Store.Remove(foundWrapper);

            Console.WriteLine("\t=== OnConversationRemoved:\n\t\t{0} ====".xFormat(foundWrapper.PbxCallId));

            var rawHistoryItem = foundWrapper.Conversation.AVModalityProxy.ModalityHistory.Last();

            // Buffered unless the call ended normally. A Connected to Disconnected last step is
            // dropped, an OnHold to Disconnected last step is also dropped, while Connecting to
            // Disconnected, or any last step not ending in Disconnected, is kept.
            if (rawHistoryItem.OldState == ModalityState.Connecting || rawHistoryItem.NewState != ModalityState.Disconnected)
                this.removedConversationBuffer.Add(new RemovedConversationWrapper(foundWrapper));
        }

        public void CreatedConversationAddedHandler(ConversationWrapper existingConversation)
        {
            Console.WriteLine("\t=== OnConversationAdded:\n\t\t{0} ===".xFormat(existingConversation.PbxCallId));
        }
    }
}
