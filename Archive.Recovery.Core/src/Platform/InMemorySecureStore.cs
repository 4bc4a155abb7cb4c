using System.Collections.Concurrent;

namespace Archive.Recovery.Core.Platform
{
    /// <summary>Secrets kept in memory for the life of the process.</summary>
    public class InMemorySecureStore : ISecureStore
    {
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        /// <summary>The value stored under the key, or null.</summary>
        public string Load(string key) => _values.TryGetValue(key, out var value) ? value : null!;

        public void Save(string key, string value) => _values[key] = value;

        public void Delete(string key) => _values.TryRemove(key, out _);
    }
}
