/*
 * Public enum of six policy result kinds, numbered 0 through 5 in declaration order.
 */
namespace Obrotro.GroupPolicy.Accessors
{
    public enum PolicyResult
    {
        EnabledGpo,
        DisabledGpo,
        Local,
        SessionProperty,
        Default,
        Cache
    }
}
