/*
 * Tests DownloadManager against a local TestHttpServer, with a fresh folder, server and manager
 * for each test. Tests add tasks, poll with WaitFor until a state is reached, and then check task
 * states, the saved DownloadTasks.xml and the downloaded bytes. Several tests narrow
 * MaxRunTaskCount or slow the server to hold tasks in a known state. TestFolder puts the options
 * back afterwards.
 */
using System.IO;
using System.Linq;
using System.Xml;
using MelteRel.Net;
using Xunit;

namespace MelteRel.Tests
{
    public class DownloadManagerTests : TestFolder
    {
        readonly TestHttpServer mServer = new TestHttpServer();
        readonly DownloadManager mManager = new DownloadManager();

        /// <summary>
        /// The server is closed before the base class restores the options and deletes the folder.
        /// </summary>
        public override void Dispose()
        {
            mServer.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Serves the files first, then adds their tasks in a row, each file of the given size and
        /// downloaded in one part.
        /// </summary>
        void AddTasks(int count, int size)
        {
            DownloadInfo[] infos = new DownloadInfo[count];
            // Each task asks for one part, and the empty rename lets the name come from the URL,
            // as "0.bin", "1.bin" and so on.
            for (int i = 0; i < count; i++)
                infos[i] = new DownloadInfo(mServer.Add(i + ".bin", TestHttpServer.RandomBytes(size)), Folder, "", 1, "");
            // Tasks start as they are added, so every URL must already be served or a task could
            // fail.
            foreach (DownloadInfo info in infos)
                mManager.AddNewTask(info);
        }

        int CountIn(DownloadTaskState state)
        {
            return mManager.Tasks.Count(task => task.State == state);
        }

        [Fact]
        public void SavedListLoadsBackAndResumes()
        {
            byte[] data = TestHttpServer.RandomBytes(256 * 1024);
            string url = mServer.Add("data.bin", data);
            mServer.SendSlowly();
            // Asks for four parts so the part offsets and sizes can be compared after reloading.
            mManager.AddNewTask(new DownloadInfo(url, Folder, "", 4, ""));
            DownloadTask task = mManager.Tasks[0];
            WaitFor(() => task.FileDownloader.BytesDownloaded > 0);
            // Saved while bytes are arriving, so the XML holds the Downloading state.
            mManager.SaveToXmlFile();
            string saved = File.ReadAllText("DownloadTasks.xml");
            mManager.StopTask(task);
            // Puts back the copy taken mid-download, in case stopping the task wrote the file
            // again.
            File.WriteAllText("DownloadTasks.xml", saved);

            DownloadManager loaded = new DownloadManager();
            loaded.LoadFromXmlFile();

            Assert.Contains("State=\"Downloading\"", saved);
            DownloadTask back = Assert.Single(loaded.Tasks);
            // A task saved as Downloading comes back as Stop and does not start on its own.
            Assert.Equal(DownloadTaskState.Stop, back.State);
            Assert.Equal(url, back.DownloadInfo.Uri.ToString());
            Assert.Equal(task.DownloadInfo.LocalFileName, back.DownloadInfo.LocalFileName);
            Assert.Equal(4, back.DownloadInfo.ChunkCount);
            Assert.Equal(task.FileDownloader.Parts.Select(part => part.DownloadOffset + ":" + part.PartSize),
                back.FileDownloader.Parts.Select(part => part.DownloadOffset + ":" + part.PartSize));
            // Resuming at full speed keeps the test short; the chunk size stays at 1 KB.
            mServer.ChunkDelay = 0;
            loaded.StartTask(back);
            WaitFor(() => back.State == DownloadTaskState.DownloadFinished);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Folder, "data.bin")));
        }

        [Fact]
        public void TaskSavedBeforeItsFileNameIsWorkedOutLoadsBackWithIt()
        {
            // No manager or server is needed; the task is saved straight from its DownloadInfo.
            DownloadTask task = new DownloadTask(new DownloadInfo("http://127.0.0.1/files/a.zip", Folder, "", 1, ""));
            XmlElement node = new XmlDocument().CreateElement("DownloadTask");
            task.SaveToXmlNode(node);
            DownloadTask back = new DownloadTask();

            back.LoadFromXmlNode(node);

            // The loaded task works out "a.zip" from the URL, as a fresh DownloadInfo does.
            Assert.Equal(Path.Combine(Folder, "a.zip"), back.DownloadInfo.LocalFileName);
        }

        [Fact]
        public void QueueLimitHoldsForTasksAddedTogether()
        {
            DownloadOption.Options.MaxRunTaskCount = 1;
            mServer.SendSlowly();
            AddTasks(4, 64 * 1024);

            // Checked just after adding: slow sending keeps the first task running, so the other
            // three stay in Wait.
            Assert.Equal(1, CountIn(DownloadTaskState.Downloading));
            Assert.Equal(3, CountIn(DownloadTaskState.Wait));
            // Records the largest count of Downloading tasks seen at any 50 ms poll until all four
            // finish; an overlap between polls would not be caught.
            int most = 0;
            WaitFor(() =>
            {
                most = System.Math.Max(most, CountIn(DownloadTaskState.Downloading));
                return CountIn(DownloadTaskState.DownloadFinished) == 4;
            });
            Assert.Equal(1, most);
        }

        [Fact]
        public void DeletedWaitingTaskNeverStarts()
        {
            DownloadOption.Options.MaxRunTaskCount = 1;
            // Without SendSlowly the first 64 KB task finishes quickly, and the deleted task must
            // still not start after it.
            AddTasks(2, 64 * 1024);
            DownloadTask waiting = mManager.Tasks[1];

            mManager.DeleteTask(waiting);

            WaitFor(() => !mManager.HasRunningTask);
            // Deleting a waiting task leaves its state as Wait, and 1.bin is never written.
            Assert.Equal(DownloadTaskState.Wait, waiting.State);
            Assert.False(File.Exists(Path.Combine(Folder, "1.bin")));
        }

        [Fact]
        public void StopAllStopsRunningAndWaitingTasks()
        {
            DownloadOption.Options.MaxRunTaskCount = 2;
            mServer.SendSlowly();
            AddTasks(4, 128 * 1024);
            // Waits until both running tasks have data, so StopAll meets two running and two
            // waiting tasks.
            WaitFor(() => mManager.Tasks.Count(task => task.FileDownloader.BytesDownloaded > 0) >= 2);

            mManager.StopAll();

            Assert.Equal(4, CountIn(DownloadTaskState.Stop));
            // After every aborted answer has ended, the states are checked again, so no task
            // restarts when its connection closes.
            WaitFor(() => mServer.Busy == 0);
            Assert.Equal(4, CountIn(DownloadTaskState.Stop));
            Assert.False(mManager.HasRunningTask);
        }

        [Fact]
        public void TasksEndingTogetherLeaveTheWholeList()
        {
            DownloadOption.Options.MaxRunTaskCount = 8;
            // Holding every bounded range lets all eight one-part tasks reach the server before
            // any gets data.
            mServer.PartGate.Reset();
            AddTasks(8, 16 * 1024);
            WaitFor(() => mServer.Waiting == 8);

            // Releasing the gate lets the eight parts finish at nearly the same time.
            mServer.PartGate.Set();

            WaitFor(() => !mManager.HasRunningTask);
            // The last save may still be running when the queue empties.
            WaitFor(() =>
            {
                DownloadManager loaded = new DownloadManager();
                loaded.LoadFromXmlFile();
                // Every finished task must appear in the saved list, not only the last one to end;
                // polling for up to 10 s gives the final save time to land.
                return loaded.Tasks.Count(task => task.State == DownloadTaskState.DownloadFinished) == 8;
            }, 10);
        }
    }
}
