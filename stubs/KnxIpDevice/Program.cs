using System;
using System.Net;
using System.Threading;

namespace KnxIpDevice
{
  /// <summary>
  /// Runs the stand-in KNXnet/IP device: KnxIpDevice.exe [address [port]], 127.0.0.1 and 3671 by
  /// default. It serves until the process is stopped.
  /// </summary>
  public class Program
  {
    public static void Main(string[] args)
    {
      IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
      int nPort = args.Length > 1 ? int.Parse(args[1]) : 3671;
      CKnxIpDevice device = new CKnxIpDevice(address, nPort);
      device.Start();
      Console.WriteLine("KNXnet/IP stand-in device listening on " + device.EndPoint.ToString());
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
