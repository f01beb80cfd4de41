/*
 * Carries the exception of a failed download step to error handlers, which read it through Error.
 */
using System;

namespace MelteRel.Net
{
  /// <summary>
  /// 发生错误事件参数类
  /// </summary>
  public class ErrorOccuredEventArgs : EventArgs
  {
    private Exception mException;
    public ErrorOccuredEventArgs(Exception exception)
    {
      mException = exception;
    }

    public Exception Error
    {
      get { return mException; }
    }
  }
}
