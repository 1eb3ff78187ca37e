/*
 * Command-line tool that uploads every file under a source directory into a folder of a blob
 * container, skipping two Sass source folders. Main attaches the embedded-assembly resolver, reads
 * the arguments, sets the concurrency limit and blocks on Deploy. Deploy prepares the container
 * and starts one UploadFile task per file; all uploads share a semaphore and a cancellation
 * source. The first failed upload cancels uploads that have not yet started. The exit code is 0 on
 * success and 1 on missing arguments or any error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace Vellania.Dashboard.Deployment
{
    internal class Program
    {
        /// <summary>
        /// Created in Main before Deploy runs; limits how many uploads run at once.
        /// </summary>
        private static SemaphoreSlim _uploadSemaphore;
        /// <summary>
        /// Cancelled by the first failed upload. Its token is passed only to Task.Run, so it stops
        /// only uploads not yet started.
        /// </summary>
        private static readonly CancellationTokenSource UploadCancellation = new CancellationTokenSource();

        private static int Main(string[] args)
        {
            // Comes first so the storage library can be served from embedded resources before any
            // of its types are used.
            Costura.AssemblyLoader.Attach();
            if (args.Length < 5)
            {
                Console.WriteLine("Missing some required args:");
                Console.WriteLine("deploy {blobName} {blobKey} {containerName} {destFolder} {sourcePath} {concurrencyLimit (optional)}");
                return 1;
            }

            string blobName = args[0];
            string blobKey = args[1];
            string containerName = args[2];
            string destFolder = args[3];
            string sourcePath = args[4];

            int concurrencyLimit;
            // A missing, non-numeric or non-positive sixth argument falls back to 50 concurrent
            // uploads.
            if (args.Length < 6 || !int.TryParse(args[5], out concurrencyLimit) || concurrencyLimit < 1)
            {
                concurrencyLimit = 50;
            }

            _uploadSemaphore = new SemaphoreSlim(concurrencyLimit);
            Console.Out.WriteLine($"Uploading '{sourcePath}' to 'https://{blobName}.blob.core.windows.net/{containerName}/{destFolder}'.");
            try
            {
                // WaitAll wraps Deploy's failures in an AggregateException, so the catch prints
                // each inner message.
                Task.WaitAll(Deploy(blobName, blobKey, containerName, destFolder, sourcePath));
                Console.Out.WriteLine("Successfully uploaded all items to blob storage.");
                return 0;
            }
            catch (Exception ex)
            {
                if (ex is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        Console.Error.WriteLine(inner.Message);
                    }
                }
                else
                {
                    Console.Error.WriteLine(ex.Message);
                }
                return 1;
            }
        }

        private static async Task Deploy(string accountName, string accountKey, string containerName, string destFolder, string sourceFolder)
        {
            // A relative source folder is resolved against the current directory; an absolute one
            // replaces it, as Path.Combine does.
            string sourcePath = Path.Combine(Directory.GetCurrentDirectory(), sourceFolder);
            if (!Directory.Exists(sourcePath))
            {
                throw new DirectoryNotFoundException($"Source directory '{sourcePath}' was not found.");
            }

            // Initialise blob storage
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse($"DefaultEndpointsProtocol=https;AccountName={accountName};AccountKey={accountKey}");
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
            // Each storage request is retried up to 5 times, with exponential backoff from a 500
            // ms base.
            blobClient.DefaultRequestOptions.RetryPolicy = new ExponentialRetry(TimeSpan.FromMilliseconds(500), 5);
            CloudBlobContainer blobContainer = blobClient.GetContainerReference(containerName);
            // The container must exist before the uploads start. ToList then starts all UploadFile
            // tasks at once, and the semaphore holds back all but concurrencyLimit of them.
            // Separators are turned into backslashes before the exclusion test so it matches on
            // any OS.
            await blobContainer.CreateIfNotExistsAsync();

            // Enumerate local directory structure
            await Task.WhenAll(
                Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
                    // Sass is required for build, but not deployment
                    .Where(fileName => !fileName.Replace(Path.DirectorySeparatorChar, '\\').Contains("www\\vendor\\bootstrap-sass\\scss")
                        && !fileName.Replace(Path.DirectorySeparatorChar, '\\').Contains("www\\vendor\\font-awesome\\scss"))
                    .Select(fileName => new SourceFile(sourcePath, fileName))
                    .Select(file => UploadFile(blobContainer, destFolder, file))
                    .ToList());
        }

        private static async Task UploadFile(CloudBlobContainer blobContainer, string destFolder, SourceFile file)
        {
            // A slot is taken before Task.Run and released in finally, so it is returned on
            // success, cancellation or failure.
            await _uploadSemaphore.WaitAsync();
            try
            {
                await Task.Run(async () =>
                {
                    // The blob name is destFolder joined directly to FileUri. With destFolder
                    // "v2", root "C:\src" and file "C:\src\www\a.js", the blob is "v2/www/a.js".
                    CloudBlockBlob blob = blobContainer.GetBlockBlobReference($"{destFolder}{file.FileUri}");
                    string contentType;
                    if (ContentType.TryGetContentType(file.FileUri, out contentType))
                    {
                        blob.Properties.ContentType = contentType;
                    }
                    // 2678400 seconds is 31 days.
                    blob.Properties.CacheControl = "public, max-age=2678400";

                    using (FileStream fileStream = File.OpenRead(file.FullPath))
                    {
                        await blob.UploadFromStreamAsync(fileStream);
                    }
                }, UploadCancellation.Token);
            }
            catch (TaskCanceledException)
            {
                // Do nothing
            }
            catch (Exception ex)
            {
                // Cancels the shared token so queued uploads end as cancelled and are ignored,
                // then lets this failure reach Main.
                UploadCancellation.Cancel();
                throw ex;
            }
            finally
            {
                _uploadSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// Pairs a file's absolute path with the source root, from which it derives the blob-relative
    /// name.
    /// </summary>
    public class SourceFile
    {
        private readonly string _rootPath;

        public string FullPath { get; set; }

        /// <summary>
        /// Removes the root path, without a trailing separator, wherever it occurs and turns
        /// backslashes into URL slashes.
        /// </summary>
        public string FileUri => FullPath.Replace(_rootPath, string.Empty).Replace("\\", "/");

        public SourceFile(string rootPath, string fullPath)
        {
            // Trimming the trailing separator keeps the leading "/" in FileUri: "C:\src\" becomes
            // "C:\src".
            _rootPath = Path.TrimEndingDirectorySeparator(rootPath);
            FullPath = fullPath;
        }
    }
}
