/*
 * Downloads the URL given on the command line into a folder, printing progress once a second until
 * the manager has no running task. It exits with 2 on a usage error, 0 if the task ends as
 * DownloadFinished and 1 for any other end state. Before exiting it saves the task list as XML.
 */
using System;
using System.Threading;
using MelteRel.Net;

namespace MelteRel.Examples
{
    /// <summary>
    /// Downloads one URL through a DownloadManager: DownloadExample URL [FOLDER].
    /// </summary>
    public static class DownloadExample
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DownloadExample URL [FOLDER]");
                return 2;
            }
            // Without a second argument the file goes to the current folder.
            DownloadInfo info = new DownloadInfo(args[0]);
            info.LocalPath = args.Length > 1 ? args[1] : Environment.CurrentDirectory;
            DownloadManager manager = new DownloadManager();
            // Adding the task also starts it, so the loop below sees it running.
            manager.AddNewTask(info);
            DownloadTask task = manager.Tasks[0];

            // Polls the manager rather than the task, so the loop ends however the task ends,
            // whether it finishes, stops or fails.
            while (manager.HasRunningTask)
            {
                FileDownload download = task.FileDownloader;
                Console.WriteLine("{0} {1}/{2} bytes {3:P0} {4} B/s", task.State,
                    download.BytesDownloaded, download.FileSize, download.Percent, download.Speed);
                Thread.Sleep(1000);
            }
            Console.WriteLine("{0} {1}", task.State, info.LocalFileName);
            // Writes DownloadTasks.xml into the current folder.
            manager.SaveToXmlFile();
            return task.State == DownloadTaskState.DownloadFinished ? 0 : 1;
        }
    }
}
