/*
 * Wraps one FileDownload in a task with a state and reports state changes to subscribers such as
 * the manager. The downloader's start, finish, stop and error events are mapped onto
 * DownloadTaskState values through SetState, which raises DownloadStateChanged only when the state
 * actually changes. A task is saved as a State attribute plus a DownloadInfo child and a
 * Downloader child, and loading reads them back in that order.
 */
using System;
using System.Xml;

namespace MelteRel.Net
{
    public enum DownloadTaskState
    {
        /// <summary>
        /// 任务处于等待状态.
        /// </summary>
        Wait,
        /// <summary>
        /// 任务处于下载状态.
        /// </summary>
        Downloading,
        /// <summary>
        /// 任务下载完成.
        /// </summary>
        DownloadFinished,
        /// <summary>
        /// 任务已挂起,等待重新开始.
        /// </summary>
        Stop,
        /// <summary>
        /// 任务出错.
        /// </summary>
        Error
    }
    public delegate void DownloadStateChangedEventHander(DownloadStateChangedEventArgs e);

    public class DownloadStateChangedEventArgs : EventArgs
    {
        private DownloadTask mTask;
        private DownloadTaskState mState;
        public DownloadStateChangedEventArgs(DownloadTask task, DownloadTaskState state)
        {
            mTask = task;
            mState = state;
        }
        public DownloadTaskState State
        {
            get { return mState; }
        }
        public DownloadTask Task
        {
            get { return mTask; }
        }
    }
    public class DownloadTask
    {
        #region 事件
        public event DownloadStateChangedEventHander DownloadStateChanged;
        #endregion

        #region 字段
        DownloadTaskState mState = DownloadTaskState.Wait;
        /// <summary>
        /// The parameterless constructor keeps these default objects with no downloader events
        /// attached; LoadFromXmlNode later fills them and attaches the events.
        /// </summary>
        DownloadInfo mDownloadInfo = new DownloadInfo();
        FileDownload mFileDownloader = new FileDownload();
        #endregion

        public DownloadTask()
        { }
        public DownloadTask(DownloadInfo downloadInfo)
        {
            mDownloadInfo = downloadInfo;
            this.InitializeDownloader();
        }

        #region 属性
        public DownloadTaskState State
        {
            get { return mState; }
        }
        public DownloadInfo DownloadInfo
        {
            get { return mDownloadInfo; }
            set 
            {
                // Only hands the new info to the existing downloader; its events stay attached,
                // and a null value is passed on as well.
                if (value != mDownloadInfo)
                {
                    mDownloadInfo = value;
                    mFileDownloader.DownloadInfo = mDownloadInfo;
                }
            }
        }
        public FileDownload FileDownloader
        {
            get { return mFileDownloader; }
        }
        #endregion

        void InitializeDownloader()
        {
            if (mDownloadInfo == null)
                return;

            // Replaces the FileDownload from the field initializer with one bound to the given
            // info, then subscribes to it.
            mFileDownloader = new FileDownload(mDownloadInfo);
            this.AttachDownloaderEvents();
        }
        private void AttachDownloaderEvents()
        {
            if (mFileDownloader == null)
                return;

            mFileDownloader.FileDownloadStart += new EventHandler(FileDownloaderStart);
            mFileDownloader.FileDownloadFinished += new EventHandler(FileDownloaderFinished);
            mFileDownloader.FileDownloadStop += new EventHandler(FileDownloadStopped);
            mFileDownloader.FileDownloadErrorOccured += new EventHandler(FileDownloaderErrorOccured);
        }

        private void DetachDownloaderEvents()
        {
            if (mFileDownloader == null)
                return;

            // Removing with a new delegate works because delegates to the same method on the same
            // instance compare equal.
            mFileDownloader.FileDownloadStart -= new EventHandler(FileDownloaderStart);
            mFileDownloader.FileDownloadFinished -= new EventHandler(FileDownloaderFinished);
            mFileDownloader.FileDownloadStop -= new EventHandler(FileDownloadStopped);
            mFileDownloader.FileDownloadErrorOccured -= new EventHandler(FileDownloaderErrorOccured);
        }

        public void Start()
        {
            // Counts as running from here on, before the worker thread raises FileDownloadStart.
            SetState(DownloadTaskState.Downloading);
            if (mFileDownloader != null)
                mFileDownloader.StartDownload();
        }
        public void Stop()
        {
            // Only asks the downloader to stop; the state becomes Stop when the downloader raises
            // FileDownloadStop.
            if (mFileDownloader != null)
                mFileDownloader.StopDownload();
        }

        public void SaveToXmlNode(XmlElement node)
        {
            XmlDocument doc = node.OwnerDocument;

            node.SetAttribute("State", this.mState.ToString());

            //DownloadInfo
            XmlElement n1 = doc.CreateElement("DownloadInfo");
            mDownloadInfo.SaveToXmlNode(n1);
            node.AppendChild(n1);
            //Downloader node  
            XmlElement n2 = doc.CreateElement("Downloader");
            mFileDownloader.SaveToXmlNode(n2);
            node.AppendChild(n2);
        }
        public void LoadFromXmlNode(XmlElement node)
        {
            if (node.Attributes["State"] != null)
            {
                // Enum.Parse throws on a name that is not a DownloadTaskState. A task saved while
                // downloading comes back as Stop, since no download is running after loading.
                mState = (DownloadTaskState)Enum.Parse(typeof(DownloadTaskState),
                    node.Attributes["State"].Value);
                if (mState == DownloadTaskState.Downloading)
                    mState = DownloadTaskState.Stop;
            }
            if (mDownloadInfo == null)
                mDownloadInfo = new DownloadInfo();
            // Relies on the order SaveToXmlNode writes: the first child is the DownloadInfo
            // element and the last the Downloader element; a non-element child in either place
            // gives null here.
            XmlElement infoNode = node.FirstChild as XmlElement;
            mDownloadInfo.LoadFromXmlNode(infoNode);

            // An existing downloader is kept and given the loaded info rather than rebuilt.
            if (mFileDownloader == null)
                mFileDownloader = new FileDownload(this.mDownloadInfo);
            else
                mFileDownloader.DownloadInfo = this.mDownloadInfo;
            XmlElement downloader = node.LastChild as XmlElement;
            mFileDownloader.LoadFromXmlNode(downloader);

            this.AttachDownloaderEvents();
        }
        public void SetState(DownloadTaskState state)
        {
            // Setting the current state again does nothing, so the Downloading set by Start and
            // again by FileDownloadStart notifies only once.
            if (mState != state)
            {
                System.Diagnostics.Debug.WriteLine("下载任务的状态发生变化 旧状态　" + mState + " 新状态　" + state);
                mState = state;
                OnDownloadStateChanged();
            }
        }

        #region 回叫函式
        void FileDownloaderErrorOccured(object sender, EventArgs e)
        {
            SetState(DownloadTaskState.Error);
        }
        void FileDownloadStopped(object sender, EventArgs e)
        {
            SetState(DownloadTaskState.Stop);
        }
        void FileDownloaderFinished(object sender, EventArgs e)
        {
            SetState(DownloadTaskState.DownloadFinished);
        }
        void FileDownloaderStart(object sender, EventArgs e)
        {
            SetState(DownloadTaskState.Downloading);
        }
        #endregion

        #region 发送事件
        protected virtual void OnDownloadStateChanged()
        {
            // The event carries the task and the state just stored; handlers run synchronously on
            // whichever thread called SetState.
            if (DownloadStateChanged != null)
                DownloadStateChanged(
                    new DownloadStateChangedEventArgs(this, mState));
        }
        #endregion 

    }
}
