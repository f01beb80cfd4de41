/*
 * Downloads one byte range of a file through a protocol client chosen from the download info, and
 * passes progress and outcome on as events. AsyncDownload creates the client, subscribes to its
 * start, data and error events, and begins the download with DownloadFinished as the completion
 * callback. Data events add to the byte count and recompute the speed, errors use up a retry
 * budget before being reported, and the completion result picks the finished or stopped event.
 * Range, byte count and finished flag are saved to and loaded from XML so a part can resume.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace MelteRel.Net
{
    /// <summary>
    /// 文件的一块.因文件可以分解为多个.这些块都可以独立的进行下载.
    /// 每个FilePart对象都对应一个具体的IProtocol对象.
    /// </summary>
    public class FilePart
    {
        #region 字段
        string mName = string.Empty;
        /// <summary>
        /// 在整个文件中下载字节数的起始位置.
        /// </summary>
        long mDownloadOffset = 0;
        /// <summary>
        /// 本块中包含字节数.
        /// </summary>
        long mPartSize = 0;
        /// <summary>
        /// 下载到本地的字节数.
        /// </summary>
        long mBytesDownloaded = 0;
        /// <summary>
        /// 记下载速度
        /// </summary>
        int mSpeed = 0;
        /// <summary>
        /// 记录尝试下载次数.
        /// </summary>
        int mTryCount = 10;

        DownloadInfo mDownloadInfo;
        DateTime mStartTime;
        /// <summary>
        /// 本次下载开始时已下载的字节数.
        /// </summary>
        long mStartBytes = 0;
        /// <summary>
        /// 记录下载过程的总秒数.
        /// </summary>
        double mTotalSeconds = 0;
        /// <summary>
        /// Set by DownloadFinished and by loading; while true the command setter does not start a
        /// new download.
        /// </summary>
        bool mFinished = false;
        /// <summary>
        /// Starts as Empty; the setter below restarts the download only on a change from Stop to
        /// Start.
        /// </summary>
        FileDownloadCommands mDownloadCommand = FileDownloadCommands.Empty;

        /// <summary>
        /// 保存实际下载数据的对象.
        /// </summary>
        ProtocolClient mProtocol;
        ConnectMessageCollection mConnectionMessages = new ConnectMessageCollection();
        #endregion

        #region 事件
        public event EventHandler PartDownloadStart;
        public event DownloadDataReceivedEventHandler PartDataReceived;
        public event ErrorOccuredEventHander PartErrorOccured;
        public event EventHandler PartDownloadFinished;
        public event EventHandler PartDownloadStopped;
        #endregion

        #region 构造函数
        public FilePart() 
        {
            // The retry budget is read from the shared options when the part is created; later
            // changes to MaxRetryCount do not reach existing parts.
            mTryCount = DownloadOption.Options.MaxRetryCount;
        }
        public FilePart(DownloadInfo downloadInfo)
            : this()
        {
            mDownloadInfo = downloadInfo;
        }
        #endregion

        #region 属性
        /// <summary>
        /// 本块名称.
        /// </summary>
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        /// <summary>
        /// 下载的文件信息类.
        /// </summary>
        public DownloadInfo DownloadInfo
        {
            get { return mDownloadInfo; }
            set { mDownloadInfo = value; }
        }
        /// <summary>
        /// 下载字节的偏移位置.
        /// </summary>
        public long DownloadOffset
        {
            get { return mDownloadOffset; }
            set { mDownloadOffset = value; }
        }
        /// <summary>
        /// 本块的大小.
        /// </summary>
        public long PartSize
        {
            get { return mPartSize; }
            set { mPartSize = value; }
        }
        /// <summary>
        /// 实际下载到本地的字节数.
        /// </summary>
        public long BytesDownloaded
        {
            get { return mBytesDownloaded; }
            set { mBytesDownloaded = value; }
        }
        public int Speed
        {
            get { return mSpeed; }
        }
        public bool Finished
        {
            get { return mFinished; }
        }
        public FileDownloadCommands DownloadCommand
        {
            get { return mDownloadCommand; }
            set 
            {
                // The new command goes to the current protocol client, if any, before the restart
                // check.
                if (mProtocol != null)
                    mProtocol.DownloadCommand = value;
                // Resuming: a change from Stop to Start on an unfinished part begins a fresh
                // download with a new protocol client; any other change only stores the value.
                if (mDownloadCommand == FileDownloadCommands.Stop
                    && value == FileDownloadCommands.Start && !mFinished)
                    this.AsyncDownload();
                mDownloadCommand = value;
            }
        }
        public ConnectMessageCollection ConnectionMessages
        {
            get { return mConnectionMessages; }
        }
        #endregion

        /// <summary>
        /// 异步下载本块
        /// </summary>
        public void AsyncDownload()
        {
            //首先根据下载信息创建具体的协议对象.
            mProtocol = ProtocolClient.GetProtocol(mDownloadInfo);

            // 添加必要的事件.
            mProtocol.DownloadStart += new EventHandler(ProtocolDownloadStart);
            mProtocol.DataReceived += new DownloadDataReceivedEventHandler(ProtocolDataReceived);
            mProtocol.ErrorOccured += new ErrorOccuredEventHander(ProtocolErrorOccured);

            //启动异步下载
            mProtocol.BeginDownload(this, new AsyncCallback(DownloadFinished));

            // 设置开始为下载,以下必须这样设置, 
            // 因如果不设置，当第2次使用该成员时下载会立刻返回.
            mDownloadCommand = FileDownloadCommands.Start;
            mProtocol.DownloadCommand = FileDownloadCommands.Start;

            // The clock restarts here and again in ProtocolDownloadStart, where the byte count of
            // that moment becomes the speed baseline.
            mStartTime = DateTime.Now;

            System.Diagnostics.Debug.WriteLine(string.Format("Part {0} 启动下载", mName));
        }

        public void LoadFromXmlNode(XmlElement node)
        {
            if (node.Attributes["Name"] != null)
                mName = node.Attributes["Name"].Value;
            if (node.Attributes["Finished"] != null)
                mFinished = bool.Parse(node.Attributes["Finished"].Value);
            
            if (node.Attributes["DownloadOffset"] != null)
                mDownloadOffset = long.Parse(node.Attributes["DownloadOffset"].Value);
            if (node.Attributes["PartSize"] != null)
                mPartSize = long.Parse(node.Attributes["PartSize"].Value);
            if (node.Attributes["BytesDownloaded"] != null)
                mBytesDownloaded = long.Parse(node.Attributes["BytesDownloaded"].Value);
            // Only finished parts get Stop; unfinished ones keep Empty, so setting Start on them
            // does not trigger the restart in the DownloadCommand setter and they have to be
            // started through AsyncDownload.
            if (mFinished)
                mDownloadCommand = FileDownloadCommands.Stop;
        }
        public void SaveToXmlNode(XmlElement node)
        {
            // Writes the attribute names LoadFromXmlNode reads; speed, retry count and command are
            // not saved.
            node.SetAttribute("Name", mName);
            node.SetAttribute("Finished", mFinished.ToString());
            node.SetAttribute("DownloadOffset", mDownloadOffset.ToString());
            node.SetAttribute("PartSize", mPartSize.ToString());
            node.SetAttribute("BytesDownloaded", mBytesDownloaded.ToString());
        }

        #region 协议对象发送的回叫代码
        /// <summary>
        /// 协议对象发生错误时的回叫函数.
        /// </summary>
        /// <param name="e">错误的参数.</param>
        private void ProtocolErrorOccured(ErrorOccuredEventArgs e)
        {
            
            // Each error uses one retry. At zero or below the error is passed on to listeners.
            // Otherwise the handlers are removed from the old protocol object and a new download
            // starts. The count is never restored, so the budget covers the part's whole life.
            mTryCount --;
            if (mTryCount <= 0)
            {
                OnPartErrorOccured(e.Error);
            }
            else
            {
                // The failed client's handlers are removed before AsyncDownload creates a new one,
                // so a late event from it no longer reaches this part.
                mProtocol.DownloadStart -= new EventHandler(ProtocolDownloadStart);
                mProtocol.DataReceived -= new DownloadDataReceivedEventHandler(ProtocolDataReceived);
                mProtocol.ErrorOccured -= new ErrorOccuredEventHander(ProtocolErrorOccured);
                this.AsyncDownload();
            }

        }
        /// <summary>
        /// 协议对象下载数据的回叫函数.
        /// </summary>
        /// <param name="e">下载数据的参数.</param>
        private void ProtocolDataReceived(DataReceivedEventArgs e)
        {
            
            // Each event's value is added to the total, so it is treated as the bytes of one read;
            // the running total is what this part's own event passes on.
            mBytesDownloaded += e.ReceivedDatas;
            CalculateUsedSeconds();
            if (mTotalSeconds != 0)
            {
                // Bytes of this run per second, e.g. 600000 bytes over 4 seconds gives 150000. It
                // is skipped at zero seconds so the speed never becomes infinite.
                mSpeed = (int)((mBytesDownloaded - mStartBytes) / mTotalSeconds);
            }
            this.OnPartDataReceived(mBytesDownloaded);
        }
        private void ProtocolDownloadStart(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.WriteLine(string.Format("Part {0} 开始下载", mName));
            mStartTime = DateTime.Now;
            // Bytes already present when this run starts, e.g. in a resumed part, are left out of
            // the speed.
            mStartBytes = mBytesDownloaded;
            OnPartDownloadStart();
        }
        #endregion 

        private void DownloadFinished(IAsyncResult result)
        {
            // The cast works only when the download was begun through a delegate's BeginInvoke,
            // whose IAsyncResult is a remoting AsyncResult; EndInvoke returns the result and
            // rethrows any exception the download threw.
            System.Runtime.Remoting.Messaging.AsyncResult async = (System.Runtime.Remoting.Messaging.AsyncResult)result;
            ProtocolDownloadCallback method = async.AsyncDelegate as ProtocolDownloadCallback;
            DownloadResult res = method.EndInvoke(result);
            try
            {
                switch (res)
                {
                    // Cancelled and Error only clear the flag and raise no event from this method.
                    case DownloadResult.Cancelled:
                        mFinished = false;
                        break;
                    case DownloadResult.Error:
                        mFinished = false;
                        break;
                    // Only this case marks the part finished, which blocks restarts through the
                    // command setter and is saved with the part.
                    case DownloadResult.Finished:
                        mFinished = true;
                        OnPartDownloadFinished();
                        break;
                    case DownloadResult.Stop:
                        mFinished = false;
                        OnPartDownloadStopped();
                        break;
                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
        private void AddConnectionMessage(MessageType type, string content)
        {
            System.Diagnostics.Debug.WriteLine("FilePart : "+content);
            this.mConnectionMessages.Add(new ConnectMessage(type, content));
        }
        /// <summary>
        /// Stores one message per header, formatted as name:value, e.g. Content-Length:1024.
        /// </summary>
        internal void AddConnectionMessage(MessageType type, WebHeaderCollection headers)
        {
            foreach (string key in headers)
            {
                AddConnectionMessage(type, 
                    string.Format("{0}:{1}", key, headers[key]));
            }
        }

        public FileStream GetFileStream()
        {
            // OpenOrCreate keeps existing content and FileShare.Write lets several parts hold
            // write streams on the same file at once; LocalFileName is cached under a lock, so
            // every part gets the same name.
            return new FileStream(mDownloadInfo.LocalFileName, FileMode.OpenOrCreate, 
                FileAccess.Write, FileShare.Write);
        }

        private void CalculateUsedSeconds()
        {
            // While the command is Stop the last elapsed time is kept instead of being measured
            // again.
            if (mDownloadCommand != FileDownloadCommands.Stop)
            {
                TimeSpan ts = DateTime.Now - mStartTime;
                mTotalSeconds = ts.TotalSeconds;
            }
        }

        #region

        protected virtual void OnPartDownloadStart()
        {
            if (PartDownloadStart != null)
                PartDownloadStart(this, EventArgs.Empty);
        }
        protected virtual void OnPartDataReceived(long receivedData)
        {
            if (PartDataReceived != null)
                PartDataReceived(new DataReceivedEventArgs(receivedData));
        }
        protected virtual void OnPartErrorOccured(Exception exception)
        {
            if (PartErrorOccured != null)
                PartErrorOccured(new ErrorOccuredEventArgs(exception));
        }
        protected virtual void OnPartDownloadFinished()
        {
            if (PartDownloadFinished != null)
                PartDownloadFinished(this, EventArgs.Empty);
        }
        protected virtual void OnPartDownloadStopped()
        {
            if (PartDownloadStopped != null)
                PartDownloadStopped(this, EventArgs.Empty);
        }
        #endregion 
    }
}
