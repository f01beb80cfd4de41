using System;
using System.IO;
using System.Threading;
using MelteRel.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelteRel.Tests
{
    /// <summary>
    /// Test helper: runs each test in a temporary folder of its own as the current folder, and
    /// puts back the download options that tests change.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        readonly string mOldFolder = Environment.CurrentDirectory;
        readonly int mMaxRunTaskCount = DownloadOption.Options.MaxRunTaskCount;
        readonly int mMaxRetryCount = DownloadOption.Options.MaxRetryCount;
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected TestFolder()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
        }

        /// <summary>
        /// Polls until the condition holds, and fails the test after the timeout.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public virtual void Dispose()
        {
            DownloadOption.Options.MaxRunTaskCount = mMaxRunTaskCount;
            DownloadOption.Options.MaxRetryCount = mMaxRetryCount;
            Environment.CurrentDirectory = mOldFolder;
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
