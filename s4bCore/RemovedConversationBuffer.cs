using s4bCore.Conversations;
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTro;

namespace s4bCore
{
    /**
     * Buffer for deleted calls. Calls are added when Disconnect event occures and removed after defined period of time.
     * This buffer is neccessary to avoid sending disconnect events when missing participant is re-added immediately. This situation happens
     * when SfB want to show historical call participants. SfB remove participant and re-add it immediately, in order not to send disconnect event,
     * we create removed call buffer.
     */
    public class RemovedConversationBuffer : ICyclicCleanup
    {
        private List<RemovedConversationWrapper> store = new List<RemovedConversationWrapper>();
        private object lockObject = new object();

        /// <summary>
        /// Returns the first buffered conversation, in insertion order, whose participants include
        /// every participant of the given conversation, or null if none does. The match is a subset
        /// test, so an empty participant list matches the first entry.
        /// </summary>
        public RemovedConversationWrapper GetRenewedConversationIfItExist(IConversationService conversation)
        {
            var newParticipants = conversation.ParticipantsUris;


            lock (lockObject)
            {
                foreach (var removedConversation in store)
                {
                    var matchingCount = 0;
                    foreach (var uri in newParticipants)
                    {
                        if (removedConversation.ConversationWrapper.Conversation.ParticipantsUris.Any(p => p == uri))
                            matchingCount++;
                    }

                    // A duplicate URI in the new list is counted once per occurrence, and it still
                    // matches.
                    if (matchingCount == newParticipants.Count())
                    {
                        return removedConversation;
                    }
                }
            }

            return null;
        }

        public RemovedConversationWrapper GetConversationByOldPbx(string oldPbx)
        {
            lock (lockObject)
            {
                foreach (var removedConversation in store)
                {
                    if (removedConversation.ConversationWrapper.PbxCallId == oldPbx)
                        return removedConversation;
                }
            }

            return null;
        }

        public Boolean CheckIfPbxIsInBuffer(string pbx)
        {
            lock (lockObject)
            {
                return store.Exists(cw => cw.ConversationWrapper.PbxCallId == pbx);
            }
        }

        public void Add(RemovedConversationWrapper removedConversationWrapper)
        {
            lock (lockObject)
            {
                store.Add(removedConversationWrapper);
            }
        }

        public void CyclicCleanup()
        {
            lock (lockObject)
            {
                // ToArray takes a snapshot so that entries can be removed from the list without
                // changing the sequence being enumerated. With a limit of 2000 ms, an entry
                // removed at time t is disconnected on the first cleanup after t + 2000 ms.
                var conversationsListToBeRemoved = store.Where(removedConversation => (DateTime.Now - removedConversation.RemovalTime).TotalMilliseconds > SkyperConfig.TimeBetweenDisconnectedCallsWiththeSamePbxMs).ToArray();

                foreach (var removedConversation in conversationsListToBeRemoved)
                {
                    // The disconnect is sent only once the entry has stayed in the buffer past the
                    // limit.
                    removedConversation.ConversationWrapper.PushDisconnectEvent();
                    store.Remove(removedConversation);
                }
            }
        }

    }

}
