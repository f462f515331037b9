/*
 * Records when a conversation was removed, using local time, together with the wrapper needed to
 * push its disconnect event later.
 */
using s4bCore.Conversations;
using System;

namespace s4bCore
{
    public class RemovedConversationWrapper
    {
        public DateTime RemovalTime { get; }
        public ConversationWrapper ConversationWrapper { get; }

        public RemovedConversationWrapper(ConversationWrapper conversationWrapper)
        {
            ConversationWrapper = conversationWrapper;
            RemovalTime = DateTime.Now;
        }
    }
}
