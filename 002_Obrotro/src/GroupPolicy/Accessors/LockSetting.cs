namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Unknown is resolved by PolicySettingsBase.Init. NoLocking takes the policy lock around each
    /// read; No takes none.
    /// </summary>
    public enum LockSetting
    {
        Unknown,
        NoLocking,
        OneAtATime,
        No
    }
}
