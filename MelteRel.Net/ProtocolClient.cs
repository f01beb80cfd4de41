/*
 * Base for protocol clients. It holds the read buffer, the current command and the events a
 * download raises, and it has helpers that build requests and responses. GetProtocol picks the
 * client by URI scheme: an HttpClient for http, and null for any other scheme. Setting
 * DownloadCommand to Stop calls the subclass's StopDownload at once, while subclasses also poll
 * mCommand during a download. BeginDownload runs Download asynchronously through a delegate.
 */
using System;
using System.Net;
using System.Diagnostics;

namespace MelteRel.Net
{
  /// <summary>
  /// 协议客户类
  /// </summary>
  public abstract class ProtocolClient
  {
    static ProtocolClient()
    {
      // The static constructor runs once before the type is first used. It raises the connection
      // limit per host, so several parts can hold connections to the same server at once.
      ServicePointManager.DefaultConnectionLimit = 100;
    }
    /// <summary>
    /// 默认的构造函数
    /// </summary>
    protected ProtocolClient()
    {
    }

    public event EventHandler DownloadStart;
    public event DownloadDataReceivedEventHandler DataReceived;
    public event ErrorOccuredEventHander ErrorOccured;

    /// <summary>
    /// 缓冲
    /// </summary>
    protected byte[] mBuffer;

    /// <summary>
    /// 停止下载
    /// </summary>
    public abstract void StopDownload();

    /// <summary>
    /// Shared with subclasses, which check it between steps to stop early.
    /// </summary>
    protected FileDownloadCommands mCommand = FileDownloadCommands.Empty;

    /// <summary>
    /// 下载命令
    /// </summary>
    public FileDownloadCommands DownloadCommand
    {
      get { return mCommand; }
      set
      {
        mCommand = value;
        // Any other command is only stored; only Stop triggers an immediate action.
        if(mCommand == FileDownloadCommands.Stop)
        {
          StopDownload();
        }
      }
    }

    /// <summary>
    /// 释放
    /// </summary>
    public abstract void Close();

    /// <summary>
    /// 重置缓冲
    /// </summary>
    protected void ResetBuffer()
    {
      // Each call replaces the array, so a later change to BufferSize takes effect on the next
      // read.
      mBuffer = new byte[DownloadOption.Options.BufferSize];
    }

    /// <summary>
    /// 创建请求
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    protected WebRequest CreateRequest(Uri uri)
    {
      return HttpWebRequest.Create(uri);
    }

    /// <summary>
    /// 创建响应
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    protected WebResponse CreateResponse(WebRequest request)
    {
      WebResponse response = null;
      // A null request yields a null response instead of throwing; HttpClient turns that into
      // Error.
      if (request != null)
      {
        response = request.GetResponse();
      }

      return response;
    }

    /// <summary>
    /// 写入到日志中
    /// </summary>
    /// <param name="header">请求头信息，或响应头信息</param>
    protected void WriteHeaders(WebHeaderCollection header)
    {
      foreach (string s in header.Keys)
      {
        Debug.WriteLine(string.Format("{0}:{1}", s, header[s]));
      }
      Debug.WriteLine("");
    }

    /// <summary>
    /// 激发 DownloadStart 事件
    /// </summary>
    protected virtual void OnDownloadStart()
    {
      if (DownloadStart != null)
        DownloadStart(this, EventArgs.Empty);
    }

    /// <summary>
    /// 激发 DataReceived　事件
    /// </summary>
    /// <param name="receivedData"></param>
    protected virtual void OnDataReceived(long receivedData)
    {
      // Handlers get only the event arguments, with no sender.
      if (DataReceived != null)
        DataReceived(new DataReceivedEventArgs(receivedData));
    }

    /// <summary>
    /// 激发 ErrorOccured 事件
    /// </summary>
    /// <param name="exception"></param>
    protected virtual void OnErrorOccured(Exception exception)
    {
      if (ErrorOccured != null)
        ErrorOccured(new ErrorOccuredEventArgs(exception));
    }

    /// <summary>
    /// 异步下载
    /// </summary>
    /// <param name="part">文件部分</param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public IAsyncResult BeginDownload(FilePart part, AsyncCallback callback)
    {
      // The delegate runs Download on a thread-pool thread and calls callback when it returns; no
      // state object is passed.
      ProtocolDownloadCallback cb = new ProtocolDownloadCallback(Download);
      return cb.BeginInvoke(part, callback, null);
    }

    public abstract DownloadResult Download(FilePart filePart);
    public abstract void GetFileDownloadInfo(FileDownload fileDownload);

    public static ProtocolClient GetProtocol(DownloadInfo info)
    {
      // Uri.Scheme is lower case, so an https URI also reaches the null branch.
      if (info.Uri.Scheme == "http")
        return new HttpClient();
      else
        return null;
    }
  }
}
