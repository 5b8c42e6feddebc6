namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// What an ADSupportException reports.
    /// </summary>
    public enum ADSupportError
    {
        InvalidOperation,
        FailedToGetAttributes
    }
}
