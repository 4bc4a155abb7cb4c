/*
 * Posts a username and password to a challenge endpoint and keeps the returned ApiResponse as JSON
 * under one fixed key in a secure store. GetChallengeAsync fetches the response; Save, Load and
 * ClearStored write, read and delete that single stored entry, so each Save replaces the last.
 */
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Platform;
using Newtonsoft.Json;
using System.Net.Http.Json;
using System.Text;

namespace Archive.Recovery.Core.Providers
{
    public class CredentialProvider
    {
        private const string StorageKey = "DVE_Credentials";
        private readonly string _apiBase;
        private readonly ISecureStore _secureStore;

        public CredentialProvider(string apiBase, ISecureStore? secureStore = null)
        {
            // Trimming the trailing slash means a base ending in "/" still yields a single slash
            // before "getChallenge".
            _apiBase = apiBase.TrimEnd('/');
            // Null keeps the legacy behaviour (credentials never persisted); the viewer passes its
            // real store.
            _secureStore = secureStore ?? new InMemorySecureStore();
        }

        public async Task<ApiResponse?> GetChallengeAsync(string username, string password)
        {
            using var client = new HttpClient();
            var contents = new { username, password };
            var jsonContent = new StringContent(JsonConvert.SerializeObject(contents), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(_apiBase + "/getChallenge", jsonContent);
            // A non-success status throws here before the body is read, so HTTP failures reach the
            // caller as exceptions.
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<ApiResponse>(await response.Content.ReadAsStringAsync());
        }

        public void Save(ApiResponse apiResponse)
        {
            var json = JsonConvert.SerializeObject(apiResponse);
            _secureStore.Save(StorageKey, json);
        }

        public ApiResponse? Load()
        {
            // A store error or unparseable JSON returns null, exactly like an empty entry.
            try
            {
                var json = _secureStore.Load(StorageKey);
                if (string.IsNullOrEmpty(json))
                    return null;
                return JsonConvert.DeserializeObject<ApiResponse>(json);
            }
            catch
            {
                return null;
            }
        }

        public void ClearStored()
        {
            try { _secureStore.Delete(StorageKey); } catch { /* best effort */ }
        }
    }
}
