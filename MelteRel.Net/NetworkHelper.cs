/*
 * Reports whether any network connection is available, as given by NetworkInterface.
 */
using System.Net.NetworkInformation;

namespace MelteRel.Net
{
  /// <summary>
  /// 网络助手类
  /// </summary>
  public static class NetworkHelper
  {
    public static bool IsNetworkAvaliable
    {
      get
      {
        return NetworkInterface.GetIsNetworkAvailable();
      }
    }
  }
}
