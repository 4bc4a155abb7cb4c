/*
 * Persists pending write-behind uploads and deferred-delete intents as JSON files in a
 * "PendingUploads" folder under the embedder's data directory, so they can be reloaded after a
 * restart. Add and AddDelete write each record to a ".new" sibling and then move or replace it
 * into place. Remove and RemoveDelete delete records. LoadAll and LoadDeletes scan the folder,
 * return records that pass their checks, and delete files that deserialize to null or fail those
 * checks. Upload records are named "<id>.json" and delete records "<id>.del.json"; because the
 * "*.json" scan also matches the latter, LoadAll skips them explicitly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Platform;
using Archive.Recovery.Core.Utilities;
using Newtonsoft.Json;

namespace Archive.Recovery.Core.Providers
{
    public class PendingUploadStore
    {
        /// <summary>
        /// Root folder for every record and temp payload, fixed at construction.
        /// </summary>
        private readonly string _storeDir;

        /// <param name="appPaths">Per-embedder data directory.
        /// Injecting it keeps the Core library free of any hardcoded app id.
        /// Parameterless construction falls back to DefaultAppPaths.</param>
        public PendingUploadStore(IAppPaths appPaths = null)
        {
            string dataDir = (appPaths ?? new DefaultAppPaths()).DataDirectory;
            _storeDir = Path.Combine(dataDir, "PendingUploads");
            // A creation failure is swallowed, so the store still constructs. The loaders then
            // return empty lists, and Add throws from its write.
            try { Directory.CreateDirectory(_storeDir); } catch { }
        }

        public string StoreDirectory { get { return _storeDir; } }

        /// <summary>
        /// Only builds the path; nothing is created. Remove deletes a file with this same
        /// "&lt;id&gt;.tmp" name.
        /// </summary>
        public string AllocateTempPath(string id)
        {
            return Path.Combine(_storeDir, id + ".tmp");
        }

        public void Add(PendingUploadEntry entry)
        {
            // Atomic: write a sibling temp then rename, so a crash mid-write can't leave a truncated
            // .json that silently drops this write-behind entry on the next start.
            string metaPath = Path.Combine(_storeDir, entry.Id + ".json");
            // Because the ".new" suffix means the file does not end in ".json", a half-written
            // file stays out of the LoadAll scan.
            string tmpPath = metaPath + ".new";
            string json = JsonConvert.SerializeObject(entry, Formatting.Indented);
            try
            {
                File.WriteAllText(tmpPath, json, System.Text.Encoding.UTF8);
                // File.Replace needs an existing destination, and File.Move without an overwrite
                // flag throws if one exists, so the branch picks the call that fits.
                if (File.Exists(metaPath))
                {
                    File.Replace(tmpPath, metaPath, null);   // atomic replace on the same volume
                }
                else
                {
                    File.Move(tmpPath, metaPath);
                }
            }
            catch (Exception ex)
            {
                MessageHelper.WriteMessage("[PendingUploadStore] Failed to write metadata for " + entry.Id + ": " + ex.Message);
                try { File.Delete(tmpPath); } catch { /* best-effort */ }
                // The exception is rethrown so the caller learns the entry was not persisted,
                // unlike AddDelete, which only logs.
                throw;
            }
        }

        /// <summary>
        /// Deletes both the metadata and the "&lt;id&gt;.tmp" payload. Missing files are ignored,
        /// so calling this twice or for an unknown id does nothing.
        /// </summary>
        public void Remove(string id)
        {
            string metaPath = Path.Combine(_storeDir, id + ".json");
            string tmpPath = Path.Combine(_storeDir, id + ".tmp");
            SafeDelete(metaPath);
            SafeDelete(tmpPath);
        }

        public List<PendingUploadEntry> LoadAll()
        {
            List<PendingUploadEntry> entries = new List<PendingUploadEntry>();
            if (!Directory.Exists(_storeDir))
            {
                return entries;
            }

            // The "*.json" pattern also matches "<id>.del.json", which is why the check below is
            // needed.
            foreach (string file in Directory.GetFiles(_storeDir, "*.json"))
            {
                // Skip deferred-DELETE intents — they share the directory but have a
                // different schema (PendingDelete); crash recovery re-issues those.
                if (file.EndsWith(".del.json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    string json = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    PendingUploadEntry entry = JsonConvert.DeserializeObject<PendingUploadEntry>(json);
                    // An entry whose LocalTempPath file no longer exists cannot be uploaded, so
                    // its metadata is deleted. A file that fails to parse is only logged and stays
                    // on disk, so it is logged again on each load.
                    if (entry != null && File.Exists(entry.LocalTempPath))
                    {
                        entries.Add(entry);
                    }
                    else
                    {
                        SafeDelete(file);
                    }
                }
                catch (Exception ex)
                {
                    MessageHelper.WriteMessage("[PendingUploadStore] Could not read " + file + ": " + ex.Message);
                }
            }
            return entries;
        }

        // Deferred-DELETE work set (see PendingDelete). Same atomic write + scan
        // pattern as upload entries; distinct file suffix so the two loaders can
        // never misread each other's records.
        public void AddDelete(PendingDelete del)
        {
            string metaPath = Path.Combine(_storeDir, del.Id + ".del.json");
            string tmpPath = metaPath + ".new";
            try
            {
                // Unlike Add, the output is not indented, and a failure is logged but not
                // rethrown, so the caller carries on unaware that the intent was not saved.
                File.WriteAllText(tmpPath, JsonConvert.SerializeObject(del), System.Text.Encoding.UTF8);
                if (File.Exists(metaPath))
                {
                    File.Replace(tmpPath, metaPath, null);
                }
                else
                {
                    File.Move(tmpPath, metaPath);
                }
            }
            catch (Exception ex)
            {
                MessageHelper.WriteMessage("[PendingUploadStore] Failed to persist delete " + del.S3Key + ": " + ex.Message);
                try { File.Delete(tmpPath); } catch { /* best-effort */ }
            }
        }

        public void RemoveDelete(string id)
        {
            SafeDelete(Path.Combine(_storeDir, id + ".del.json"));
        }

        public List<PendingDelete> LoadDeletes()
        {
            List<PendingDelete> deletes = new List<PendingDelete>();
            if (!Directory.Exists(_storeDir))
            {
                return deletes;
            }
            foreach (string file in Directory.GetFiles(_storeDir, "*.del.json"))
            {
                try
                {
                    string json = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    PendingDelete del = JsonConvert.DeserializeObject<PendingDelete>(json);
                    // A record with no S3Key has nothing to delete, so it is removed just like a
                    // null record.
                    if (del != null && !string.IsNullOrEmpty(del.S3Key))
                    {
                        deletes.Add(del);
                    }
                    else
                    {
                        SafeDelete(file);
                    }
                }
                catch (Exception ex)
                {
                    MessageHelper.WriteMessage("[PendingUploadStore] Could not read " + file + ": " + ex.Message);
                }
            }
            return deletes;
        }

        /// <summary>
        /// Deletion errors such as locked or permission-denied files are swallowed, so a cleanup
        /// failure never aborts a load or a Remove.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Best-effort crash hygiene only. Continue silently.
            }
        }
    }
}
