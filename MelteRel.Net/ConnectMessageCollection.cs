/*
 * Keeps the connection messages of a download as a list and raises ConnectMessageAdded each time a
 * message goes through this class's own Add, handing listeners the new message wrapped in
 * ConnectMessageAddedEventArgs.
 */
using System;
using System.Collections.Generic;

namespace MelteRel.Net
{
    /// <summary>
    /// 添加连接消息时发生的事件.
    /// </summary>
    /// <param name="e"></param>
    public delegate void ConnectMessageAddedEventHandler(ConnectMessageAddedEventArgs e);

    /// <summary>
    /// 处理HTTP,FTP连接时候的错误信息.连接的各阶段的成功或失败信息.
    /// </summary>
    public class ConnectMessageCollection : List<ConnectMessage>
    {
        /// <summary>
        /// 只有一个属性时事件.添加消息时触发.
        /// </summary>
        public event ConnectMessageAddedEventHandler ConnectMessageAdded;
        
        public ConnectMessageCollection()
        { }
        
        /// <summary>
        /// 重要载IList的Add函数,触发ConnectMessageAdded事件.
        /// </summary>
        /// <param name="message">消息</param>
        public void Add(ConnectMessage message)
        {
            // The message is stored before the event fires, so a handler already finds it in the
            // list. This Add hides List.Add and does not override it, so calls through a
            // List<ConnectMessage> or IList reference, and AddRange or Insert, add without raising
            // the event.
            base.Add(message);
            this.OnConnectMessageAdded(message);
        }

        protected virtual void OnConnectMessageAdded(ConnectMessage message)
        {
            if (ConnectMessageAdded != null)
                ConnectMessageAdded(new ConnectMessageAddedEventArgs(message));
        }
    }
    /// <summary>
    /// ConnectMessageCollection. ConnectMessageAdded事件的参数类
    /// </summary>
    public class ConnectMessageAddedEventArgs : EventArgs
    {
        private ConnectMessage mAddedMessage;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="message">消息类</param>
        public ConnectMessageAddedEventArgs(ConnectMessage message)
        {
            mAddedMessage = message;
        }

        public ConnectMessage Message
        {
            get { return mAddedMessage; }
        }
    }
}
