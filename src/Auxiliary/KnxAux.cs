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

  public class IpFam
  {
    /// <summary>
    /// The IPv4 address as the long that new IPAddress(long) takes back: the first byte of the
    /// address is the lowest byte of the number.
    /// </summary>
    public static long v4(IPAddress address)
    {
      byte[] abyAddr = address.GetAddressBytes();
      return (uint)(abyAddr[0] | (abyAddr[1] << 8) | (abyAddr[2] << 16) | (abyAddr[3] << 24));
    }
  }
}
