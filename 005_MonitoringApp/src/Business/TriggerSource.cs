namespace BraleTro
{
    public enum TriggerSource
    {
        RalvirexApp,
        Skype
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
        Merge
    }
}
