/*
 * Lists six repository operations; Read is zero and so the default.
 */
namespace Archive.Recovery.Core.Providers
{
    public enum RepositoryCapability
    {
        Read,
        Write,
        Delete,
        Move,
        CreateCollection,
        Copy
    }
}
