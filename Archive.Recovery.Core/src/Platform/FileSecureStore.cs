using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Archive.Recovery.Core.Platform
{
    /// <summary>
    /// Secrets in one JSON file (an object of key to value) that only its owner can read. Every
    /// change rewrites the file through a sibling temp file, so a crash never leaves it half
    /// written.
    /// </summary>
    public class FileSecureStore : ISecureStore
    {
        private readonly string _path;
        private readonly object _sync = new object();

        public FileSecureStore(string path)
        {
            _path = path;
        }

        /// <summary>The value stored under the key, or null.</summary>
        public string Load(string key)
        {
            lock (_sync)
                return ReadAll().TryGetValue(key, out var value) ? value : null!;
        }

        public void Save(string key, string value)
        {
            lock (_sync)
            {
                var all = ReadAll();
                all[key] = value;
                WriteAll(all);
            }
        }

        public void Delete(string key)
        {
            lock (_sync)
            {
                var all = ReadAll();
                if (all.Remove(key))
                    WriteAll(all);
            }
        }

        private Dictionary<string, string> ReadAll()
        {
            if (!File.Exists(_path))
                return new Dictionary<string, string>();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path))
                ?? new Dictionary<string, string>();
        }

        private void WriteAll(Dictionary<string, string> all)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var temp = _path + ".new";
            File.WriteAllText(temp, JsonConvert.SerializeObject(all));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, _path, overwrite: true);
        }
    }
}
