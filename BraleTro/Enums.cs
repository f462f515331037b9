namespace BraleTro
{
    public enum CallDirection
    {
        None,
        Inbound,
        Outbound,
        Not_Defined,
        Incoming,
        Outgoing,
        Unknown
    }
    public enum LoggerLevel
    {
        Notice,
        Warning,
        Error
    }

    public enum ParticipantHistoryRecordAction
    {
        Added =0,
        Removed =1       
    }

    public enum ProcessExceptionLevel
    {
        LogLocal,
        LogRemote
    }

    public enum ConsultType
    {
        warmTransfer,
        conference,
        none,
        Consultation
    }

    public interface ITelephonyOps
    {
        bool __act_dial();
        bool __act_hangup();
        bool __act_answer();
        bool __act_conference();
        bool __act_cancel_conference();

        bool __act_hold();
        bool __act_retrieve();

        bool __act_blindTransfer();
        bool __act_completeTransfer();

        bool __act_mute();
        bool __act_unmute();
        bool __act_park();
        bool __act_unpark();

        bool __act_set_status();
        bool __act_get_status();

        bool __ping();
        bool __insert_extension();


        bool __get_user_data();
        bool __act_completeConference();
    }

    public enum CustomHttpCode
    {
        TooManyRequests = 429,
        ServerMethodFailed = 512,
        ServerValidationFailed = 513,
        StateChangeTimeout = 514,
        BeginStartConversationFailed = 515


    }
}
