/*
 * Wraps one SDK conversation with the call state the API and the event reports need. That state is
 * a generated or inherited PbxCallId, who triggered the current action and at which stage, the
 * referrer lists, its consult conversations and a participant history. Actions call
 * SetRalvirexStage before acting, and AVModalityProxy reads TriggerSource and TriggerSourceStage
 * when the resulting state change arrives. Participant changes are logged and pushed as JSON at
 * once.
 */
using System.Collections.Generic;
using BraleTro;
using s4bCore.Conversations;
using System;
using System.Linq;

namespace s4bCore
{


  public class ConversationWrapper
  {
    public readonly List<string> ReferrerByUriList = new List<string>();
    public readonly List<string> ReferrerToUriList = new List<string>();
    public readonly List<ConversationWrapper> InnerConversations = new List<ConversationWrapper>();

    public IConversationService Conversation;
    public ConsultType ConsultType { get; set; }
    public string PbxCallId;
    public TriggerSource TriggerSource;
    public TriggerSourceStage TriggerSourceStage;


    public List<ParticipantHistoryRecord> ParticipantsHistory = new List<ParticipantHistoryRecord>();

    public ConversationWrapper(IConversationService c, TriggerSource source = TriggerSource.TriggerSource_Remote)
    {
      this.Conversation = c;
      this.PbxCallId = SkypeUtils.ConversationPbxCallID();
      TriggerSource = source;
      TriggerSourceStage = TriggerSourceStage.TriggerSourceStage_Init;
      ConsultType = ConsultType.Consultation;
      SetUpEventHandlers();
    }

    /// <summary>
    /// Takes over the old wrapper's TriggerSource and, unless told otherwise, its PbxCallId, so API
    /// calls using the old id find the new conversation. The stage restarts at Init, and the lists
    /// start empty.
    /// </summary>
    public ConversationWrapper(IConversationService newConversation, ConversationWrapper oldConversationWrapper, bool generateNewPbxId = false)
    {
      this.Conversation = newConversation;
      if (generateNewPbxId)
        this.PbxCallId = SkypeUtils.ConversationPbxCallID();
      else
        this.PbxCallId = oldConversationWrapper.PbxCallId;
      TriggerSource = oldConversationWrapper.TriggerSource;
      TriggerSourceStage = TriggerSourceStage.TriggerSourceStage_Init;
      ConsultType = ConsultType.Consultation;
      SetUpEventHandlers();
    }

    /// <summary>
    /// Every stage set here also marks the source Local. Until the stage changes, DetermineSource
    /// attributes matching transitions to this side.
    /// </summary>
    public void SetRalvirexStage(TriggerSourceStage stage)
    {
      TriggerSource = TriggerSource.TriggerSource_Local;
      TriggerSourceStage = stage;
    }

    public void PushDisconnectEvent()
    {
      // The old state is the current one, unless that is already Disconnected. In that case it is
      // the OldState of the last history entry. E.g. a last entry of Connected→Disconnected
      // reports Connected→Disconnected again. pushAlways is true, so Joining→Disconnected is
      // pushed as well. An empty history with a Disconnected state makes Last() throw.
      Conversation.AVModalityProxy.OnModalityStateChangedHandler(this,Conversation.State != Microsoft.Lync.Model.Conversation.ModalityState.Disconnected ? Conversation.State : Conversation.AVModalityProxy.ModalityHistory.Last().OldState, Microsoft.Lync.Model.Conversation.ModalityState.Disconnected, "0", true);

    }

    public void OnParticipantRemoved(string participantUri)
    {
      // Each participant event is timestamped in local time and appended before the whole wrapper
      // is pushed as JSON.
      ParticipantsHistory.Add(new ParticipantHistoryRecord(participantUri, DateTime.Now, ParticipantHistoryRecordAction.Removed));

      PushParticipantEvent();
    }

    public void OnParticipantAdded(string participantUri)
    {
      ParticipantsHistory.Add(new ParticipantHistoryRecord(participantUri, DateTime.Now, ParticipantHistoryRecordAction.Added));

      PushParticipantEvent();
    }

    void SetUpEventHandlers()
    {
      // Participant handlers are attached only when this setting is on, so otherwise
      // OnParticipantAdded and OnParticipantRemoved are not triggered by the conversation.
      if (SkyperConfig.ReportParticipantsChanges)
      {
        Conversation.SetupParticipantsChangesHandlers();
      }
    }


    void PushParticipantEvent()
    {
      string json = JsonMaker.ParticipantsStateChange(this);

      new GaldeTia().Push(json);
    }
  }
}
