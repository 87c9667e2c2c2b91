using System;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.CoreImpl
{
  /// <summary>
  /// What a connection knows of the device it talks to: its control endpoint.
  /// </summary>
  public class DeviceInfo
  {
    private CIpv4Hpai m_RemoteConfigEP;

    public DeviceInfo(CIpv4Hpai remoteConfigEP)
    {
      m_RemoteConfigEP = remoteConfigEP;
    }

    public CIpv4Hpai RemoteConfigEP
    {
      get
      {
        return m_RemoteConfigEP;
      }
    }

    public override string ToString()
    {
      return "KNXnet/IP device at " + m_RemoteConfigEP.ToString();
    }
  }
}
