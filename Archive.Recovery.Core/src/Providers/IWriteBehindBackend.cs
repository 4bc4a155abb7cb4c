/*
 * Declares three asynchronous, cancellable storage calls: upload one pending entry and return a
 * string, delete a list of keys, and list the keys under a folder key.
 */
using Archive.Recovery.Core.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Archive.Recovery.Core.Providers
{
    public interface IWriteBehindBackend
    {
        Task<string> UploadAsync(PendingUploadEntry entry, CancellationToken ct);
        Task DeleteKeysAsync(IList<string> keys, CancellationToken ct);
        Task<List<string>> ListKeysUnderAsync(string folderKey, CancellationToken ct);
    }
}
