using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Archive.Recovery.Core.Extensions
{
    /// <summary>
    /// Extension methods that load, inspect and validate an in-memory file index keyed by string.
    /// </summary>
    public static class IndexExtensions
    {
        /// <summary>
        /// Loads a file from disk and deserializes it into a dictionary.
        /// </summary>
        /// <param name="dictionary">The ConcurrentDictionary to populate.</param>
        /// <param name="filePath">The file path to the index file.</param>
        public static void DeserializeFromDisk(this ConcurrentDictionary<string, IndexInformation> dictionary, string filePath)
        {
            // A missing file leaves the dictionary untouched, so existing entries survive; only an
            // existing file replaces them.
            if (!File.Exists(filePath))
            {
                return; // Nothing to deserialize
            }

            // Clear the existing dictionary first to ensure we replace the entire contents
            dictionary.Clear();

            var data = File.ReadAllText(filePath);
          
            // Formatting only affects writing, so this setting has no effect on what is read here.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented
            };
            // A file containing the JSON literal null yields null, which leaves the dictionary
            // empty after the clear above.
            var deserialized = JsonConvert.DeserializeObject<ConcurrentDictionary<string, IndexInformation>>(data, settings);

            // Copy all items into the passed-in dictionary so the caller's reference stays valid
            if (deserialized != null)
            {
                foreach (var kvp in deserialized)
                {
                    // Indexer assignment rather than TryAdd, so a later duplicate key in the data
                    // overwrites an earlier one.
                    dictionary[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Loads a file from disk and deserializes it into a dictionary asynchronously.
        /// </summary>
        /// <param name="dictionary">The ConcurrentDictionary to populate.</param>
        /// <param name="filePath">The file path to the index file.</param>
        /// <param name="progressCallback">Optional callback to report progress stages.</param>
        public static async Task DeserializeFromDiskAsync(this ConcurrentDictionary<string, IndexInformation> dictionary, string filePath, Action<string>? progressCallback = null)
        {
            // Same contract as the synchronous version: a missing file is not an error and the
            // dictionary is left as it was.
            if (!File.Exists(filePath))
            {
                return; // Nothing to deserialize
            }
            
            // Clear the existing dictionary first to ensure we replace the entire contents
            dictionary.Clear();

            progressCallback?.Invoke("Reading index file...");
            
            // The dictionary is cleared before this work starts, so readers see it empty until the
            // copy below finishes, and stay empty if parsing throws.
            await Task.Run(() =>
            {
                var fileInfo = new System.IO.FileInfo(filePath);
                // Integer division truncates, so a file under 1024 bytes reports 0 KB.
                progressCallback?.Invoke($"Processing {fileInfo.Length / 1024} KB...");
              
                // Deserialize directly into our dictionary type.
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    // Leave date-like strings as plain strings
                    DateParseHandling = DateParseHandling.None
                };

                // The callback runs on a thread-pool thread, so a caller that updates UI must
                // marshal it itself.
                var deserialized = JsonConvert.DeserializeObject<ConcurrentDictionary<string, IndexInformation>>(File.ReadAllText(filePath), settings);
                
                // Copy all items into the passed-in dictionary so the caller's reference stays valid
                if (deserialized != null)
                {
                    progressCallback?.Invoke($"Loading {deserialized.Count} index entries...");
                    
                    foreach (var kvp in deserialized)
                    {
                        dictionary[kvp.Key] = kvp.Value;
                    }
                }
                
                progressCallback?.Invoke("Index loaded successfully");
            });
        }

        /// <summary>
        /// Gets a distinct list of all the container archive URIs referenced by the index.
        /// </summary>
        public static List<string> GetReferencedArchives(this ConcurrentDictionary<string, IndexInformation> dictionary)
        {
            // List.Contains makes this quadratic in the number of distinct archives; first-seen
            // order is kept.
            var references = new List<string>();
            foreach (var kvp in dictionary)
            {
                // A null ContainedInArchive is kept as its own distinct entry.
                if (!references.Contains(kvp.Value.ContainedInArchive))
                {
                    references.Add(kvp.Value.ContainedInArchive);
                }
            }

            return references;
        }

        /// <summary>
        /// Validates that each archive referenced by this index exists.
        /// Walks every distinct archive and calls <see cref="ArchiveProvider.GetArchive"/>
        /// for each; returns false as soon as one of them is missing.
        /// </summary>
        /// <param name="dictionary">The ConcurrentDictionary containing the index.</param>
        /// <param name="archiveProvider">The catalogue used to resolve archive URIs.</param>
        /// <param name="forceRequery">Bypass any cached archive records.</param>
        public static async Task<bool> ValidateIndex(
           this ConcurrentDictionary<string, IndexInformation> dictionary,
           string machineId,
           ArchiveProvider archiveProvider,
           bool forceRequery = false)
        {
            // Each distinct archive is looked up once, however many index entries share it.
            var archiveReferences = dictionary.GetReferencedArchives();

            foreach (var archiveReference in archiveReferences)
            {
                // Lookups run one after another, not in parallel.
                var archive = await archiveProvider.GetArchive(archiveReference, machineId, forceRequery);
                
                // Stops at the first missing archive, so later archives are not queried.
                if (archive == null)
                {
                    return false;
                }
            }

            // An empty index has no archives to check and counts as valid.
            return true;
        }
    }
}
