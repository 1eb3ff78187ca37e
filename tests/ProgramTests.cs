/*
 * End-to-end tests that start the built deploy program under dotnet and check its exit code,
 * standard output and standard error. Each test instance gets its own temporary directory, deleted
 * in Dispose, and its own container name, so tests share neither files nor blobs. SiteWith builds
 * a source tree inside that directory, Run launches the program with the given arguments, and the
 * upload test then lists the container with the storage client to see what arrived.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Vellania.Dashboard.Deployment.Tests
{
    /// <summary>
    /// Runs the built program as a process. All but the usage test deploy to the Azure Blob
    /// stand-in (stubs/azurite.sh), which SSL_CERT_FILE must let the program trust.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string Account = "devstoreaccount1";
        // Azurite's documented key for its default account.
        private const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        /// <summary>
        /// The program's path is read from an assembly metadata attribute named DeployDll, and
        /// Single throws if that attribute is absent or appears more than once.
        /// </summary>
        private static readonly string DeployDll = typeof(ProgramTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "DeployDll").Value;

        private readonly string _root = Directory.CreateTempSubdirectory("deploy-tests-").FullName;
        /// <summary>
        /// The "N" format gives 32 lowercase hex digits with no hyphens, so the name is 33
        /// lowercase letters and digits and is unique to this test instance.
        /// </summary>
        private readonly string _container = "c" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private static (int ExitCode, string Output, string Error) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(DeployDll);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to its
                // end, so neither pipe can fill up and block the child process.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Both streams have ended by the time the process has exited, so error.Result
                // returns without waiting for more output.
                return (process.ExitCode, output, error.Result);
            }
        }

        private string SiteWith(params string[] files)
        {
            string www = Path.Combine(_root, "www");
            foreach (string file in files)
            {
                string path = Path.Combine(www, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file's content is its own relative name, so every file is non-empty and
                // distinct from the others.
                File.WriteAllText(path, file);
            }
            return www;
        }

        [Fact]
        public void FewerThanFiveArgumentsPrintTheUsage()
        {
            // Four arguments are one short of the five required, so the program prints its usage
            // line and exits with 1.
            var result = Run("account", "key", "container", "assets");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("deploy {blobName} {blobKey} {containerName} {destFolder} {sourcePath} {concurrencyLimit (optional)}", result.Output);
        }

        [Fact]
        public async Task DeployUploadsTheTreeWithContentTypesAndLeavesOutSass()
        {
            // The two .scss files sit under vendor scss folders and must not be uploaded; LICENSE
            // has no extension, and App.CSS has an upper-case one.
            string www = SiteWith("index.html", "css/App.CSS", "LICENSE",
                "vendor/bootstrap-sass/scss/_variables.scss", "vendor/font-awesome/scss/_icons.scss");

            // The sixth argument, "2", is the optional concurrency limit.
            var result = Run(Account, Key, _container, "assets", www, "2");

            // If the deploy fails, its standard error becomes the assertion message.
            Assert.True(result.ExitCode == 0, result.Error);
            Assert.Contains("Successfully uploaded all items to blob storage.", result.Output);
            // The storage library is served from the program's resources, not from its folder.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(DeployDll), "Microsoft.WindowsAzure.Storage.dll")));

            CloudBlobContainer container = CloudStorageAccount.Parse($"DefaultEndpointsProtocol=https;AccountName={Account};AccountKey={Key}")
                .CreateCloudBlobClient().GetContainerReference(_container);
            // A flat listing returns blobs from every virtual folder, so nested names such as
            // assets/css/App.CSS each appear as one entry.
            BlobResultSegment listing = await container.ListBlobsSegmentedAsync(null, true, BlobListingDetails.None, null, null, null, null);
            // Blob names are the destination folder plus the path below the root with its case
            // kept, and LICENSE gets application/octet-stream; ordinal sorting makes the check
            // independent of listing order.
            Assert.Equal(
                new[] { "assets/LICENSE application/octet-stream", "assets/css/App.CSS text/css", "assets/index.html text/html" },
                listing.Results.Cast<CloudBlockBlob>().Select(blob => blob.Name + " " + blob.Properties.ContentType).OrderBy(line => line, StringComparer.Ordinal));
        }

        [Fact]
        public void AWrongKeyFailsWithTheServersMessage()
        {
            var result = Run(Account, Convert.ToBase64String(new byte[64]), _container, "assets", SiteWith("index.html"));

            Assert.Equal(1, result.ExitCode);
            // The message comes from the storage server's reply and has to reach standard error,
            // together with exit code 1.
            Assert.Contains("Server failed to authenticate the request.", result.Error);
        }

        [Fact]
        public void AMissingSourceFolderFails()
        {
            string missing = Path.Combine(_root, "missing");

            // No concurrency limit is passed, so this run also covers the optional sixth argument
            // being left out.
            var result = Run(Account, Key, _container, "assets", missing);

            Assert.Equal(1, result.ExitCode);
            Assert.Contains($"Source directory '{missing}' was not found.", result.Error);
        }

        [Fact]
        public void AFileThatCannotBeOpenedFailsTheDeploy()
        {
            string www = SiteWith("index.html");
            string broken = Path.Combine(www, "broken.css");
            // A symbolic link to a path that does not exist appears in the tree but cannot be
            // opened, and that single file must fail the whole deploy.
            File.CreateSymbolicLink(broken, Path.Combine(_root, "nowhere"));

            var result = Run(Account, Key, _container, "assets", www);

            Assert.Equal(1, result.ExitCode);
            // The error names the file that could not be opened, in single quotes.
            Assert.Contains($"'{broken}'", result.Error);
        }
    }
}
