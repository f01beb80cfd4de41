/*
 * Holds the shared download settings and runs the list of download tasks. DownloadOption is one
 * lazily created instance whose limits, such as MaxRunTaskCount, the other classes read.
 * DownloadManager keeps every task in one collection and the running or waiting ones in a second,
 * queue-like one. It subscribes to each queued task's state changes; when a task finishes, stops
 * or fails, it drops the task from the queue, starts waiting tasks up to the limit and saves the
 * list to DownloadTasks.xml in the current directory.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace MelteRel.Net
{
    public class DownloadOption
    {
        /// <summary>
        /// Created on the first read of Options; later reads return the same object, so a changed
        /// setting is seen by every reader.
        /// </summary>
        static DownloadOption mOption;

        int mMinSplitSize = 2000;
        int mMaxFileParts = 4;
        int mBufferSize = 65536;    
        int mMaxRunTaskCount = 4;
        int mMaxRetryCount = 10;
        int mWaitTime = 10000;
        int mTimeOut = 30000;
        /// <summary>
        /// The constructor sets NumberDecimalDigits to 0, so the N format with this object prints
        /// whole numbers with group separators.
        /// </summary>
        System.Globalization.NumberFormatInfo mNumInfo = new System.Globalization.NumberFormatInfo();

        private DownloadOption()
        {
            mNumInfo.NumberDecimalDigits = 0;
        }

        public static DownloadOption Options
        {
            get
            {
                if (mOption == null)
                    mOption = new DownloadOption();
                return mOption;
            }
        }

        public int MinSplitSize
        {
            get { return mMinSplitSize; }
            set { mMinSplitSize = value; }
        }
        public int MaxFileParts
        {
            get { return mMaxFileParts; }
            set { mMaxFileParts = value; }
        }
        public int BufferSize
        {
            get { return mBufferSize; }
            set { mBufferSize = value; }
        }
        public int MaxRunTaskCount
        {
            get { return mMaxRunTaskCount; }
            set {mMaxRunTaskCount = value; }
        }
        public int MaxRetryCount
        {
            get { return mMaxRetryCount; }
            set { mMaxRetryCount = value; }
        }
        public int WaitTime
        {
            get { return mWaitTime; }
            set { mWaitTime = value; }
        }
        public int TimeOut
        {
            get { return mTimeOut; }
            set { mTimeOut = value; }
        }

        public System.Globalization.NumberFormatInfo NumberFormat
        {
            get{return mNumInfo;}
        }
    }

    /// <summary>
    /// 下载管理者,管理所有的下载任务,自动检测网络连接.
    /// </summary>
    public class DownloadManager
    {
        const string DefaultConfigFile = "DownloadTasks.xml";
        /// <summary>
        /// Taken by TaskStateChanged and SaveToXmlFile, so that download threads ending together
        /// change the queue and save the list one after another.
        /// </summary>
        static readonly object mLock = new object();
        /// <summary>
        /// Set by every change to the task lists; SaveToXmlFile writes nothing while it is false.
        /// </summary>
        bool mIsDirty = false;

        DownloadTaskCollection mAllDownloadTasks = new DownloadTaskCollection();
        /// <summary>
        /// Tasks that are running or waiting to run, in the order they were queued; CheckRunTask
        /// starts waiting ones in this order.
        /// </summary>
        DownloadTaskCollection mRunningTasks = new DownloadTaskCollection();
        public DownloadManager()
        { }

        public bool HasRunningTask
        {
            get { return mRunningTasks.Count > 0; }
        }
        public DownloadTaskCollection Tasks
        {
            get { return mAllDownloadTasks; }
        }

        /// <summary>
        /// 添加新的任务.
        /// </summary>
        /// <param name="downloadInfo">下载信息.</param>
        public void AddNewTask(DownloadInfo downloadInfo)
        {
            DownloadTask task = new DownloadTask(downloadInfo);
            this.InnerAddTask(task);
        }
        /// <summary>
        /// 添加新的任务.
        /// </summary>
        /// <param name="task"></param>
        public void AddNewTask(DownloadTask task)
        {
            this.InnerAddTask(task);
        }
        /// <summary>
        /// The task joins both lists and starts only if fewer than MaxRunTaskCount tasks are
        /// downloading; otherwise it keeps its state, Wait for a new task, and CheckRunTask starts
        /// it later.
        /// </summary>
        private void InnerAddTask(DownloadTask task)
        {
            mAllDownloadTasks.Add(task);
            mRunningTasks.Add(task);
            task.DownloadStateChanged += new DownloadStateChangedEventHander(TaskStateChanged);
            int runningCount = this.GetRunningCount();
            if (runningCount < DownloadOption.Options.MaxRunTaskCount)
            {
                task.Start();
            }
            mIsDirty = true;
        }
        private void TaskStateChanged(DownloadStateChangedEventArgs e)
        {
            // Only end states matter here: the task leaves the queue, its handler is removed so
            // later changes no longer arrive, and a waiting task may take its slot. Wait and
            // Downloading changes only mark the list dirty.
            lock (mLock)
            switch (e.State)
            {
                case DownloadTaskState.DownloadFinished:
                case DownloadTaskState.Stop:
                case DownloadTaskState.Error:
                    if(mRunningTasks.Contains(e.Task))
                    {
                        e.Task.DownloadStateChanged -= new DownloadStateChangedEventHander(TaskStateChanged);
                        mRunningTasks.Remove(e.Task);
                        System.Diagnostics.Debug.WriteLine("正在执行的任务　" + mRunningTasks.Count);
                        this.CheckRunTask();
                    }
                    // Saved on every end state, even for a task already out of the queue;
                    // SaveToXmlFile takes the same lock again, which works because a thread may
                    // re-enter a Monitor lock it holds.
                    this.SaveToXmlFile();
                    break;
            }           
            mIsDirty = true;
        }

        public void DeleteTask(DownloadTask task)
        {
            // A running task is stopped before it is dropped from both lists; a waiting task is
            // just removed.
            if (task.State == DownloadTaskState.Downloading)
                task.Stop();

            mAllDownloadTasks.Remove(task);
            mRunningTasks.Remove(task);
            mIsDirty = true;
            this.CheckRunTask();           
        }

        public void StartTask(DownloadTask task)
        {
            // Finished tasks and tasks already queued are ignored, so a task is never subscribed
            // twice.
            if (task.State == DownloadTaskState.DownloadFinished 
                || mRunningTasks.Contains(task))
                return;

            task.DownloadStateChanged += new DownloadStateChangedEventHander(TaskStateChanged);
            mRunningTasks.Add(task);

            int runningCount = this.GetRunningCount();
            if (runningCount < DownloadOption.Options.MaxRunTaskCount)
            {
                task.Start();
            }
            else
            {
                // Over the limit the task is marked Wait and stays queued until CheckRunTask
                // starts it.
                task.SetState(DownloadTaskState.Wait);
            }
            mIsDirty = true;

            
        }
        public void StopTask(DownloadTask task)
        {
            // A waiting task is not stopped and stays queued, so the CheckRunTask call below may
            // start it.
            if (task.State == DownloadTaskState.Downloading)
                task.Stop();
            this.CheckRunTask();
        }

        public void StopAll()
        {
            DownloadTask task = null;
            // Walks from the end: each Stop takes the task out of the queue, and the waiting tasks
            // are stopped before a running one frees a slot, so CheckRunTask starts none of them.
            for (int i = mRunningTasks.Count - 1; i >= 0; i--)
            {
                task = mRunningTasks[i];
                if (task != null)
                    task.Stop();
            }
        }
        /// <summary>
        /// 检测有没有等待的任务,如果有等待的任务变可以下载了.则开始下载.
        /// </summary>
        private void CheckRunTask()
        {
            DownloadTask task = null;
            int runCount = this.GetRunningCount();
            // At exactly the limit the loop still runs but starts nothing, because its first check
            // returns.
            if (runCount > DownloadOption.Options.MaxRunTaskCount)
                return;
           
            //按加入队列的时间检测.
            for (int i = 0; i < mRunningTasks.Count; i++)
            {
                task = mRunningTasks[i];
                if (task == null)
                    continue;

                // Example: limit 4, 2 downloading and three waiting: the first two waiting tasks
                // start, runCount reaches 4 and the loop returns.
                if (runCount < DownloadOption.Options.MaxRunTaskCount)
                {
                    if (task.State == DownloadTaskState.Wait)
                    {
                        task.Start();
                        runCount++;
                    }
                }
                else
                    return;
            }
        }

        private int GetRunningCount()
        {
            DownloadTask task = null;
            int runCount = 0;
            // Counts by state over every task, so queued tasks in Wait take no slot.
            for (int i = 0; i < mAllDownloadTasks.Count; i++)
            {
                task = mAllDownloadTasks[i];
                if (task.State == DownloadTaskState.Downloading)
                    runCount++;
            }

            return runCount;
        }

        /// <summary>
        /// 从配置文件中载入下载任务列表.
        /// </summary>
        public void LoadFromXmlFile()
        {
            // A missing file leaves the task list unchanged; load errors go only to the debug
            // output and are not passed to the caller.
            if (!File.Exists(DefaultConfigFile))
                return;

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced in the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.Load(DefaultConfigFile);
                mAllDownloadTasks.LoadFromXmlFile(doc);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 将下载任务保存到配置文件中.
        /// </summary>
        public void SaveToXmlFile()
        {
            if (!mIsDirty)
                return;

            string tempFile = "~temp.xml";

            // Saves come from the download threads too; one at a time, so they never share the
            // temporary file.
            lock (mLock)
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration decl= doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(decl);
                mAllDownloadTasks.SaveToXmlFile(doc);

                // Saved to a temporary file first and then copied over DownloadTasks.xml, so a
                // failure while building or saving the document leaves the previous list file in
                // place.
                doc.Save(tempFile);

                File.Copy(tempFile, DefaultConfigFile, true);
                File.Delete(tempFile);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
    }
}
