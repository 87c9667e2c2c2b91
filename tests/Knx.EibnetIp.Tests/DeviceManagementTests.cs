/*
 * Runs xUnit tests of the device-management API against a test KNXnet/IP device that each test
 * starts on loopback and stops in Dispose. The tests open connections through each constructor and
 * read and write properties through the several overloads. They also check how the additional
 * individual addresses behave before Open and when one read goes unanswered, and they check the
 * disconnect paths. OnDisconnect records the final state and signals an event that the test thread
 * waits on. Every test closes its connections in a finally block so their threads end.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Knx.Auxiliary;
using Knx.cEMI;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.DeviceManagementImpl;
using Knx.EibnetIp.Types;
using KnxIpDevice;
using Xunit;

namespace Knx.EibnetIp.Tests
{
  /// <summary>
  /// Each test gets its own stand-in device on loopback, stopped when the test ends.
  /// </summary>
  public class DeviceTestBase : IDisposable
  {
    /// <summary>
    /// Port 0 lets the system pick a free port. DeviceEP reads back the port that was actually
    /// bound.
    /// </summary>
    protected CKnxIpDevice m_Device = new CKnxIpDevice(IPAddress.Loopback, 0);
    /// <summary>
    /// Written from the connection's disconnect callback and waited on by the test thread.
    /// </summary>
    protected ManualResetEvent m_Disconnected = new ManualResetEvent(false);
    protected CEibnetIpConnection.ConnectionState m_DisconnectState;

    public DeviceTestBase()
    {
      m_Device.Start();
    }

    public void Dispose()
    {
      m_Device.Stop();
    }

    protected CIpv4Hpai DeviceEP
    {
      get
      {
        // Rebuilt on each access from the device's live endpoint, so it returns the port chosen
        // after Start.
        return new CIpv4Hpai(IPAddress.Loopback, m_Device.EndPoint.Port);
      }
    }

    protected void OnDisconnect(CEibnetIpConnection Source, CEibnetIpConnection.ConnectionState ConnState)
    {
      m_DisconnectState = ConnState;
      m_Disconnected.Set();
    }

    /// <summary>
    /// Closes a connection that a failed assertion left open, so that its threads end.
    /// </summary>
    protected static void CloseIfOpen(CEibnetIpConnection conn)
    {
      // Only a Connected connection is disconnected, so calling this after Close or an automatic
      // disconnect does nothing.
      if (conn.State == CEibnetIpConnection.ConnectionState.Connected)
        conn.Disconnect();
    }
  }

  /// <summary>
  /// The device-management jobs against the stand-in device on loopback.
  /// </summary>
  public class DeviceManagementTests : DeviceTestBase
  {
    private static string Text(byte[] abyData)
    {
      return Encoding.ASCII.GetString(abyData).TrimEnd('\0');
    }

    [Fact]
    public void EveryConstructorOpensAConnection()
    {
      // Covers the four CDeviceManagement constructors: device info or endpoint, each with or
      // without a local address.
      CDeviceManagement[] dms = {
        new CDeviceManagement(new DeviceInfo(DeviceEP)),
        new CDeviceManagement(DeviceEP),
        new CDeviceManagement(IPAddress.Loopback, new DeviceInfo(DeviceEP)),
        new CDeviceManagement(IPAddress.Loopback, DeviceEP) };
      // Passes the address in the packed form that CIpv4Hpai's uint constructor expects, as in
      // IPAddress.Address.
      CDeviceManagementConnection packed = new CDeviceManagementConnection((uint)IPAddress.Loopback.Address, (ushort)DeviceEP.PortNumber);
      CDeviceManagementConnection plain = new CDeviceManagementConnection();
      plain.SetIPAddressAndPort("127.0.0.1", DeviceEP.PortNumber.ToString());
      CDeviceManagementConnection local = new CDeviceManagementConnection(IPAddress.Loopback);
      // The endpoint is set after construction and must be in place before Connect.
      local.ConfigEP = DeviceEP;
      CDeviceManagementConnection[] conns = { dms[0].Connection, dms[1].Connection, dms[2].Connection, dms[3].Connection, packed, plain, local };
      try
      {
        foreach (CDeviceManagement dm in dms)
          dm.Open();
        packed.Connect();
        plain.Connect();
        local.Connect();
        foreach (CDeviceManagementConnection conn in conns)
        {
          Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, conn.State);
          // Each path must reach the same device, which reports a TTL of 16 until it is written.
          Assert.Equal(new byte[] { 16 }, conn.ReadPropertyData((byte)KnxPropertyId.PID_TTL, 1, 1));
        }
      }
      finally
      {
        foreach (CDeviceManagementConnection conn in conns)
          CloseIfOpen(conn);
      }
    }

    [Fact]
    public void ReadGivesTheDevicesValues()
    {
      CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, DeviceEP);
      dm.Open();
      try
      {
        PropertyData name = dm.ReadEibnetIpProperty(KnxPropertyId.PID_FRIENDLY_NAME);
        // Assert.Same requires the property table to hand out one shared info instance, not a
        // copy.
        Assert.Same(CDeviceManagement.DevicePropertyInfoProvider.GetInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_FRIENDLY_NAME), name.Info);
        cEmiTelegram con = new cEmiTelegram(name.Data);
        Assert.Equal(0xFB, con.Data[0]);
        // The friendly name comes back as the full 30-byte field. Text then strips its zero
        // padding.
        Assert.Equal(30, con.PropertyData.Length);
        Assert.Equal("KNX IP stand-in", Text(con.PropertyData));

        PropertyData mac = dm.ReadProperty(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_MAC_ADDRESS);
        Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0x01 }, new cEmiTelegram(mac.Data).PropertyData);
        Assert.Equal(new byte[] { 0x11, 0x00 }, dm.Connection.ReadPropertyData((byte)KnxPropertyId.PID_KNX_INDIVIDUAL_ADDRESS, 1, 1));

        byte byTtl = 0;
        // The ref overload stores the single value byte into the caller's variable.
        dm.Connection.ReadProperty(ref byTtl, (byte)KnxPropertyId.PID_TTL, 1, 1);
        Assert.Equal(16, byTtl);
      }
      finally
      {
        dm.Close();
      }
    }

    [Fact]
    public void WrittenValuesReadBack()
    {
      CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, DeviceEP);
      dm.Open();
      try
      {
        byte[] abyName = new byte[30];
        Encoding.ASCII.GetBytes("Hall").CopyTo(abyName, 0);
        dm.WriteEibnetIpProperty(KnxPropertyId.PID_FRIENDLY_NAME, abyName);
        Assert.Equal("Hall", Text(new cEmiTelegram(dm.ReadEibnetIpProperty(KnxPropertyId.PID_FRIENDLY_NAME).Data).PropertyData));

        dm.WriteEibnetIpProperty(KnxPropertyId.PID_TTL, (char)32);
        Assert.Equal(new byte[] { 32 }, dm.Connection.ReadPropertyData((byte)KnxPropertyId.PID_TTL, 1, 1));

        dm.WriteEibnetIpProperty(KnxPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES, 2, (ushort)0x1234);
        // 0x1234 is expected back as two bytes, high byte first.
        Assert.Equal(new byte[] { 0x12, 0x34 }, dm.Connection.ReadPropertyData((byte)KnxPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES, 1, 2));

        // WriteProperty returns the device's confirmation, whose first byte and element count are
        // checked.
        cEmiTelegram con = dm.Connection.WriteProperty((byte)KnxPropertyId.PID_SUBNET_MASK, 1, 1, new byte[] { 255, 255, 0, 0 });
        Assert.Equal(0xF5, con.Data[0]);
        Assert.Equal(1, con.NoE);
        Assert.Equal(new byte[] { 255, 255, 0, 0 }, dm.Connection.ReadPropertyData((byte)KnxPropertyId.PID_SUBNET_MASK, 1, 1));

        // A write that the socket refuses, as too long for a datagram, leaves the connection to
        // other threads.
        Assert.Throws<ApplicationException>(delegate { dm.Connection.WriteProperty((byte)KnxPropertyId.PID_FRIENDLY_NAME, 1, 1, new byte[70000]); });
        byte[] abyTtl = null;
        // The read runs on a background thread with a 5-second Join. A connection left blocked by
        // the refused write then fails the test instead of hanging it or keeping the process
        // alive.
        Thread other = new Thread(delegate() { abyTtl = dm.Connection.ReadPropertyData((byte)KnxPropertyId.PID_TTL, 1, 1); });
        other.IsBackground = true;
        other.Start();
        Assert.True(other.Join(5000));
        Assert.Equal(new byte[] { 32 }, abyTtl);
      }
      finally
      {
        dm.Close();
      }
    }

    [Fact]
    public void AdditionalIndividualAddressesComeInOrderOnlyWhenOpen()
    {
      CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, DeviceEP);
      // Before Open the call throws instead of returning an empty array.
      Assert.Throws<KnxIpException>(delegate { dm.GetAdditionalIndividualAddresses(); });
      dm.Open();
      try
      {
        IndivAddr[] addrs = dm.GetAdditionalIndividualAddresses();
        // The test device holds three additional addresses, and they must come back in order.
        Assert.Equal(3, addrs.Length);
        Assert.Equal(0x11F1, addrs[0].Address);
        Assert.Equal(0x11F2, addrs[1].Address);
        Assert.Equal(0x11F3, addrs[2].Address);

        // An address whose read goes unanswered stays null; the others are still read.
        dm.Connection.OnPreTransmitConfigRawData += new CEibnetIpConnection.PreTransmitConfigRawDataHandler(LoseSecondAddressRead);
        addrs = dm.GetAdditionalIndividualAddresses();
        Assert.Equal(0x11F1, addrs[0].Address);
        Assert.Null(addrs[1]);
        Assert.Equal(0x11F3, addrs[2].Address);
      }
      finally
      {
        dm.Close();
      }
    }

    /// <summary>
    /// Turns the read of the second additional address into a service the device ignores.
    /// </summary>
    private static void LoseSecondAddressRead(CEibnetIpConnection Source, ref byte[] abyData)
    {
      // The frame is the 6-byte header and the 4-byte connection header, then cEMI. Byte 3 is the
      // service type's low byte, and byte 10 is the first cEMI byte, which is zeroed.
      if (abyData[3] == 0x10 && abyData[14] == (byte)KnxPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES && abyData[16] == 2)
        abyData[10] = 0;
    }

    [Fact]
    public void ResetDeviceEndsTheConnectionAtTheNextHeartbeat()
    {
      CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, DeviceEP);
      // A short heartbeat makes the connection-state check, and so the disconnect after the reset,
      // come soon within the 15-second wait.
      dm.Connection.HeartbeatTime = 1;
      dm.Connection.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnDisconnect);
      dm.Open();
      try
      {
        dm.Connection.ResetDevice();
        Assert.True(m_Disconnected.WaitOne(15000));
        Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, m_DisconnectState);
        Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, dm.Connection.State);
      }
      finally
      {
        CloseIfOpen(dm.Connection);
      }
    }

    [Fact]
    public void CloseDisconnects()
    {
      CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, DeviceEP);
      dm.Connection.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnDisconnect);
      dm.Open();
      dm.Close();
      // A zero wait checks that Close raised OnDisconnect before returning.
      Assert.True(m_Disconnected.WaitOne(0));
      Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, m_DisconnectState);
      Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, dm.Connection.State);
    }

    [Fact]
    public void DefaultLocalAddressIsAnAddressOfThisMachine()
    {
      IPAddress found = CEibnetIpConnection.GetDefaultLocalIpAddress();
      ArrayList addresses = new ArrayList();
      foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
          if (info.Address.AddressFamily == AddressFamily.InterNetwork && !info.Address.Equals(IPAddress.Loopback) && !info.Address.Equals(IPAddress.Any))
            addresses.Add(info.Address);
      // A machine with no such address must fall back to loopback.
      if (addresses.Count == 0)
        Assert.Equal(IPAddress.Loopback, found);
      else
        Assert.Contains(found, addresses.ToArray());
    }
  }
}
