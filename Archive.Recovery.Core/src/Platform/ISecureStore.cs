namespace Archive.Recovery.Core.Platform
{
    /// <summary>
    /// Secret storage abstraction.
    /// </summary>
    public interface ISecureStore
    {
        /// <summary>
        /// Each secret is kept under a string key.
        /// </summary>
        string Load(string key);
        void Save(string key, string value);
        void Delete(string key);
    }
}
