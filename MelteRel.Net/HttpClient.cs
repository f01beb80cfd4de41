/*
 * Does the HTTP side of a download. GetFileDownloadInfo sends a request for the range from byte 0
 * to learn the file size and whether ranges are honoured. Download fetches one part's remaining
 * byte range and writes it into the part's file stream at the matching offset. A stop command is
 * checked before the request, before the response and after each buffer. StopDownload aborts a
 * request that is still waiting for its reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Diagnostics;

namespace MelteRel.Net
{
  /// <summary>
  /// HTTP协议的客户类
  /// </summary>
  public class HttpClient : ProtocolClient
  {
    /// <summary>
    /// Set while GetFileDownloadInfo sends its probe, so StopDownload can abort that request too.
    /// </summary>
    private bool mInitialize = false;
    private HttpWebRequest mRequest = null;
    private HttpWebResponse mResponse = null;

    /// <summary>
    /// 默认的构造函数
    /// </summary>
    public HttpClient()
    {
    }

    /// <summary>
    /// 停止下载
    /// </summary>
    public override void StopDownload()
    {
      mCommand = FileDownloadCommands.Stop;
      // A request is aborted only during the probe or while it has no response yet. Once a
      // response exists, the read loop sees the Stop command and returns after its current buffer.
      if (mInitialize || (mRequest != null && mResponse == null))
        mRequest.Abort();

    }

    /// <summary>
    /// 释放
    /// </summary>
    public override void Close()
    {
      if (mRequest != null)
        mRequest.Abort();
      if (mResponse != null)
        mResponse.Close();
    }

    /// <summary>
    /// 断续传送下载
    /// </summary>
    /// <param name="filePart"></param>
    /// <returns></returns>
    public override DownloadResult Download(FilePart filePart)
    {
      if (filePart.DownloadInfo == null)
        return DownloadResult.Error;

      try
      {
        // A stop set before the request is built returns Stop without contacting the server.
        if (mCommand == FileDownloadCommands.Stop)
        {
          return DownloadResult.Stop;
        }
        mRequest = CreateRequest(filePart.DownloadInfo.Uri) as HttpWebRequest;

        mRequest.MaximumAutomaticRedirections = 99;
        // A value of -1 puts no limit on the length of the response headers.
        mRequest.MaximumResponseHeadersLength = -1;
        mRequest.Credentials = CredentialCache.DefaultCredentials;

        mRequest.Timeout = DownloadOption.Options.TimeOut;

        // 计算文件下载起始和结束位置
        long from = filePart.DownloadOffset + filePart.BytesDownloaded;
        // The range is inclusive. With DownloadOffset 1000, PartSize 499 and 100 bytes already
        // written, the request asks for bytes 1100 to 1499.
        long to = filePart.DownloadOffset + filePart.PartSize;

        mRequest.AddRange(from, to);

        Debug.WriteLine(filePart.Name + " 方法 " + mRequest.Method);
        filePart.AddConnectionMessage(MessageType.Request, mRequest.Headers);
      }
      catch (WebException e)
      {
        // An abort from StopDownload shows up as RequestCanceled and is reported as Stop rather
        // than as an error.
        if (e.Status == WebExceptionStatus.RequestCanceled)
        {
          return DownloadResult.Stop;
        }
      }
      catch (Exception e)
      {
        OnErrorOccured(e);
        return DownloadResult.Error;
      }

      try
      {
        if (mCommand == FileDownloadCommands.Stop)
        {
          return DownloadResult.Stop;
        }
        Debug.WriteLine(filePart.Name + "开始获取响应  " + mRequest.GetHashCode());
        // CreateResponse gives null only when the request is null.
        mResponse = CreateResponse(mRequest) as HttpWebResponse;
        if (mResponse == null)
          return DownloadResult.Error;
        Debug.WriteLine(filePart.Name + "已获取响应");
        // A 200 reply carries the whole file, so the part is written again from its start.
        if (mResponse.StatusCode == HttpStatusCode.OK)
          filePart.BytesDownloaded = 0;
        filePart.AddConnectionMessage(MessageType.Response, mResponse.Headers);
      }
      catch (WebException e)
      {
        // Aborting while waiting for the reply maps to Stop. Any other web error is passed to
        // ErrorOccured handlers, and the part ends with Error.
        if (e.Status == WebExceptionStatus.RequestCanceled)
        {
          return DownloadResult.Stop;
        }

        OnErrorOccured(e);
        return DownloadResult.Error;
      }
      if (mCommand == FileDownloadCommands.Stop)
      {
        return DownloadResult.Stop;
      }

      long totalLen = 0;
      int rbytes = 0;
      Stream ns = null;
      FileStream fs = null;

      try
      {
        ns = mResponse.GetResponseStream();

        fs = filePart.GetFileStream();
        // Writing resumes where the part left off. After a 200 reply, BytesDownloaded is 0, so
        // writing starts again at DownloadOffset.
        fs.Seek(filePart.DownloadOffset + filePart.BytesDownloaded, SeekOrigin.Begin);
      }
      catch (Exception e)
      {
        if (fs != null)
          fs.Close();
        Close();
        OnErrorOccured(e);
        return DownloadResult.Error;
      }

      // 检测到下载开始
      OnDownloadStart();

      try
      {
        DateTime now = DateTime.Now;
        do
        {
          try
          {
            // A new buffer, sized by the options, is allocated before each read.
            ResetBuffer();

            // Read returns 0 at the end of the stream. That last pass writes nothing and reports 0
            // bytes, and then the loop ends.
            rbytes = ns.Read(mBuffer, 0, mBuffer.Length);
            totalLen = totalLen + rbytes;

            fs.Write(mBuffer, 0, rbytes);

            OnDataReceived(rbytes);

            // Returning here still runs the finally block, which closes the streams.
            if (mCommand == FileDownloadCommands.Stop)
            {
              return DownloadResult.Stop;
            }
          }
          catch (Exception e)
          {
            // A read or write failure is reported, and the part ends with Error.
            OnErrorOccured(e);
            return DownloadResult.Error;
          }
        } while (rbytes > 0);

        TimeSpan ts = DateTime.Now - now;
        Debug.WriteLine(string.Format("{0} 接收数据的时间 ：{1}", filePart.Name, ts));
        Debug.WriteLine(string.Format("{0} 总共接收到的大小 ：{1}", filePart.Name, totalLen));
      }
      catch (Exception e)
      {
        Debug.WriteLine(e.Message);
      }
      finally
      {
        // Runs on every exit from the read loop, so the request, response, file stream and network
        // stream are all released.
        if (mRequest != null)
          mRequest.Abort();
        if (mResponse != null)
          mResponse.Close();
        if (fs != null)
          fs.Close();
        if (ns != null)
          ns.Close();

        Close();
      }
      return DownloadResult.Finished;
    }

    /// <summary>
    /// 获取文件下载信息
    /// </summary>
    /// <param name="fileDownload"></param>
    public override void GetFileDownloadInfo(FileDownload fileDownload)
    {
      long fileSize = 0;
      bool resume = false;

      try
      {
        mInitialize = true;
        mRequest = WebRequest.Create(fileDownload.DownloadInfo.Uri) as HttpWebRequest;

        mRequest.Credentials = CredentialCache.DefaultCredentials;
        mRequest.KeepAlive = false;
        // A request for bytes from 0 to the end; a server that honours ranges answers 206 with the
        // whole file.
        mRequest.AddRange(0);

        Debug.WriteLine(mRequest.Accept);
        Debug.WriteLine(mRequest.Address);
        Debug.WriteLine(mRequest.Connection);

        fileDownload.AddConnectionMessage(MessageType.Request, mRequest.Headers);

        mResponse = mRequest.GetResponse() as HttpWebResponse;

        // For a range starting at 0, the body length is the whole file size; it is -1 when the
        // reply has no length.
        fileSize = mResponse.ContentLength;
        // Only a 206 reply counts as resumable; a server that ignores ranges answers 200 with the
        // whole file, which is then fetched in one part.
        resume = mResponse.StatusCode == HttpStatusCode.PartialContent;

        mInitialize = false;

        fileDownload.AddConnectionMessage(MessageType.Response, mResponse.Headers);

        fileDownload.SetFileSize(fileSize);
        fileDownload.SetSupportResume(resume);
      }
      catch (WebException ex)
      {
        Debug.WriteLine(ex.Message);
        // Errors are logged and rethrown to the caller; FileDownload.DownloadFile then acts on the
        // WebException status.
        throw ex;
      }
      catch (Exception ex)
      {
        Debug.WriteLine(ex.Message);
        throw ex;
      }
      finally
      {
        // The probe's request and response are released whether it succeeded or failed.
        if (mRequest != null)
          mRequest.Abort();
        if (mResponse != null)
          mResponse.Close();
      }
    }
  }
}
