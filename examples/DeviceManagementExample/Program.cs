/*
 * Connects to a KNXnet/IP device for device management, given its address and port on the command
 * line, and then works through it in a fixed order. It reads the individual address, reads the
 * friendly name, writes a new friendly name and reads it back, and lists the additional individual
 * addresses. Each read and write goes through one open CDeviceManagement. The finally block closes
 * it even when a step throws.
 */
using System;
using System.Net;
using System.Text;
using Knx.cEMI;
using Knx.EibnetIp.DeviceManagementImpl;
using Knx.EibnetIp.Types;

namespace DeviceManagementExample
{
  /// <summary>
  /// DeviceManagementExample.exe address port friendly-name: opens a device-management connection,
  /// prints the device's individual address and friendly name, writes the new friendly name and
  /// reads it back, prints the additional individual addresses and closes.
  /// </summary>
  public class Program
  {
    /// <summary>
    /// Size of the friendly-name buffer. A longer name is cut to 30 characters, and a shorter one
    /// is followed by zero bytes from the new array.
    /// </summary>
    private const int m_nFriendlyNameLength = 30;

    public static int Main(string[] args)
    {
      // Exits with code 2 before anything touches the network.
      if (args.Length < 3)
      {
        Console.WriteLine("usage: DeviceManagementExample.exe address port friendly-name");
        return 2;
      }
      CDeviceManagement dm = new CDeviceManagement(new CIpv4Hpai(IPAddress.Parse(args[0]), int.Parse(args[1])));
      // Open runs before the try, so if it throws, Close is never called.
      dm.Open();
      try
      {
        byte[] abyAddress = dm.Connection.ReadPropertyData(Convert.ToByte(KnxPropertyId.PID_KNX_INDIVIDUAL_ADDRESS), 1, 1);
        // The reply's two bytes are taken high byte first. For example, 0x11 0x00 gives 0x1100,
        // which prints as 1.1.0.
        Console.WriteLine("Individual address: " + FormatAddress((ushort)((abyAddress[0] << 8) | abyAddress[1])));
        Console.WriteLine("Friendly name: " + ReadFriendlyName(dm));

        byte[] abyName = new byte[m_nFriendlyNameLength];
        // Encoding.ASCII writes '?' for characters outside ASCII.
        Encoding.ASCII.GetBytes(args[2], 0, Math.Min(args[2].Length, m_nFriendlyNameLength), abyName, 0);
        dm.WriteEibnetIpProperty(KnxPropertyId.PID_FRIENDLY_NAME, abyName);
        Console.WriteLine("New friendly name: " + ReadFriendlyName(dm));

        foreach (IndivAddr addr in dm.GetAdditionalIndividualAddresses())
          Console.WriteLine("Additional individual address: " + FormatAddress(addr.Address));
      }
      finally
      {
        dm.Close();
      }
      return 0;
    }

    private static string ReadFriendlyName(CDeviceManagement dm)
    {
      PropertyData pd = dm.ReadEibnetIpProperty(KnxPropertyId.PID_FRIENDLY_NAME);
      // The reply is a whole cEMI frame, so only its property data is decoded. TrimEnd then drops
      // the zero padding.
      return Encoding.ASCII.GetString(new cEmiTelegram(pd.Data).PropertyData).TrimEnd('\0');
    }

    private static string FormatAddress(ushort usAddress)
    {
      // The top 4 bits, the next 4 bits and the low 8 bits are printed as decimals. For example,
      // 0x11F1 gives 1.1.241.
      return (usAddress >> 12).ToString() + "." + ((usAddress >> 8) & 0x0F).ToString() + "." + (usAddress & 0xFF).ToString();
    }
  }
}
