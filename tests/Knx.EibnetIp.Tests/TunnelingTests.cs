/*
 * Opens a tunneling connection to the test device, writes group telegrams and checks that each
 * comes back as a confirmation. The first confirmation is fetched by polling Read, the second
 * through OnReceiveData. Handlers record the CRD's individual address, the sequence of every
 * tunneling ack and the last telegram delivered.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;
using Knx.cEMI;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.TunnelingImpl;
using Knx.EibnetIp.Types;
using Xunit;

namespace Knx.EibnetIp.Tests
{
  public class TunnelingTests : DeviceTestBase
  {
    private ushort m_usCrdAddress;
    private ArrayList m_AckSequences = new ArrayList();
    private cEmiTelegram m_Indication;
    private ManualResetEvent m_Received = new ManualResetEvent(false);

    private void OnConnectResponse(CEibnetIpConnection Source, IPEndPoint ep, CConnectResponse cresp)
    {
      m_usCrdAddress = ((CTunnelingCrd)cresp.Body.ResponseData).IndAddress;
    }

    private void OnReceiveTunnelingAck(CEibnetIpConnection Source, CTunnelingAck tack)
    {
      // The values are stored boxed as bytes, hence the (byte) casts in the expected array.
      m_AckSequences.Add(tack.Body.ConnectionHeader.SequenceCounter.Value);
    }

    private void OnReceiveData(CEibnetIpConnection Source, cEmiTelegram Telegram)
    {
      m_Indication = Telegram;
      m_Received.Set();
    }

    /// <summary>
    /// L_Data.req of a group write: mc, no additional info, ctrl1, ctrl2, source, group 1/1/1, length, TPCI/APCI.
    /// </summary>
    private static byte[] GroupWrite(byte byValue)
    {
      // The low bits of the last byte carry the value, so 1 and 0 give 0x81 and 0x80.
      return new byte[] { 0x11, 0x00, 0xBC, 0xE0, 0x00, 0x00, 0x09, 0x01, 0x01, 0x00, (byte)(0x80 | byValue) };
    }

    private static byte[] Confirmation(byte[] abyRequest)
    {
      byte[] abyCon = (byte[])abyRequest.Clone();
      // Only the message code differs: 0x11 in the request becomes 0x2E.
      abyCon[0] = 0x2E;
      return abyCon;
    }

    [Fact]
    public void TunnelSendsTelegramsAndReceivesTheirConfirmations()
    {
      CTunnelingConnection conn = new CTunnelingConnection(DeviceEP, false);
      conn.OnConnectResponse += new CEibnetIpConnection.ReceiveConnectResponseHandler(OnConnectResponse);
      conn.OnReceiveTunnelingAck += new CEibnetIpConnection.ReceiveTunnelingAckHandler(OnReceiveTunnelingAck);
      conn.Connect();
      try
      {
        Assert.Equal(ConnType.ConnTypeTunnelConnection, conn.ConnectionType);
        Assert.NotEqual(0, m_usCrdAddress);
        Assert.Equal(m_usCrdAddress, conn.IndividualAddress);

        conn.Write(GroupWrite(1));
        cEmiData read = null;
        // No OnReceiveData handler is attached yet, so the confirmation waits for Read; this polls
        // up to 100 times, 20 ms apart.
        for (int i = 0; i < 100 && read == null; i++)
        {
          Thread.Sleep(20);
          read = conn.Read();
        }
        Assert.Equal(Confirmation(GroupWrite(1)), read.Data);

        conn.OnReceiveData += new CEibnetIpConnection.ReceiveDataHandler(OnReceiveData);
        conn.Write(GroupWrite(0));
        Assert.True(m_Received.WaitOne(2000));
        Assert.Equal(Confirmation(GroupWrite(0)), m_Indication.Data);
        // With a handler attached, the confirmation goes to the handler and leaves nothing for
        // Read.
        Assert.Null(conn.Read());
        // The two writes carried sequences 0 and 1, and each ack echoed its own.
        Assert.Equal(new object[] { (byte)0, (byte)1 }, m_AckSequences.ToArray());

        conn.Disconnect();
        Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, conn.State);
      }
      finally
      {
        CloseIfOpen(conn);
      }
    }
  }
}
