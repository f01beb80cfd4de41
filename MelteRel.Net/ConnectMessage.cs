using System;

namespace MelteRel.Net
{
  /// <summary>
  /// 连接消息类
  /// </summary>
  public class ConnectMessage
  {
    /// <summary>
    /// Millisecond precision keeps header lines logged in the same second distinguishable.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// 默认的构造函数
    /// </summary>
    public ConnectMessage()
    {
    }

    /// <summary>
    /// 带参数的构造函数
    /// </summary>
    /// <param name="type">消息类型</param>
    /// <param name="content">消息内容</param>
    public ConnectMessage(MessageType type, string content)
    {
      mType = type;
      // The time is stamped when the message is built, not when it is shown.
      mTime = DateTime.Now;
      mContent = content;
    }

    /// <summary>
    /// 带参数的构造函数
    /// </summary>
    /// <param name="type">消息类型</param>
    /// <param name="time">消息产生的时间</param>
    /// <param name="content">消息内容</param>
    public ConnectMessage(MessageType type, DateTime time, string content)
    {
      mType = type;
      mTime = time;
      mContent = content;
    }

    #region 字段
    private DateTime mTime;
    private MessageType mType = MessageType.Info;
    private string mContent = string.Empty;
    #endregion

    #region 属性

    /// <summary>
    /// 获取或设置消息类型
    /// </summary>
    public MelteRel.Net.MessageType MessageType
    {
      get { return mType; }
      set { mType = value; }
    }

    /// <summary>
    /// 获取或设置消息产生的时间
    /// </summary>
    public DateTime Time
    {
      get { return mTime; }
      set { mTime = value; }
    }

    /// <summary>
    /// 获取或设置消息内容
    /// </summary>
    public string Content
    {
      get { return mContent; }
      set { mContent = value; }
    }

    #endregion
  }
}
