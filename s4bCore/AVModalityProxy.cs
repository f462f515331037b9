/*
 * Records the audio/video modality state changes of one conversation and reports each one. A
 * change arrives with its wrapper, or with the SDK key object, which is resolved through
 * CWrapperTracker. The handler then chooses who triggered the change, merges the referrers,
 * appends the change to the history and pushes JSON built from the change and the whole history.
 */
using Microsoft.Lync.Model.Conversation;
using BraleTro;
using System.Collections.Generic;
using System.Linq;
using System;

namespace s4bCore
{
  public class AVModalityProxy
  {
    /// <summary>
    /// Only ever appended to. Its first entry decides GetDirectionFromHistory, and
    /// ConversationWrapper.PushDisconnectEvent reads its last entry.
    /// </summary>
    readonly List<AVModalityStateChange> modalityHistory = new List<AVModalityStateChange>();

    public void CleanupOnRemove()
    { 
      Console.WriteLine("\tCleanupOnRemove");
    }

    public List<AVModalityStateChange> ModalityHistory
    {
      get
      {
        return modalityHistory;
      }
    }

    public void OnModalityStateChangedHandler(ConversationWrapper cWrapper, ModalityState oldState, ModalityState newState, string statusCode,bool pushAlways)
    {
      string source = DetermineSource(cWrapper, oldState, newState).ToString();
      FillConversationMetaDataReferrer(cWrapper);

      AVModalityStateChange avModStateChange = new AVModalityStateChange(oldState, newState, source, statusCode);
      modalityHistory.Add(avModStateChange);

      // The JSON is built after the add, so its history already holds this change. ConsultType is
      // reset only afterwards, so the JSON still sees the previous value.
      string json = JsonMaker.ModalityStateChange(avModStateChange, cWrapper, modalityHistory);
      cWrapper.ConsultType = ConsultType.Consultation;

      // Pushes unless pushAlways is false and the change is Joining to Disconnected. With
      // pushAlways false, Joining→Disconnected is recorded but not pushed, while
      // Connected→Disconnected is pushed.
      if(pushAlways ||( oldState != ModalityState.Joining || newState != ModalityState.Disconnected))
        new GaldeTia().Push(json);
      Console.WriteLine($"\t--- stateChange: {avModStateChange.StateChange} ---");
    }

    public void OnModalityStateChangedHandlerByKeyObject(object keyObject, ModalityState oldState, ModalityState newState, string statusCode, bool pushAlways)
    {
      ConversationWrapper cWrapper = CWrapperTracker.GetConversationWrapperByInnerObject(keyObject);
      OnModalityStateChangedHandler(cWrapper, oldState, newState, statusCode,pushAlways);
    }

    public CallDirection GetDirectionFromHistory()
    {
      if (modalityHistory.Count > 0)
      {
        AVModalityStateChange avModStateChange = this.modalityHistory[0];
        // Only the first recorded change counts: "Disconnected=>Connecting" means outgoing, any
        // other first change means incoming, and an empty history means unknown.
        return avModStateChange.StateChange == "Disconnected=>Connecting" ? CallDirection.Outgoing : CallDirection.Incoming;
      }
      else
      {
        return CallDirection.Unknown;
      }
    }

    private void FillConversationMetaDataReferrer(ConversationWrapper cWrapper)
    {
      foreach (string parUri in cWrapper.Conversation.GetReferrers())
      {
        if (!cWrapper.ReferrerByUriList.Contains(parUri))
          cWrapper.ReferrerByUriList.Add(parUri);
      }
    }

    /// <summary>
    /// The wrapper's own TriggerSource is returned only when its stage matches the transition;
    /// otherwise the change counts as remote. E.g. stage Hold with a move to OnHold returns the
    /// wrapper's source, which is Local after SetRalvirexStage, but the same stage with
    /// Connected→Disconnected returns Remote. Hangup matches any transition, and
    /// Disconnected→Notified or Joining matches at any stage.
    /// </summary>
    private TriggerSource DetermineSource(ConversationWrapper cWrapper, ModalityState oldState, ModalityState newState)
    {
      if (cWrapper.TriggerSourceStage == TriggerSourceStage.TriggerSourceStage_Hangup)
        return cWrapper.TriggerSource;
      if (oldState == ModalityState.Disconnected && (newState == ModalityState.Notified || newState == ModalityState.Joining))
        return cWrapper.TriggerSource;
      if (cWrapper.TriggerSourceStage == TriggerSourceStage.TriggerSourceStage_Pick_Up &&  oldState == ModalityState.Notified && newState == ModalityState.Connected)
        return cWrapper.TriggerSource;
      if (cWrapper.TriggerSourceStage == TriggerSourceStage.TriggerSourceStage_Hold && newState == ModalityState.OnHold)
        return cWrapper.TriggerSource;
      if (cWrapper.TriggerSourceStage == TriggerSourceStage.TriggerSourceStage_Resume && oldState == ModalityState.OnHold)
        return cWrapper.TriggerSource;
      if (cWrapper.TriggerSourceStage == TriggerSourceStage.TriggerSourceStage_BlindTransfer && oldState == ModalityState.OnHold)
        return cWrapper.TriggerSource;
      return TriggerSource.TriggerSource_Remote;
    }

  }
}
