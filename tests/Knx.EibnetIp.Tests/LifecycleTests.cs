/*
 * Drives a CDeviceManagementConnection through its life, either against the device that
 * DeviceTestBase provides or against a UDP socket that the test answers by hand. The tests cover
 * the heartbeat, disconnects from either side, null HPAIs with and without NAT, refused and
 * unanswered connects, malformed datagrams, sequence wrap, and the hooks that see or rewrite
 * frames. Handlers store what they see in fields. The test asserts on those fields after waiting
 * on m_Disconnected, sleeping, or returning from a blocking call.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.DeviceManagementImpl;
using Knx.EibnetIp.Types;
using KnxIpDevice;
using Xunit;

namespace Knx.EibnetIp.Tests
{
  /// <summary>
  /// What a connection does over its life: heartbeat, disconnects, NAT mode, refusals, hooks.
  /// </summary>
  public class LifecycleTests : DeviceTestBase
  {
    /// <summary>
    /// Count of heartbeats that reported success. It is written from the heartbeat's thread while
    /// the test thread sleeps, hence Interlocked.
    /// </summary>
    private int m_nHeartbeatsOk;
    /// <summary>
    /// Copies of every frame passed to OnPreTransmitConfigRawData, taken after its rewrite, in send
    /// order.
    /// </summary>
    private ArrayList m_Sent = new ArrayList();
    private ArrayList m_Received = new ArrayList();
    private CConnectResponse m_ConnectResponse;
    private CConnectionStateResponse m_StateResponse;
    private CDisconnectResponse m_DisconnectResponse;

    private void OnHeartbeat(CEibnetIpConnection Source, bool bConnectionOK)
    {
      if (bConnectionOK)
        Interlocked.Increment(ref m_nHeartbeatsOk);
    }

    [Fact]
    public void HeartbeatKeepsTheConnection()
    {
      CDeviceManagementConnection conn = new CDeviceManagementConnection(IPAddress.Loopback, DeviceEP);
      // With a heartbeat time of 1, the 2.6-second sleep leaves room for at least two successful
      // heartbeats.
      conn.HeartbeatTime = 1;
      conn.OnHeartbeat += new CEibnetIpConnection.HeartbeatHandler(OnHeartbeat);
      conn.Connect();
      try
      {
        Thread.Sleep(2600);
        Assert.True(m_nHeartbeatsOk >= 2);
        Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, conn.State);
      }
      finally
      {
        CloseIfOpen(conn);
      }
    }

    [Fact]
    public void DeviceThatStopsDisconnectsItsClients()
    {
      CDeviceManagementConnection conn = new CDeviceManagementConnection(IPAddress.Loopback, DeviceEP);
      conn.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnDisconnect);
      conn.Connect();
      try
      {
        // Stopping the device must end the client's connection, and the handler records the state
        // the connection reports.
        m_Device.Stop();
        Assert.True(m_Disconnected.WaitOne(5000));
        Assert.Equal(CEibnetIpConnection.ConnectionState.ServerDisconnected, m_DisconnectState);
        Assert.Equal(CEibnetIpConnection.ConnectionState.ServerDisconnected, conn.State);
      }
      finally
      {
        CloseIfOpen(conn);
      }
    }

    [Fact]
    public void NullHpaisCarryTheTrafficWithAndWithoutNat()
    {
      // The bool turns NAT on so null HPAIs are sent; the second connection sends them through a
      // test mode with NAT off.
      CDeviceManagementConnection nat = new CDeviceManagementConnection(DeviceEP, true);
      CDeviceManagementConnection forced = new CDeviceManagementConnection(IPAddress.Loopback, DeviceEP);
      forced.TestMode = CEibnetIpConnection.TestModeTypes.SendNullHpaiAlsoIfNatNotEnabled;
      try
      {
        // nat appears twice, to check that a connection disconnected once can connect and carry
        // traffic again.
        foreach (CDeviceManagementConnection conn in new CDeviceManagementConnection[] { nat, forced, nat })
        {
          conn.Connect();
          Assert.Equal(0, conn.LocalConfigEP.PortNumber);
          // Both kinds of connection must get the device's one-byte answer, 16, to the PID_TTL
          // read.
          Assert.Equal(new byte[] { 16 }, conn.ReadPropertyData((byte)KnxPropertyId.PID_TTL, 1, 1));
          conn.Disconnect();
          Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, conn.State);
        }
      }
      finally
      {
        CloseIfOpen(nat);
        CloseIfOpen(forced);
      }
    }

    [Fact]
    public void RefusedOrUnansweredConnectThrowsWithTheStatus()
    {
      // This device lets only one connection in, so the second one is refused while the first
      // holds it.
      CKnxIpDevice oneChannel = new CKnxIpDevice(IPAddress.Loopback, 0, 1);
      oneChannel.Start();
      // Binding and then closing a socket yields a loopback port that nothing listens on, which is
      // used below for the unanswered case.
      Socket closed = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      closed.Bind(new IPEndPoint(IPAddress.Loopback, 0));
      int nClosedPort = ((IPEndPoint)closed.LocalEndPoint).Port;
      closed.Close();
      CIpv4Hpai oneChannelEP = new CIpv4Hpai(IPAddress.Loopback, oneChannel.EndPoint.Port);
      CDeviceManagementConnection first = new CDeviceManagementConnection(IPAddress.Loopback, oneChannelEP);
      CDeviceManagementConnection second = new CDeviceManagementConnection(IPAddress.Loopback, oneChannelEP);
      try
      {
        first.Connect();
        EibnetIpConnectException refused = Assert.Throws<EibnetIpConnectException>(delegate { second.Connect(); });
        // The exception carries 0x24, the status from the device's connect response.
        Assert.Equal(0x24, refused.Status);

        // The same connection, now unanswered, does not report the earlier refusal.
        second.ConfigEP = new CIpv4Hpai(IPAddress.Loopback, nClosedPort);
        EibnetIpConnectException unanswered = Assert.Throws<EibnetIpConnectException>(delegate { second.Connect(); });
        // With no response the status is 0, and the failed attempt leaves no socket open and the
        // state Disconnected.
        Assert.Equal(0, unanswered.Status);
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, second.State);
        Assert.Null(second.LocalConfigSocket);
        Assert.Null(second.LocalDataSocket);
      }
      finally
      {
        CloseIfOpen(first);
        oneChannel.Stop();
      }
    }

    [Fact]
    public void DisconnectFromADeviceThatWentAwayReturns()
    {
      CDeviceManagementConnection conn = new CDeviceManagementConnection(IPAddress.Loopback, DeviceEP);
      conn.Connect();
      try
      {
        // Once the device stops, the disconnect request gets no answer; Disconnect must still
        // return and set Disconnected.
        conn.ResetDevice();
        m_Device.Stop();
        conn.Disconnect();
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, conn.State);
      }
      finally
      {
        CloseIfOpen(conn);
      }
    }

    #region A device played by the test
    private Socket m_Played;

    /// <summary>
    /// Connects to a socket of the test's own, which answers the connect request with channel 1
    /// and its own endpoint for data, and later sends what the stand-in device never would.
    /// </summary>
    private CDeviceManagementConnection ConnectToPlayedDevice()
    {
      m_Played = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      m_Played.Bind(new IPEndPoint(IPAddress.Loopback, 0));
      // A five-second timeout makes a missing frame fail the test with a SocketException instead
      // of blocking it.
      m_Played.ReceiveTimeout = 5000;
      int nPort = ((IPEndPoint)m_Played.LocalEndPoint).Port;
      // The thread starts before Connect, which waits for the connect response this thread sends.
      Thread answer = new Thread(delegate()
      {
        EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
        m_Played.ReceiveFrom(new byte[64], ref ep);
        m_Played.SendTo(new byte[] { 6, 0x10, 0x02, 0x06, 0, 18, 1, 0, 8, 1, 127, 0, 0, 1, (byte)(nPort >> 8), (byte)nPort, 2, 3 }, ep);
      });
      answer.Start();
      CDeviceManagementConnection conn = new CDeviceManagementConnection(IPAddress.Loopback, new CIpv4Hpai(IPAddress.Loopback, nPort));
      conn.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnDisconnect);
      conn.Connect();
      // Joining makes sure the thread is done with m_Played before the test sends on it.
      answer.Join();
      return conn;
    }

    /// <summary>
    /// Sends an M_PropRead.con of PID_TTL on channel 1 and returns the connection's answer.
    /// </summary>
    private byte[] SendPropReadCon(CDeviceManagementConnection conn, byte bySequence)
    {
      // An eighteen-byte configuration request on channel 1 with the given sequence, sent to the
      // connection's data socket. The reply read back is its ack.
      m_Played.SendTo(new byte[] { 6, 0x10, 0x03, 0x10, 0, 18, 4, 1, bySequence, 0, 0xFB, 0, 11, 1, 67, 0x10, 1, 16 }, conn.LocalDataSocket.LocalEndPoint);
      byte[] abyBuffer = new byte[64];
      return Slice(abyBuffer, 0, m_Played.Receive(abyBuffer));
    }

    [Fact]
    public void MalformedDatagramsLeaveBothReceiversRunning()
    {
      CDeviceManagementConnection conn = ConnectToPlayedDevice();
      try
      {
        // A one-byte datagram is too short to be a frame. Sent to each socket, it must stop
        // neither receiver.
        m_Played.SendTo(new byte[] { 6 }, conn.LocalConfigSocket.LocalEndPoint);
        m_Played.SendTo(new byte[] { 6 }, conn.LocalDataSocket.LocalEndPoint);
        // The data socket still acks sequence 0 after the bad datagram.
        Assert.Equal(new byte[] { 6, 0x10, 0x03, 0x11, 0, 10, 4, 1, 0, 0 }, SendPropReadCon(conn, 0));
        // A disconnect request on the config socket shows that this receiver still runs too: the
        // connection ends as ServerDisconnected.
        m_Played.SendTo(new byte[] { 6, 0x10, 0x02, 0x09, 0, 16, 1, 0, 8, 1, 0, 0, 0, 0, 0, 0 }, conn.LocalConfigSocket.LocalEndPoint);
        Assert.True(m_Disconnected.WaitOne(5000));
        Assert.Equal(CEibnetIpConnection.ConnectionState.ServerDisconnected, m_DisconnectState);
      }
      finally
      {
        CloseIfOpen(conn);
        m_Played.Close();
      }
    }

    [Fact]
    public void ARepeatedTelegramIsAckedAlsoWhereTheSequenceWraps()
    {
      CDeviceManagementConnection conn = ConnectToPlayedDevice();
      try
      {
        // i runs to 256 but the sequence stops at 255, so 255 is sent twice. The repeat arrives
        // after the expected counter has wrapped to 0, and it must still be acked with 255.
        for (int i = 0; i <= 256; i++)
        {
          byte bySequence = (byte)Math.Min(i, 255);
          Assert.Equal(new byte[] { 6, 0x10, 0x03, 0x11, 0, 10, 4, 1, bySequence, 0 }, SendPropReadCon(conn, bySequence));
        }
      }
      finally
      {
        CloseIfOpen(conn);
        m_Played.Close();
      }
    }
    #endregion

    [Fact]
    public void WriteOnAnUnconnectedConnectionThrows()
    {
      CDeviceManagementConnection conn = new CDeviceManagementConnection(IPAddress.Loopback, DeviceEP);
      Assert.Throws<EibnetIpConnectException>(delegate { conn.Write(new byte[] { 0xF1 }); });
    }

    #region Hooks
    private void OnPreConnectRequest(CEibnetIpConnection Source, ref CConnectRequest creq)
    {
      // A default CIpv4Hpai has zeros after its length and protocol bytes, so the connect request
      // carries a null control endpoint.
      creq.Body.ControlEndpoint = new CIpv4Hpai();
    }

    /// <summary>
    /// Turns a read of PID_TTL into a read of PID_MAC_ADDRESS.
    /// </summary>
    private void OnPreTransmitConfigRawData(CEibnetIpConnection Source, ref byte[] abyData)
    {
      // Bytes 2 and 3 hold the service type, 0x0310 for a configuration request. Byte 14 is the
      // PID: it follows six header bytes, four connection-header bytes, the message code, the
      // two-byte IOT and the OI.
      if (abyData[2] == 0x03 && abyData[3] == 0x10 && abyData[14] == (byte)KnxPropertyId.PID_TTL)
        abyData[14] = (byte)KnxPropertyId.PID_MAC_ADDRESS;
      // A clone keeps the record as it was sent, whatever later happens to abyData.
      m_Sent.Add(abyData.Clone());
    }

    /// <summary>
    /// Asks for a channel the device does not hold, so the heartbeat fails.
    /// </summary>
    private void OnPreTransmitHeartbeatRawData(CEibnetIpConnection Source, ref byte[] abyData)
    {
      // Byte 6 of a connection-state request is its channel ID.
      abyData[6] = 0xEE;
    }

    private void OnPreDisconnectRequest(CEibnetIpConnection Source, ref CDisconnectRequest dreq)
    {
      dreq.Body.ControlEndpoint = new CIpv4Hpai();
    }

    private void OnReceiveRawData(CEibnetIpConnection Source, IPEndPoint ep, byte[] abyData, CEibnetIpConnection.ReceiveSocketType sockType)
    {
      if (sockType == CEibnetIpConnection.ReceiveSocketType.socketConfig)
        m_Received.Add(abyData);
    }

    private void OnConnectResponse(CEibnetIpConnection Source, IPEndPoint ep, CConnectResponse cresp)
    {
      m_ConnectResponse = cresp;
    }

    private void OnConnectionstateResponse(CEibnetIpConnection Source, IPEndPoint ep, CConnectionStateResponse cresp)
    {
      m_StateResponse = cresp;
    }

    private void OnDisconnectResponse(CEibnetIpConnection Source, CDisconnectResponse dresp)
    {
      m_DisconnectResponse = dresp;
    }

    [Fact]
    public void TrafficHooksSeeAndChangeWhatPasses()
    {
      CDeviceManagementConnection conn = new CDeviceManagementConnection(IPAddress.Loopback, DeviceEP);
      conn.HeartbeatTime = 1;
      conn.OnPreConnectRequest += new CEibnetIpConnection.PreConnectRequestHandler(OnPreConnectRequest);
      conn.OnPreTransmitConfigRawData += new CEibnetIpConnection.PreTransmitConfigRawDataHandler(OnPreTransmitConfigRawData);
      conn.OnPreTransmitHeartbeatRawData += new CEibnetIpConnection.PreTransmitHeartbeatRawDataHandler(OnPreTransmitHeartbeatRawData);
      conn.OnPreDisconnectRequest += new CEibnetIpConnection.PreDisconnectRequestHandler(OnPreDisconnectRequest);
      conn.OnReceiveRawData += new CEibnetIpConnection.ReceiveRawDataHandler(OnReceiveRawData);
      conn.OnConnectResponse += new CEibnetIpConnection.ReceiveConnectResponseHandler(OnConnectResponse);
      conn.OnConnectionstateResponse += new CEibnetIpConnection.ReceiveConnectionstateResponseHandler(OnConnectionstateResponse);
      conn.OnDisconnectResponse += new CEibnetIpConnection.ReceiveDisconnectResponseHandler(OnDisconnectResponse);
      conn.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnDisconnect);
      try
      {
        conn.Connect();
        byte byChannel = conn.CommunicationChannelId;
        // Offset 2 skips the header length and version, leaving service 0x0205, length 24 and a
        // control HPAI zeroed by OnPreConnectRequest.
        Assert.Equal(new byte[] { 0x02, 0x05, 0x00, 0x18, 0x08, 0x01, 0, 0, 0, 0, 0, 0 }, Slice((byte[])m_Sent[0], 2, 12));
        Assert.Equal(byChannel, m_ConnectResponse.Body.ChannelId);
        // The first config-socket datagram is the connect response, byte for byte what
        // OnConnectResponse was given.
        Assert.Equal(m_ConnectResponse.ToProtocolRep(), m_Received[0]);
        // Because of the swapped PID, the device answers with six bytes instead of the single TTL
        // byte.
        Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0x01 }, conn.ReadPropertyData((byte)KnxPropertyId.PID_TTL, 1, 1));

        // The altered heartbeat fails and the connection disconnects itself; ten seconds covers
        // that wait.
        Assert.True(m_Disconnected.WaitOne(10000));
        Assert.Equal(0xEE, m_StateResponse.Body.ChannelId);
        Assert.Equal((byte)CConnectionStateResponse.StatusCode.E_CONNECTION_ID, m_StateResponse.Body.Status);
        Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, m_DisconnectState);
        byte[] abyDisconnect = (byte[])m_Sent[m_Sent.Count - 1];
        // The last recorded frame is the disconnect request, with its control HPAI zeroed by
        // OnPreDisconnectRequest.
        Assert.Equal(new byte[] { 0x02, 0x09, 0x00, 0x10, byChannel, 0, 0x08, 0x01, 0, 0, 0, 0, 0, 0 }, Slice(abyDisconnect, 2, 14));
        Assert.Equal(byChannel, m_DisconnectResponse.Body.ChannelId);
        Assert.Equal(0, m_DisconnectResponse.Body.Status);
      }
      finally
      {
        CloseIfOpen(conn);
      }
    }

    /// <summary>
    /// Copies nLength bytes from nOffset; Array.Copy throws if the range runs past the array.
    /// </summary>
    private static byte[] Slice(byte[] abyData, int nOffset, int nLength)
    {
      byte[] abySlice = new byte[nLength];
      Array.Copy(abyData, nOffset, abySlice, 0, nLength);
      return abySlice;
    }
    #endregion
  }
}
