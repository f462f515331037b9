/*
 * Holds all conversation wrappers in one static list shared by the whole process and answers
 * lookups over it. Each search walks the top-level wrappers in list order and, for each, its inner
 * conversations one level deep. The first match wins, and null means none matched.
 */
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Extensibility;
using BraleTro;

using System.Collections.Generic;
using System.Linq;
using s4bCore.Conversations;

namespace s4bCore
{
  public class CWrapperTracker
  {
    private static readonly List<ConversationWrapper> store;

    static CWrapperTracker()
    {
      store = new List<ConversationWrapper>();
    }

    public static List<ConversationWrapper> Store
    {
      get
      {
        return store;
      }
    }

    /// <summary>
    /// Only top-level wrappers are checked here, not inner conversations.
    /// </summary>
    public static bool CheckForConversationWithTheSameParticipants(params string[] uriList)
    {
      foreach (var c in CWrapperTracker.Store)
      {
        if (MatchParticipants(c, uriList))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Every URI given must be among the participants, and extra participants are allowed. E.g.
    /// participants {a,b,c} with list {a,b} match, because the count of 2 equals the length. An
    /// empty list matches any conversation.
    /// </summary>
    private static bool MatchParticipants(ConversationWrapper conversationWrapper, string[] uriList)
    {
      int count = 0;
      foreach (var uri in uriList)
      {
        if (conversationWrapper.Conversation.ParticipantsUris.Any(p => p == uri))
          count++;
      }
      if (count == uriList.Length)
        return true;
      else
        return false;
    }

    /// <summary>
    /// A parent is tested before its inner conversations, so a parent matching the same URIs hides
    /// a matching inner one.
    /// </summary>
    public static ConversationWrapper GetConversationWithTheSameParticipants(params string[] uriList)
    {
      foreach (var c in CWrapperTracker.Store)
      {
        if (MatchParticipants(c, uriList))
          return c;
        foreach (var inner in c.InnerConversations)
        {
          if (MatchParticipants(inner, uriList))
            return inner;

        }

      }
      return null;
    }

    /// <summary>
    /// Returns the parent only when the id belongs to an inner conversation. A top-level id gives
    /// null.
    /// </summary>
    public static ConversationWrapper GetParentConversation(string pbxid)
    {
      foreach (var c in CWrapperTracker.store)
      {
        foreach (var inner in c.InnerConversations)
        {
          if (inner.PbxCallId == pbxid)
            return c;
        }
      }
      return null;
    }
    public static ConversationWrapper GetConversationWrapper(string pbxid)
    {
      foreach (var c in CWrapperTracker.store)
      {
        if (c.PbxCallId == pbxid)
          return c;
        foreach (var inner in c.InnerConversations)
        {
          if (inner.PbxCallId == pbxid)
            return inner;
        }
      }
      return null;
    }

    public static ConversationWrapper GetConversationWrapperByInnerObject(object keyObject)
    {
      foreach (var c in CWrapperTracker.store)
      {
        // The key objects are compared with object == on object, which means reference equality.
        if (c.Conversation.GetKeyObject() == keyObject)
          return c;
        foreach (var inner in c.InnerConversations)
        {
          if (inner.Conversation.GetKeyObject() == keyObject)
            return inner;
        }
      }
      return null;
    }
  }
}
