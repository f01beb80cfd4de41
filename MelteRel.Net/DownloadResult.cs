using System;

namespace MelteRel.Net
{
    /// <summary>
    /// 下载过程中返回的错误代码
    /// </summary>
    public enum DownloadResult
    {
        /// <summary>
        /// 发生错误
        /// </summary>
        Error,
        /// <summary>
        /// 停止下载
        /// </summary>
        Stop,
        /// <summary>
        /// 取消下载
        /// </summary>
        Cancelled,
        /// <summary>
        /// 下载并正常完成
        /// </summary>
        Finished
    }
    /// <summary>
    /// 下载数据时发生的事件
    /// </summary>
    /// <param name="e"></param>
    public delegate void DownloadDataReceivedEventHandler(DataReceivedEventArgs e);

    /// <summary>
    /// 下载过程中发生错误时的事件
    /// </summary>
    /// <param name="e"></param>
    public delegate void ErrorOccuredEventHander(ErrorOccuredEventArgs e);
    
    /// <summary>
    /// 按块下载的数据时触发的事件参数类
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        long mReceivedDatas;
        /// <summary>
        /// FilePart passes the running total of bytes for the part here, not the size of the last
        /// block.
        /// </summary>
        public DataReceivedEventArgs(long receivedData)
        {
            mReceivedDatas = receivedData;
        }
        /// <summary>
        /// 接收到的字节数.
        /// </summary>
        public long ReceivedDatas
        {
            get { return mReceivedDatas; }
        }
    }
}
