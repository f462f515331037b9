/*
 * Carries out REST call-control actions against tracked Lync conversations. Most actions check
 * their parameters in ExeBox.ParamsBag and find the wrapper by its x-ralvirex-pbx-call-id through
 * CWrapperTracker. Before invoking the SDK action they tag the wrapper with SetRalvirexStage, so
 * that AVModalityProxy attributes the resulting state change to the local side. They then poll
 * StateWait.WaitForStateChange for the expected state and write the outcome through ExeBox's
 * SetReturnBuff methods. A parameter failure returns false once VerifyParameters has already
 * written a 400 reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BraleTro;

namespace s4bCore
{
    public class ApiOps : ITelephonyOps
    {
        /// <summary>
        /// Set once, to the UTC construction time, by the constructor.
        /// </summary>
        public readonly DateTime? StartDTS;
        public RestApiExeBox ExeBox;

        public ApiOps(RestApiExeBox box)
        {
            ExeBox = box;
            StartDTS = DateTime.UtcNow;
        }

        /// <summary>
        /// The phone number goes to Dial unchanged and is not passed through TelSipFromExt. Dial
        /// adds "tel:" only for its duplicate check.
        /// </summary>
        public bool __act_dial()
        {
            if (!VerifyParameters("phoneNumber"))
                return false;
            var tel = ExeBox.ParamsBag["phoneNumber"];
            return Dial(tel);
        }

        /// <summary>
        /// If the id is not tracked, the older conversation registered under it is looked up. The
        /// code then waits for a tracked conversation with the same participants and uses that one.
        /// The Disconnected change is tagged as a local hangup.
        /// </summary>
        public bool __act_hangup()
        {
            if(!VerifyParameters("x-ralvirex-pbx-call-id"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            var cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
            {
                var oldConversation = ExeBox.PbxClient.LyncEventsProxy.GetConversationByOldPbx(pbx);
                if (oldConversation == null)
                    return ReturnPbxNotFound(pbx);
                // The wait's result is ignored. The lookup is repeated on the next line, and if
                // the wait timed out, the null check below returns not-found.
                StateWait.WaitForStateChange(() => CWrapperTracker.GetConversationWithTheSameParticipants(oldConversation.ConversationWrapper.Conversation.ParticipantsUris.ToArray()) != null);
                cWrapper = CWrapperTracker.GetConversationWithTheSameParticipants(oldConversation.ConversationWrapper.Conversation.ParticipantsUris.ToArray());
            }
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            // Set before Disconnect, so the Hangup stage is already in place when the state change
            // event arrives.
            cWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_Hangup);
            cWrapper.Conversation.Disconnect();
            if(StateWait.WaitForStateChange(() => cWrapper.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.Disconnected))
                return ExeBox.SetReturnBuffSuccess();

            return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);
        }

        /// <summary>
        /// Uses the same lookup fallback as hangup. The Pick_Up stage makes DetermineSource report
        /// the Notified→Connected change as local.
        /// </summary>
        public bool __act_answer()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            var cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
            {
                var oldConversation = ExeBox.PbxClient.LyncEventsProxy.GetConversationByOldPbx(pbx);
                if (oldConversation == null)
                    return ReturnPbxNotFound(pbx);
                StateWait.WaitForStateChange(() => CWrapperTracker.GetConversationWithTheSameParticipants(oldConversation.ConversationWrapper.Conversation.ParticipantsUris.ToArray()) != null);
                cWrapper = CWrapperTracker.GetConversationWithTheSameParticipants(oldConversation.ConversationWrapper.Conversation.ParticipantsUris.ToArray());
            }
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            cWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_Pick_Up);

            cWrapper.Conversation.Answer();

            if (StateWait.WaitForStateChange(() => cWrapper.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.Connected))
            {
                return ExeBox.SetReturnBuffSuccess();
            }
            else
            {
                return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);
            }
        }

        /// <summary>
        /// Normalizes the extension and dials it with the existing conversation as the outer
        /// wrapper. Unlike hangup and answer, there is no fallback lookup by an older id.
        /// </summary>
        public bool __act_conference()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id", "extension"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            string tel = TelSipFromExt(ExeBox.ParamsBag["extension"]);
            ConversationWrapper conversationWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (conversationWrapper == null)
                return ReturnPbxNotFound(pbx);

            return Dial(tel, conversationWrapper);
        }

        /// <summary>
        /// Reuses hangup, so the same call-id parameter names the conversation to drop.
        /// </summary>
        public bool __act_cancel_conference()
        {
            return __act_hangup();
        }

        public bool __act_hold()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            var cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            // The stage is set before the early return, so a call that is already on hold still
            // gets the Hold tag.
            cWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_Hold);

            // A call already on hold counts as success without another Hold request.
            if (cWrapper.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.OnHold)
                return ExeBox.SetReturnBuffSuccess();

            // The code first waits until the SDK allows Hold. If that never happens, it returns
            // 400 without trying.
            if (!StateWait.WaitForStateChange(() => cWrapper.Conversation.CanInvoke(Microsoft.Lync.Model.Conversation.ModalityAction.Hold)))
            {
                return ExeBox.SetReturnBuff(HttpStatusCode.BadRequest, "Cannot invoke Hold.");

            }
            else
            {
                cWrapper.Conversation.Hold();
                if (!StateWait.WaitForStateChange(() => cWrapper.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.OnHold)) 
                    return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);

                return ExeBox.SetReturnBuffSuccess();
            }
        }

        public bool __act_retrieve()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id"))
                return false;

          string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            var cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            cWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_Resume);

            // A call that is not on hold counts as retrieved, so repeated requests succeed.
            if (cWrapper.Conversation.State != Microsoft.Lync.Model.Conversation.ModalityState.OnHold)
                return ExeBox.SetReturnBuffSuccess();

            // The code waits for Retrieve to become invocable, then waits for Connected. The
            // Resume stage matches the OnHold→anything change in DetermineSource.
            if (!StateWait.WaitForStateChange(() => cWrapper.Conversation.CanInvoke(Microsoft.Lync.Model.Conversation.ModalityAction.Retrieve)))
            {
                return ExeBox.SetReturnBuff(HttpStatusCode.BadRequest, "Cannot invoke Retrieve.");

            }
            else
            {
                cWrapper.Conversation.Retrieve();
                if (!StateWait.WaitForStateChange(() => cWrapper.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.Connected))
                    return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);

                return ExeBox.SetReturnBuffSuccess();
            }
        }

        public bool __act_blindTransfer()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id", "extension"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            string ext = ExeBox.ParamsBag["extension"];

            // This action and blindTransferV2 differ only in the parameter name, extension or
            // destination. BlindTransfer normalizes the target itself.
            return BlindTransfer(pbx, ext);
        }

        public bool __act_blindTransferV2()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id", "destination"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            string ext = ExeBox.ParamsBag["destination"];

            return BlindTransfer(pbx, ext);
        }

        public bool __act_completeTransfer()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id", "extension"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            string ext = TelSipFromExt(ExeBox.ParamsBag["extension"]);

            // The target is normalized here, and WarmTransfer resolves the conversations from the
            // call id.
            return WarmTransfer(pbx, ext);
        }

        /// <summary>
        /// Same as __act_conference, except that the target is read from "destination".
        /// </summary>
        public bool __act_conferenceV2()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id", "destination"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            string tel = TelSipFromExt(ExeBox.ParamsBag["destination"]);

            ConversationWrapper cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            return Dial(tel, cWrapper);
        }

        /// <summary>
        /// The id may name a consult conversation, in which case its parent is used, or the parent
        /// itself. The consult leg merged is the last inner conversation that is not disconnected.
        /// That need not be the one whose id was given.
        /// </summary>
        public bool __act_completeConference()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id", "extension"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            string tel = TelSipFromExt(ExeBox.ParamsBag["extension"]);

            ConversationWrapper cWrapper = CWrapperTracker.GetParentConversation(pbx);
            bool isParentConversationFound = true;
            if (cWrapper == null)
            {
                cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
                isParentConversationFound = false;
            }
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            var conversationWrapper = cWrapper.InnerConversations.LastOrDefault(c => c.Conversation.State != Microsoft.Lync.Model.Conversation.ModalityState.Disconnected);
            //we have not received/handled state change event from InviteParticipants/BeginStartConversation
            if (conversationWrapper == null)
                return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);

            conversationWrapper.ConsultType = ConsultType.Consultation;
            // The merge direction and the tagged wrapper depend on how the parent was found. If it
            // was found through an inner id, the inner leg merges the parent. Otherwise the parent
            // merges the inner leg. Success is returned without waiting for a state change.
            if (isParentConversationFound)
            {
                conversationWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_Conference);
                conversationWrapper.Conversation.Merge(cWrapper);
            }
            else
            {
                cWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_Conference);
                cWrapper.Conversation.Merge(conversationWrapper);
            }
            return ExeBox.SetReturnBuffSuccess();
        }

        public bool __act_mute()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            var cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            // Success only once IsSelfMuted turns true within the wait; otherwise a timeout code
            // is returned.
            cWrapper.Conversation.SelfMute();
            if (StateWait.WaitForStateChange(() => cWrapper.Conversation.IsSelfMuted))
                return ExeBox.SetReturnBuffSuccess();

            return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);
        }

        public bool __act_unmute()
        {
            if (!VerifyParameters("x-ralvirex-pbx-call-id"))
                return false;

            string pbx = ExeBox.ParamsBag["x-ralvirex-pbx-call-id"];
            var cWrapper = CWrapperTracker.GetConversationWrapper(pbx);
            if (cWrapper == null)
                return ReturnPbxNotFound(pbx);

            cWrapper.Conversation.SelfUnMute();
            if (StateWait.WaitForStateChange(() => !cWrapper.Conversation.IsSelfMuted))
                return ExeBox.SetReturnBuffSuccess();

            return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);
        }

        /// <summary>
        /// Park and unpark always answer 501 Not Implemented.
        /// </summary>
        public bool __act_park()
        {
            return ExeBox.SetReturnBuff(HttpStatusCode.NotImplemented);
        }

        public bool __act_unpark()
        {
            return ExeBox.SetReturnBuff(HttpStatusCode.NotImplemented);
        }

        public bool __act_set_status()
        {
            if (!VerifyParameters("statusMsg"))
                return false;

            string statusMsg = ExeBox.ParamsBag["statusMsg"];
            // fromApp is false here and true from __act_agent_statuses. It is passed on to
            // PbxClient.SetStatus.
            return SetStatus(statusMsg, false);
        }

        public bool __act_get_status()
        {
            // Both the status and ping builders receive this instance and return JSON that is
            // written as the reply body.
            SystemStatus status = new SystemStatus(this);
            string json = status.ReadAll();
            return ExeBox.SetReturnBuffJson(json);
        }

        public bool __ping()
        {
            Ping ping = new Ping(this);
            string json = ping.GetData();
            return ExeBox.SetReturnBuffJson(json);
        }

        public bool __insert_extension()
        {
            if (!VerifyParameters("extension"))
                return false;
            string extension = ExeBox.ParamsBag["extension"];
            new GaldeTia().InsertExtension(extension);
            return ExeBox.SetReturnBuffSuccess();
        }

        public bool __get_user_data()
        {
            // The PbxClient key object is serialized to JSON and returned as the reply body.
            string json = JsonMaker.MakeJsonFromObject(ExeBox.PbxClient.GetKeyObject());
            return ExeBox.SetReturnBuffJson(json);
        }

        public bool __act_agent_statuses()
        {
            // Both parameters must be present and non-blank, but only name sets the status. The
            // reply is success whatever SetStatus wrote.
            if (!VerifyParameters("type", "name"))
                return false;

            string statusName = ExeBox.ParamsBag["name"];
            SetStatus(statusName, true);
            return ExeBox.SetReturnBuffSuccess();
        }

        private bool SetStatus(string statusMsg, bool fromApp)
        {
            // This throws rather than writing a 400. The API paths reach it only after
            // VerifyParameters has rejected blank values.
            if (string.IsNullOrEmpty(statusMsg))
                throw new Exception("statusMsg.xIsFalse()");

            Microsoft.Lync.Model.ContactAvailability availability;
            // The name is parsed without regard to case, so "busy" becomes Busy. Enum.TryParse
            // also accepts numeric strings such as "3500". Any other text becomes the value -1.
            if (!Enum.TryParse(statusMsg, true, out availability))
                availability = (Microsoft.Lync.Model.ContactAvailability) (-1);

            // The availability is published as a one-entry list keyed by the Availability type.
            var pair = new KeyValuePair<Microsoft.Lync.Model.PublishableContactInformationType, object>
                (Microsoft.Lync.Model.PublishableContactInformationType.Availability, availability);
            var list = new List<KeyValuePair<Microsoft.Lync.Model.PublishableContactInformationType, object>>();
            list.Add(pair);
            ExeBox.PbxClient.SetStatus(list, fromApp);
            return ExeBox.SetReturnBuffSuccess();
        }


        /// <summary>
        /// Names are checked in the order given, and only the first failure is reported:
        /// "&lt;name&gt; not found." for a missing key, or "&lt;name&gt; is empty." for a null,
        /// empty or whitespace value.
        /// </summary>
        private bool VerifyParameters(params string[] parametersNames)
        {
            foreach (string parameterName in parametersNames)
            {
                if (!ExeBox.ParamsBag.ContainsKey(parameterName))
                {
                    ExeBox.SetReturnBuff(HttpStatusCode.BadRequest, parameterName + " not found.");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(ExeBox.ParamsBag[parameterName]))
                {
                    ExeBox.SetReturnBuff(HttpStatusCode.BadRequest, parameterName + " is empty.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The outer and inner conversations are resolved as in __act_completeConference. The
        /// newest live inner leg is transferred consultatively to the outer conversation, and the
        /// outer one is tagged with BlindTransfer. That stage plus an OnHold→… change makes
        /// DetermineSource report the change as local.
        /// </summary>
        private bool WarmTransfer(string pbxid, string telsip)
        {
            ConversationWrapper outer = CWrapperTracker.GetParentConversation(pbxid);
            if (outer == null)
                outer = CWrapperTracker.GetConversationWrapper(pbxid);
            if (outer == null)
                return ReturnPbxNotFound(pbxid);

            ConversationWrapper incomingConversation =
                outer.InnerConversations.LastOrDefault(c => c.Conversation.State != Microsoft.Lync.Model.Conversation.ModalityState.Disconnected);
            //we have not received/handled state change event from InviteParticipants/BeginStartConversation
            if (incomingConversation == null)
                return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);

            // Waits for the outer conversation to reach Transferring. Otherwise the reply is a
            // timeout code.
            outer.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_BlindTransfer);
            incomingConversation.Conversation.ConsultativeTransfer(outer);

            if (StateWait.WaitForStateChange(() => outer.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.Transferring))
                return ExeBox.SetReturnBuffSuccess();

            return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);
        }

        private bool BlindTransfer(string pbxid, string tel)
        {
            ConversationWrapper cWrapper = CWrapperTracker.GetConversationWrapper(pbxid);
            if (cWrapper == null)
                return ReturnPbxNotFound(pbxid);

            var telsip = TelSipFromExt(tel);
            // The raw target is recorded, not the normalized one: "1234" is stored as "1234" while
            // the transfer goes to "tel:1234".
            cWrapper.ReferrerToUriList.Add(tel);
            cWrapper.SetRalvirexStage(TriggerSourceStage.TriggerSourceStage_BlindTransfer);
            cWrapper.Conversation.BlindTransfer(ExeBox.PbxClient, telsip);
            if (StateWait.WaitForStateChange(() => cWrapper.Conversation.State == Microsoft.Lync.Model.Conversation.ModalityState.Transferring))
                return ExeBox.SetReturnBuffSuccess();

            return ExeBox.SetReturnBuff(CustomHttpCode.StateChangeTimeout);
        }

        /// <summary>
        /// Schemes are kept, addresses get sip: and anything else gets tel:. E.g. "sip:a@b" stays
        /// as it is, "alice@host" becomes "sip:alice@host" and "1234" becomes "tel:1234". The
        /// prefix check is case-sensitive.
        /// </summary>
        private string TelSipFromExt(string ext)
        {
            if (ext.StartsWith("sip:") || ext.StartsWith("tel:"))
                return ext;
            if (ext.Contains("@"))
            {
                return string.Format("sip:{0}", ext);
            }
            return string.Format("tel:{0}", ext);
        }

        private bool Dial(string tel, ConversationWrapper outerWrapper = null)
        {
            System.Console.WriteLine("\nact: " + ExeBox.CallMethod + "\n" + DateTime.Now + "\ndialing: " + tel);

            // The call is refused if a top-level tracked conversation already has both the local
            // URI and the target. A target without a scheme gets "tel:" for this check only.
            if (CWrapperTracker.CheckForConversationWithTheSameParticipants(ExeBox.PbxClient.Uri, tel.StartsWith("tel:") || tel.StartsWith("sip:") ? tel : "tel:" + tel))
            {
                return ExeBox.SetReturnBuff(HttpStatusCode.BadRequest, "There exist a conversation with the same participants.");
            }

            var tellist = new List<string>();
            tellist.Add(tel);

            // PbxClient.Dial returns the condition that StateWait polls. outerWrapper is null for
            // a plain dial and the existing wrapper for conference actions.
            var func = ExeBox.PbxClient.Dial(tellist, outerWrapper);
            if (StateWait.WaitForStateChange(func))
            {
              return ExeBox.SetReturnBuffSuccess();
            }
            else
            {
                return ExeBox.SetReturnBuff(CustomHttpCode.BeginStartConversationFailed, "BeginStartConversation failed.");
            }
        }

        private bool ReturnPbxNotFound(string pbx)
        {
            return ExeBox.SetReturnBuff(HttpStatusCode.BadRequest, "Pbx: " + pbx + " not found in tracker.");
        }
    }
}
