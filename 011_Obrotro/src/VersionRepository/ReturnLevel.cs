/*
 * Detail levels for returned data, from product to complete history.
 */
namespace Obrotro.VersionRepository
{
    public enum ReturnLevel
    {
        ProductLevel = 0,
        ComponentLevel = 1,
        HistoryShortLevel = 2,
        HistoryCompleteLevel = 3
    }
}
