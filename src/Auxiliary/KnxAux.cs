using System;
using System.Net;

namespace Knx.Auxiliary
{
  public class KnxAux
  {
    /// <summary>
    /// True only on Windows 95, 98 and ME, and on Windows NT 4.
    /// </summary>
    public static bool Is95NT()
    {
      OperatingSystem os = Environment.OSVersion;
      if (os.Platform == PlatformID.Win32Windows)
        return true;
      return (os.Platform == PlatformID.Win32NT) && (os.Version.Major == 4);
    }

    public static string GetEndpointString(IPEndPoint ep)
    {
      return ep.Address.ToString() + ":" + ep.Port.ToString();
    }
  }

  public class CBufferConvert
  {
    /// <summary>
    /// The bytes in hex, separated by blanks, for the log.
    /// </summary>
    public static string ToString(byte[] abyData)
    {
      return BitConverter.ToString(abyData).Replace('-', ' ');
    }
  }
}
