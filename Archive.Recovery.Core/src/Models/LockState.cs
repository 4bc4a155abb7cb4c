/*
 * Lists eleven lock states; with no explicit values, Unlocked is zero and the default.
 */
namespace Archive.Recovery.Core.Models
{
    public enum LockState
    {
        Unlocked,
        Requesting,
        Locked,
        Renewing,
        Offline,
        Releasing,
        Released,
        Conflict,
        Expiring,
        Expired,
        ReadOnly
    }
}
