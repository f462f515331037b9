namespace BraleTro
{
    public enum TriggerSource
    {
        RalvirexApp,
        Skype,
        Pbx,
        Connector,
        TriggerSource_Remote,
        TriggerSource_Local
    }

    public enum TriggerSourceStage
    {
        Unknown,
        Dial,
        Hangup,
        Transfer,
        Hold,
        Retrieve,
        Answer,
        Merge,
        TriggerSourceStage_Init,
        TriggerSourceStage_Pick_Up,
        TriggerSourceStage_Hangup,
        TriggerSourceStage_Hold,
        TriggerSourceStage_Resume,
        TriggerSourceStage_BlindTransfer,
        TriggerSourceStage_Conference,
        Transfering,
        Done
    }
}
