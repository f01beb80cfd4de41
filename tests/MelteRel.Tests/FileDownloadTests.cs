/*
 * Tests single downloads, through a DownloadTask or a DownloadManager, against TestHttpServer.
 * They check the split into parts, connection messages, local file naming, errors, stop and
 * resume, servers without range support, parts that fail for good and time accounting. Server
 * switches such as SendSlowly, IgnoreRanges, RefuseParts and PartGate set up each case. Each test
 * finishes by comparing the file on disk with the served bytes or by checking the end state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelteRel.Net;
using Xunit;

namespace MelteRel.Tests
{
    public class FileDownloadTests : TestFolder
    {
        readonly TestHttpServer mServer = new TestHttpServer();

        public override void Dispose()
        {
            mServer.Dispose();
            base.Dispose();
        }

        [Fact]
        public void DownloadsTheFileInParts()
        {
            byte[] data = TestHttpServer.RandomBytes(1024 * 1024);
            string url = mServer.Add("data.bin", data);
            List<MessageType> types = new List<MessageType>();
            DownloadTask task = new DownloadTask(new DownloadInfo(url, Folder, "", 4, ""));
            // The event is raised from download threads, so the list is locked.
            task.FileDownloader.ConnectionMessages.ConnectMessageAdded += e =>
            {
                lock (types)
                    types.Add(e.Message.MessageType);
            };

            task.Start();

            WaitFor(() => task.State == DownloadTaskState.DownloadFinished);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Folder, "data.bin")));
            Assert.Equal(4, task.FileDownloader.Parts.Count);
            // Percent is a fraction, so a finished download reads 1, not 100.
            Assert.Equal(1f, task.FileDownloader.Percent);
            Assert.Contains(MessageType.Request, types);
            Assert.Contains(MessageType.Response, types);
        }

        [Fact]
        public void SecondStartWhileStartingIsIgnored()
        {
            byte[] data = TestHttpServer.RandomBytes(1024 * 1024);
            DownloadTask task = new DownloadTask(new DownloadInfo(mServer.Add("data.bin", data), Folder, "", 4, ""));

            task.Start();
            // A second Start while the first is still starting must not add parts: four parts, not
            // eight, shows it was ignored.
            task.Start();

            WaitFor(() => task.State == DownloadTaskState.DownloadFinished);
            Assert.Equal(4, task.FileDownloader.Parts.Count);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Folder, "data.bin")));
        }

        [Fact]
        public void LocalFileNameTakesTheRenameElseTheUriNameAndNumbersATakenName()
        {
            string url = "http://127.0.0.1/files/a.zip";
            // The rename wins when it is given; otherwise the last segment of the URL is used.
            Assert.Equal(Path.Combine(Folder, "b.zip"), new DownloadInfo(url, Folder, "b.zip", 4, "").LocalFileName);
            Assert.Equal(Path.Combine(Folder, "a.zip"), new DownloadInfo(url, Folder, "", 4, "").LocalFileName);
            File.WriteAllText(Path.Combine(Folder, "a.zip"), "");
            // Taken names get a number before the extension: a.zip exists, so a(1).zip; then both
            // exist, so a(2).zip.
            Assert.Equal(Path.Combine(Folder, "a(1).zip"), new DownloadInfo(url, Folder, "", 4, "").LocalFileName);
            File.WriteAllText(Path.Combine(Folder, "a(1).zip"), "");
            Assert.Equal(Path.Combine(Folder, "a(2).zip"), new DownloadInfo(url, Folder, "", 4, "").LocalFileName);
        }

        [Fact]
        public void MissingFileEndsInError()
        {
            // Adding data.bin gives a URL with the server's port; renaming it to a path the server
            // does not hold brings a 404.
            string url = mServer.Add("data.bin", new byte[10]).Replace("data.bin", "missing.bin");
            DownloadTask task = new DownloadTask(new DownloadInfo(url, Folder, "", 4, ""));

            task.Start();

            WaitFor(() => task.State == DownloadTaskState.Error);
        }

        [Fact]
        public void StoppedDownloadKeepsItsProgressAndResumes()
        {
            byte[] data = TestHttpServer.RandomBytes(256 * 1024);
            string url = mServer.Add("data.bin", data);
            mServer.SendSlowly();
            DownloadManager manager = new DownloadManager();
            manager.AddNewTask(new DownloadInfo(url, Folder, "", 4, ""));
            DownloadTask task = manager.Tasks[0];
            WaitFor(() => task.FileDownloader.BytesDownloaded > 0);

            manager.StopTask(task);

            Assert.Equal(DownloadTaskState.Stop, task.State);
            // Waiting until the server is idle stops more bytes from arriving before the kept
            // progress is summed.
            WaitFor(() => mServer.Busy == 0);
            long kept = task.FileDownloader.Parts.Sum(part => part.BytesDownloaded);
            // Between 1 and length minus 1 means the stop came partway, so resuming must add the
            // rest.
            Assert.InRange(kept, 1, data.Length - 1);
            mServer.ChunkDelay = 0;
            manager.StartTask(task);
            WaitFor(() => task.State == DownloadTaskState.DownloadFinished);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Folder, "data.bin")));
        }

        [Fact]
        public void ServerWithoutRangesGetsOnePartThatStopsAndStartsAgain()
        {
            byte[] data = TestHttpServer.RandomBytes(256 * 1024);
            string url = mServer.Add("data.bin", data);
            // The server answers 200 with the whole file, so the four parts asked for cannot be
            // used.
            mServer.IgnoreRanges = true;
            mServer.SendSlowly();
            DownloadManager manager = new DownloadManager();
            manager.AddNewTask(new DownloadInfo(url, Folder, "", 4, ""));
            DownloadTask task = manager.Tasks[0];
            int finished = 0;
            // Counted with Interlocked because the event can be raised from another thread.
            task.FileDownloader.FileDownloadFinished += (sender, e) => Interlocked.Increment(ref finished);
            WaitFor(() => task.FileDownloader.BytesDownloaded > 0);
            manager.StopTask(task);
            WaitFor(() => mServer.Busy == 0);
            mServer.ChunkDelay = 0;

            manager.StartTask(task);

            WaitFor(() => finished > 0);
            // The short pause gives a second finish event time to show up before the count is
            // checked.
            Thread.Sleep(200);
            Assert.Equal(1, finished);
            // Without range support the download has a single part that starts over.
            Assert.Single(task.FileDownloader.Parts);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Folder, "data.bin")));
        }

        [Theory]
        [InlineData(2)]
        [InlineData(0)]
        public void PartThatFailsForGoodEndsTheTaskInError(int retries)
        {
            // Runs with two retries and with none; in both cases the task must end in Error.
            DownloadOption.Options.MaxRetryCount = retries;
            // Only the bounded part requests get 500; the probe "bytes=0-" still works, so the
            // failure comes from the parts.
            mServer.RefuseParts = true;
            DownloadManager manager = new DownloadManager();
            manager.AddNewTask(new DownloadInfo(mServer.Add("data.bin", TestHttpServer.RandomBytes(65536)), Folder, "", 2, ""));

            WaitFor(() => manager.Tasks[0].State == DownloadTaskState.Error);
            Assert.False(manager.HasRunningTask);
        }

        [Fact]
        public void StopBeforeAnyDataAddsNoTime()
        {
            byte[] data = TestHttpServer.RandomBytes(256 * 1024);
            // With the gate reset, every part waits for its response and receives no data.
            mServer.PartGate.Reset();
            DownloadManager manager = new DownloadManager();
            manager.AddNewTask(new DownloadInfo(mServer.Add("data.bin", data), Folder, "", 4, ""));
            DownloadTask task = manager.Tasks[0];
            WaitFor(() => mServer.Waiting == 4);

            manager.StopTask(task);

            // Stopping while no data has arrived adds at most a second to the total time.
            Assert.InRange(task.FileDownloader.TotalSeconds, 0, 1);
            mServer.PartGate.Set();
            manager.StartTask(task);
            WaitFor(() => task.State == DownloadTaskState.DownloadFinished);
            // Speed is positive after the resume, so it is based on time during which data was
            // flowing.
            Assert.True(task.FileDownloader.Speed > 0);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Folder, "data.bin")));
        }
    }
}
