/*
 * Unit tests for three helpers of the deploy program: content-type lookup by file extension, the
 * URL-style path of a source file below its root folder, and a task continuation that runs an
 * action only when the task faults.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Vellania.Dashboard.Deployment.Tests
{
    public class PartsTests
    {
        [Fact]
        public void ContentTypeComesFromTheLastExtensionIgnoringCase()
        {
            string contentType;
            // Only the last extension, "JS", is looked up, and its upper case still matches the
            // lower-case entry.
            Assert.True(ContentType.TryGetContentType("app.min.JS", out contentType));
            Assert.Equal("application/javascript", contentType);

            // An extension with no mapping returns false and leaves the out value null.
            Assert.False(ContentType.TryGetContentType("notes.txt", out contentType));
            Assert.Null(contentType);

            // A name with no dot is looked up whole.
            Assert.True(ContentType.TryGetContentType("JSON", out contentType));
            Assert.Equal("application/json", contentType);
        }

        [Fact]
        public void FileUriIsThePathBelowTheRootWithUrlSlashes()
        {
            SourceFile file = new SourceFile("C:\\site\\www", "C:\\site\\www\\css\\a.css");

            Assert.Equal("/css/a.css", file.FileUri);
            // A root given with a trailing separator gives the same name.
            Assert.Equal("/css/a.css", new SourceFile("/site/www/", "/site/www/css/a.css").FileUri);
        }

        [Fact]
        public async Task OnExceptionRunsTheActionOnlyWhenTheTaskFaults()
        {
            TaskCompletionSource<bool> faultSeen = new TaskCompletionSource<bool>();
            Task faulted = Task.FromException(new InvalidOperationException());
            bool successSeen = false;
            Task succeeded = Task.CompletedTask;

            // OnException must hand back the same task instance it was given, so callers can keep
            // awaiting or chaining the original task.
            Assert.Same(faulted, faulted.OnException(() => faultSeen.SetResult(true)));
            Assert.Same(succeeded, succeeded.OnException(() => successSeen = true));

            // The action runs asynchronously, and the five-second limit stops the test from
            // hanging if it never runs.
            await faultSeen.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The short pause gives a wrongly scheduled action on the successful task time to run
            // before the assertion checks that it did not.
            await Task.Delay(100);
            Assert.False(successSeen);
        }
    }
}
