using Amazon;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// One repository of the account, as getArchiveAccount lists it: the bucket, its S3 key pair
    /// and region, and what the user may do in it.
    /// </summary>
    public class Credential
    {
        /// <summary>
        /// Kinds of repository. S3Direct, S3Compatible and Archive are served from their bucket
        /// directly; SevenZip and Tar are backup sets read from their zip index.
        /// </summary>
        public enum RepositoryType
        {
            S3Direct,
            S3Compatible,
            SevenZip,
            Tar,
            Archive
        }

        /// <summary>The bucket name.</summary>
        public string repo { get; set; } = null!;

        /// <summary>The name the user sees; the first path segment of the drive.</summary>
        public string repo_name { get; set; } = null!;

        [JsonConverter(typeof(StringEnumConverter))]
        public RepositoryType repo_type { get; set; }

        /// <summary>The S3 access key id.</summary>
        public string ui { get; set; } = null!;

        /// <summary>The repository secret as the API sends it.</summary>
        public string getSecret { get; set; } = null!;

        /// <summary>The bucket's region name, e.g. "eu-west-1".</summary>
        public string region { get; set; } = "us-east-1";

        [JsonIgnore]
        public RegionEndpoint AWSRegion => RegionEndpoint.GetBySystemName(region);

        public bool allow_download { get; set; }
        public bool allow_add { get; set; }
        public bool allow_delete { get; set; }
        public bool allow_overwrite { get; set; }

        /// <summary>A short text describing the access the user has, for display.</summary>
        public string? access_descriptor { get; set; }
    }
}
