using System;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.ComponentModel;
using System.Timers;
using System.Threading;
using System.Xml;

namespace MelteRel.Net
{
  /// <summary>
  /// 文件下载类
  /// </summary>
  public class FileDownload
  {
    #region 构造函数

    /// <summary>
    /// 默认的构造函数
    /// </summary>
    public FileDownload()
    {
      // The retry budget is read once per instance; each timeout spends one retry.
      mMaxReTryCount = DownloadOption.Options.MaxRetryCount;
      // Created without a due time, so it stays idle until ReTryDownload arms it.
      mRetryTimer = new System.Threading.Timer(new TimerCallback(ReTryTimerTick));
    }

    /// <summary>
    /// 带参数的构造函数
    /// </summary>
    /// <param name="downloadInfo"></param>
    public FileDownload(DownloadInfo downloadInfo) : this()
    {
      mDownloadInfo = downloadInfo;
    }
    #endregion

    #region 字段

    private DownloadInfo mDownloadInfo;

    private long mBytesDownloaded = 0;
    private long mFileSize = 0;
    private float mPercent = 0;
    private DateTime mDownloadStartTime;
    private double mTotalSeconds = 0;
    private int mSpeed = 0;
    private int mMaxReTryCount = 10;
    private bool mSupportResume = false;
    private bool mFinished = false;
    private bool mStarted = false;
    private bool mInitializing = false;

    private System.Threading.Timer mRetryTimer;
    private BackgroundWorker mBackDownloader = null;

    private List<FilePart> mParts = new List<FilePart>();
    private FileDownloadCommands mDownloadCommand = FileDownloadCommands.Empty;
    private ConnectMessageCollection mConnectionMessages = new ConnectMessageCollection();
    private ProtocolClient mProtocol = null;

    #endregion

    #region 事件

    /// <summary>
    /// 文件下载开始的委托
    /// </summary>
    public event EventHandler FileDownloadStart;

    /// <summary>
    /// 文件下载停止的委托
    /// </summary>
    public event EventHandler FileDownloadStop;

    /// <summary>
    /// 文件下载完成的委托
    /// </summary>
    public event EventHandler FileDownloadFinished;

    /// <summary>
    /// 文件下载发生错误的委托
    /// </summary>
    public event EventHandler FileDownloadErrorOccured;

    #endregion

    #region 属性
    /// <summary>
    /// 获取或设置下载信息
    /// </summary>
    public MelteRel.Net.DownloadInfo DownloadInfo
    {
      get { return mDownloadInfo; }
      set { mDownloadInfo = value; }
    }

    /// <summary>
    /// 获取文件大小
    /// </summary>
    public long FileSize
    {
      get { return mFileSize; }
    }

    /// <summary>
    /// 获取已下载的字节数
    /// </summary>
    public long BytesDownloaded
    {
      get { return mBytesDownloaded; }
    }

    /// <summary>
    /// 获取已下载的百分数
    /// </summary>
    public float Percent
    {
      get { return mPercent; }
    }

    /// <summary>
    /// 获取下载速度
    /// </summary>
    public int Speed
    {
      get { return mSpeed; }
    }

    /// <summary>
    /// 获取已下载所使用的时间
    /// </summary>
    public double TotalSeconds
    {
      get { return mTotalSeconds; }
    }

    /// <summary>
    /// 获取下载文件是否支持断续下载
    /// </summary>
    public bool SupportResume
    {
      get { return mSupportResume; }
    }

    /// <summary>
    /// 获取下载是否完成
    /// </summary>
    public bool Finished
    {
      get { return mFinished; }
    }

    /// <summary>
    /// 获取下部分的集合
    /// </summary>
    public List<FilePart> Parts
    {
      get { return mParts; }
    }

    /// <summary>
    /// 获取或设置下载命令
    /// </summary>
    public MelteRel.Net.FileDownloadCommands DownloadCommand
    {
      get { return mDownloadCommand; }
      set
      {
        mDownloadCommand = value;
        SetDownloadCommand();
      }
    }

    /// <summary>
    /// 获取连接信息的集合
    /// </summary>
    public MelteRel.Net.ConnectMessageCollection ConnectionMessages
    {
      get { return mConnectionMessages; }
    }

    #endregion

    #region 公共方法

    /// <summary>
    /// Fires on a thread-pool thread and starts a fresh background worker for the retry.
    /// </summary>
    private void ReTryTimerTick(object sender)
    {
      StartDownload();
    }

    /// <summary>
    /// 停止下载
    /// </summary>
    public void StopDownload()
    {
      // Before the first part has started, the clock has not been set and no time has passed.
      if (mStarted)
        CalculateUsedSeconds();
      // While the size probe is running there are no parts to stop yet, so the probe request
      // itself is aborted.
      if (mInitializing)
      {
        mProtocol.StopDownload();
      }
      else
      {
        mDownloadCommand = FileDownloadCommands.Stop;
        SetDownloadCommand();
      }
      OnFileDownloadStop();
    }

    /// <summary>
    /// 开始下载
    /// </summary>
    public void StartDownload()
    {
      // One worker serves every call, so a call while it is still busy starts no second run.
      if (mBackDownloader == null)
        mBackDownloader = AsyncDownload();
      if (!mBackDownloader.IsBusy)
        mBackDownloader.RunWorkerAsync();
    }

    /// <summary>
    /// 保存下载信息到Xml文件
    /// </summary>
    /// <param name="node">节点</param>
    public void SaveToXmlNode(XmlElement node)
    {
      XmlDocument doc = node.OwnerDocument;

      node.SetAttribute("FileSize", mFileSize.ToString());
      node.SetAttribute("BytesDownloaded", mBytesDownloaded.ToString());
      node.SetAttribute("Percent", mPercent.ToString());
      node.SetAttribute("TotalSeconds", mTotalSeconds.ToString());
      node.SetAttribute("Finished", mFinished.ToString());
      node.SetAttribute("Speed", mSpeed.ToString());

      // Part ranges are saved only for unfinished downloads; a finished task reloads with no
      // parts.
      if (!mFinished)
      {
        XmlElement partElement;
        foreach (FilePart part in mParts)
        {
          partElement = doc.CreateElement("Part");

          part.SaveToXmlNode(partElement);

          node.AppendChild(partElement);
        }
      }
    }

    /// <summary>
    /// 从Xml文件载入下载信息
    /// </summary>
    /// <param name="node">节点</param>
    public void LoadFromXmlNode(XmlElement node)
    {
      // DownloadInfo must be assigned before loading, because parts are rebuilt from its
      // ChunkCount.
      if (mDownloadInfo==null)
        return;

      if (node.Attributes["FileSize"] != null)
        mFileSize = long.Parse(node.Attributes["FileSize"].Value);
      if (node.Attributes["BytesDownloaded"] != null)
        mBytesDownloaded = long.Parse(node.Attributes["BytesDownloaded"].Value);
      if (node.Attributes["Percent"] != null)
        mPercent = float.Parse(node.Attributes["Percent"].Value);
      if (node.Attributes["TotalSeconds"] != null)
        mTotalSeconds = double.Parse(node.Attributes["TotalSeconds"].Value);
      if (node.Attributes["Finished"] != null)
        mFinished = bool.Parse(node.Attributes["Finished"].Value);
      if (node.Attributes["Speed"] != null)
        mSpeed = int.Parse(node.Attributes["Speed"].Value);

      // Assumes the saved Part elements number exactly ChunkCount; more elements than parts would
      // index past the list.
      if (!mFinished&&node.ChildNodes.Count>0)
      {
        CreateFileParts(mDownloadInfo.ChunkCount);
        int i = 0;
        foreach (XmlElement sNode in node.ChildNodes)
        {
          mParts[i].LoadFromXmlNode(sNode);
          mParts[i].DownloadInfo = mDownloadInfo;
          i++;
        }
      }
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 异步下载
    /// </summary>
    /// <returns>下载器</returns>
    private BackgroundWorker AsyncDownload()
    {
      BackgroundWorker asyncDownloader = new BackgroundWorker();

      asyncDownloader.WorkerSupportsCancellation = true;
      asyncDownloader.DoWork += new DoWorkEventHandler(BackDownload);

      return asyncDownloader;
    }

    /// <summary>
    /// 后台下载
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BackDownload(object sender, DoWorkEventArgs e)
    {
      Debug.WriteLine(mDownloadInfo.Uri.ToString() + "  启动下载　");
      DownloadFile();
    }

    /// <summary>
    /// 下载文件
    /// </summary>
    private void DownloadFile()
    {
      if (mDownloadInfo == null)
        return;
      OnFileDownloadStart();

      try
      {
        mInitializing = true;
        // For any scheme other than "http" GetProtocol returns null, and the next call then throws
        // outside the WebException handler.
        mProtocol = ProtocolClient.GetProtocol(mDownloadInfo);
        mProtocol.GetFileDownloadInfo(this);
        mProtocol.Close();
        mInitializing = false;
      }
      catch (WebException ex)
      {
        Debug.WriteLine("异常的状态　" + ex.Status);
        if (ex.Status == WebExceptionStatus.Timeout)
        {
          AddConnectionMessage(MessageType.Error, ex.Message);
          ReTryDownload();
          // The error event is raised only once the retry budget reaches zero, or starts at zero or
          // below; earlier timeouts only schedule a retry.
          if (mMaxReTryCount <= 0)
            OnFileDownloadErrorOccured();
        }
        else if (ex.Status == WebExceptionStatus.RequestCanceled)
        {
          OnFileDownloadStop();
        }
        else
        {
          OnFileDownloadErrorOccured();
        }
        return;
      }

      // Parts loaded from XML are reused as they are, so a resumed download keeps its saved
      // ranges.
      if (mParts.Count <= 0)
      {
        if (mSupportResume)
        {
          {
            long remainderSize = 0;
            long partSize = 0;
            if (mFileSize > DownloadOption.Options.MinSplitSize)
            {
              // Example: 1003 bytes in 4 chunks gives a remainder of 3 and chunks of 250; parts
              // start at 0, 250, 500, 750, and the last has size 253.
              remainderSize = mFileSize % mDownloadInfo.ChunkCount;
              partSize = (mFileSize - remainderSize) / mDownloadInfo.ChunkCount;

              CreateFileParts(mDownloadInfo.ChunkCount);

              for (int i = 0; i < mParts.Count; i++)
              {
                mParts[i].DownloadInfo = mDownloadInfo;
                mParts[i].DownloadOffset = i * partSize;
                if (i == mDownloadInfo.ChunkCount - 1)
                {
                  mParts[i].PartSize = partSize + remainderSize;
                }
                else
                {
                  // PartSize is used as an inclusive end offset, so size minus one keeps
                  // neighbouring ranges from overlapping.
                  mParts[i].PartSize = partSize - 1;
                }
              }
            }
            else
            {
              CreateFileParts(1);
              mParts[0].Name = "0";
              mParts[0].DownloadInfo = mDownloadInfo;
              mParts[0].DownloadOffset = 0;
              mParts[0].PartSize = mFileSize;
            }
          }
        }
        else
        {
          CreateFileParts(1);
          mParts[0].Name = "0";
          mParts[0].DownloadInfo = mDownloadInfo;
          mParts[0].DownloadOffset = 0;
          mParts[0].PartSize = mFileSize;
        }
      }

      foreach (FilePart part in mParts)
      {
        // Finished parts get no handlers and are not restarted. A part started before has its
        // handlers already, so they are taken off first and each event is handled once.
        if (part.Finished)
          continue;
        part.PartDownloadStart -= new EventHandler(PartDownloadStarted);
        part.PartDownloadFinished -= new EventHandler(PartDownloadFinished);
        part.PartDataReceived -= new DownloadDataReceivedEventHandler(PartDataReceived);
        part.PartDownloadStopped -= new EventHandler(PartDownloadStopped);
        part.PartErrorOccured -= new ErrorOccuredEventHander(PartErrorOccured);
        part.PartDownloadStart += new EventHandler(PartDownloadStarted);
        part.PartDownloadFinished += new EventHandler(PartDownloadFinished);
        part.PartDataReceived += new DownloadDataReceivedEventHandler(PartDataReceived);
        part.PartDownloadStopped += new EventHandler(PartDownloadStopped);
        part.PartErrorOccured += new ErrorOccuredEventHander(PartErrorOccured);

        part.AsyncDownload();
      }
    }

    /// <summary>
    /// 当接收到数据时事件，计算总共下载的大小，以及百分数
    /// </summary>
    /// <param name="e"></param>
    private void PartDataReceived(DataReceivedEventArgs e)
    {
      // Recomputed from every part each time rather than adding the event's byte count. Parts
      // report on their own threads, so one at a time sums the bytes and moves the clock, and
      // the total is set only once it is whole.
      lock (mParts)
      {
        long bytesDownloaded = 0;
        foreach (FilePart part in mParts)
        {
          bytesDownloaded += part.BytesDownloaded;
        }
        mBytesDownloaded = bytesDownloaded;

        CalculateUsedSeconds();
        CalculateSpeed();

        if (mFileSize != 0)
          mPercent = (float)mBytesDownloaded / (float)mFileSize;
      }
    }

    /// <summary>
    /// 当文件下载完成后的事件，检测各部分是否完成，然后计算总下载百分比和下载所耗时间，以及下载速度
    /// 下载速度单位为　字节/秒
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PartDownloadFinished(object sender, EventArgs e)
    {
      // Only the last part to finish gets past this loop and marks the whole file finished.
      foreach (FilePart part in mParts)
      {
        if (!part.Finished)
          return;
      }

      CalculateUsedSeconds();
      CalculateSpeed();

      Debug.WriteLine("总共使用的秒数　" + mTotalSeconds);
      Debug.WriteLine("Speed : " + mSpeed);

      if (mFileSize != 0)
        mPercent = (float)mBytesDownloaded / (float)mFileSize;

      mFinished = true;
      mStarted = false;
      OnFileDownloadFinished();
      GC.Collect();
    }

    /// <summary>
    /// 当文件部分开始下载后的事件
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PartDownloadStarted(object sender, EventArgs e)
    {
      // The first part to start sets the clock; later parts don't reset it.
      if (!mStarted)
      {
        Debug.WriteLine(mDownloadInfo.LocalFileName + " 下载开始 ");
        mDownloadStartTime = DateTime.Now;
        mStarted = true;
      }
    }

    /// <summary>
    /// 当部分停止下载后的事件
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PartDownloadStopped(object sender, EventArgs e)
    {
      // The stop event fires only once every part carries the Stop command.
      foreach (FilePart part in mParts)
      {
        if (part.DownloadCommand != FileDownloadCommands.Stop)
          return;
      }

      mStarted = false;
      OnFileDownloadStop();
      GC.Collect();
    }

    /// <summary>
    /// A part whose retries ran out fails the whole download.
    /// </summary>
    /// <param name="e"></param>
    private void PartErrorOccured(ErrorOccuredEventArgs e)
    {
      mStarted = false;
      OnFileDownloadErrorOccured();
    }

    /// <summary>
    /// 指定数量创建　FilePart
    /// </summary>
    /// <param name="count"></param>
    private void CreateFileParts(int count)
    {
      for (int i = 0; i < count; i++)
      {
        mParts.Add(new FilePart());
      }
    }

    /// <summary>
    /// 设置下载命令
    /// </summary>
    private void SetDownloadCommand()
    {
      if (mParts != null)
      {
        foreach (FilePart part in mParts)
        {
          if (part.Finished)
            continue;
          part.DownloadCommand = mDownloadCommand;
        }
      }
    }

    /// <summary>
    /// 单独设置文件大小
    /// </summary>
    /// <param name="fileSize">文件大小</param>
    internal void SetFileSize(long fileSize)
    {
      mFileSize = fileSize;
    }

    /// <summary>
    /// 设置是否支持续传
    /// </summary>
    /// <param name="resume"></param>
    internal void SetSupportResume(bool resume)
    {
      mSupportResume = resume;
    }

    /// <summary>
    /// 计算总共下载所耗的时间，单位秒
    /// </summary>
    private void CalculateUsedSeconds()
    {
      // Time is added in slices and the start is moved forward, so calling this repeatedly never
      // counts the same interval twice.
      TimeSpan ts = DateTime.Now - mDownloadStartTime;
      mTotalSeconds += ts.TotalSeconds;
      mDownloadStartTime = DateTime.Now;
    }

    /// <summary>
    /// 计算下载速度　字节/秒
    /// </summary>
    private void CalculateSpeed()
    {
      // Example: 500000 bytes over 4 seconds gives a speed of 125000 bytes per second.
      if (mTotalSeconds != 0)
        mSpeed = (int)(mBytesDownloaded / mTotalSeconds);
    }

    /// <summary>
    /// 重试
    /// </summary>
    private void ReTryDownload()
    {
      // The budget is spent before the check, so a budget of 10 allows 9 retries.
      mMaxReTryCount--;
      if (mMaxReTryCount > 0)
      {
        // A period of zero makes the timer fire once after the wait.
        mRetryTimer.Change(DownloadOption.Options.WaitTime, 0);
      }
    }

    /// <summary>
    /// 内部增加连接消息
    /// </summary>
    /// <param name="type"></param>
    /// <param name="content"></param>
    private void AddConnectionMessage(MessageType type, string content)
    {
      Debug.WriteLine("FileDownload : " + content);
      mConnectionMessages.Add(new ConnectMessage(type, content));
    }

    /// <summary>
    /// 供协议客户资源类增加连接消息
    /// </summary>
    /// <param name="type"></param>
    /// <param name="headers"></param>
    internal void AddConnectionMessage(MessageType type, System.Net.WebHeaderCollection headers)
    {
      foreach(string s in headers)
      {
        AddConnectionMessage(type, string.Format("{0}:{1}", s, headers[s]));
      }
    }

    /// <summary>
    /// 激发　FileDownloadStart　事件
    /// </summary>
    protected virtual void OnFileDownloadStart()
    {
      if (FileDownloadStart != null)
        FileDownloadStart(this, EventArgs.Empty);
    }

    /// <summary>
    /// 激发 FileDownloadStop 事件
    /// </summary>
    protected virtual void OnFileDownloadStop()
    {
      if (FileDownloadStop != null)
        FileDownloadStop(this, EventArgs.Empty);
    }

    /// <summary>
    /// 激发　FileDownloadFinished 事件
    /// </summary>
    protected virtual void OnFileDownloadFinished()
    {
      if (FileDownloadFinished != null)
        FileDownloadFinished(this, EventArgs.Empty);
    }

    /// <summary>
    /// 激发　FileDownloadErrorOccured 事件
    /// </summary>
    protected virtual void OnFileDownloadErrorOccured()
    {
      if (FileDownloadErrorOccured != null)
        FileDownloadErrorOccured(this, EventArgs.Empty);
    }
    #endregion
  }
}
