namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Unknown is resolved by PolicySettingsBase.Init; No is the same as NoCaching.
    /// </summary>
    public enum CacheSetting
    {
        Unknown,
        NoCaching,
        UpdateSettings,
        PreloadSettings,
        No = NoCaching
    }
}
