// Stand-in for the maker's Pelsalix.Cloud.Files library (no registry serves it). S3 can't be reached here, so a
// local folder stands in for each bucket: <CumulusBucketRoot setting>/<bucket>.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3.Model;
using Common.Logging;
using Pelsalix.Cloud.Files.Models;

namespace Pelsalix.Cloud.Files.Models
{
    /// <summary>
    /// The objects a sync brought down, or the error that stopped it.
    /// </summary>
    public class S3ListResponse
    {
        public string Error { get; set; }

        public List<S3Object> S3Objects { get; set; } = new List<S3Object>();
    }
}

namespace Pelsalix.Cloud.Files.LocalSync
{
    /// <summary>
    /// Brings a local directory up to date with a bucket.
    /// </summary>
    public static class PullSync
    {
        /// <summary>
        /// The appSettings key naming the folder that holds one subfolder per bucket.
        /// </summary>
        public const string BucketRootSetting = "CumulusBucketRoot";

        /// <summary>
        /// Copies each object of the bucket that is new or changed into localDir and lists those copied.
        /// </summary>
        public static Task<S3ListResponse> SyncLocalDirectoryWithCloud(string bucket, string localDir, string identityPoolId, RegionEndpoint region, ILog log)
        {
            var response = new S3ListResponse();
            try
            {
                var bucketDir = Path.Combine(ConfigurationManager.AppSettings[BucketRootSetting] ?? "cumulus-buckets", bucket);
                if (!Directory.Exists(bucketDir))
                {
                    response.Error = $"Bucket {bucket} not found";
                    return Task.FromResult(response);
                }
                Directory.CreateDirectory(localDir);
                foreach (var source in Directory.GetFiles(bucketDir, "*", SearchOption.AllDirectories))
                {
                    var key = Path.GetRelativePath(bucketDir, source).Replace(Path.DirectorySeparatorChar, '/');
                    var target = Path.Combine(localDir, key);
                    var info = new FileInfo(source);
                    var existing = new FileInfo(target);
                    if (existing.Exists && existing.Length == info.Length && existing.LastWriteTimeUtc == info.LastWriteTimeUtc)
                    {
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(source, target, true);
                    File.SetLastWriteTimeUtc(target, info.LastWriteTimeUtc);
                    response.S3Objects.Add(new S3Object { BucketName = bucket, Key = key, Size = info.Length, LastModified = info.LastWriteTimeUtc });
                    log?.Info($"Synced {key} from bucket {bucket}");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                log?.Error($"Sync of bucket {bucket} failed", ex);
                response.Error = ex.Message;
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// The names of the files in dir, or an empty list and the error when it can't be read.
        /// </summary>
        public static List<string> GetLocalFiles(string dir, ref string error)
        {
            try
            {
                return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x).ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                error = ex.Message;
                return new List<string>();
            }
        }
    }
}
