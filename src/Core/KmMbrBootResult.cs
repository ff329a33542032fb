/*
 * Four result codes, numbered 0 to 3, with Installed meaning success.
 */
namespace ValriNo.Core
{
    public enum KmMbrBootResult
    {
        Installed = 0,
        NotMbr = 1,
        Failed = 2,
        NoResources = 3,
    }
}
