/*
 * Builds KNXnet/IP frames from request objects and parses received datagrams back into typed
 * bodies, comparing both against literal byte arrays. Each frame starts with a six-byte header:
 * header length 6, version byte 0x10, a two-byte service type, and a two-byte big-endian total
 * length that includes the header. Parsed frames are serialized again to show that the round trip
 * keeps every byte. The cEMI and sequence-counter tests check the packing that those frames rely
 * on.
 */
using System;
using System.Net;
using Knx.cEMI;
using Knx.EibnetIp.Types;
using Xunit;

namespace Knx.EibnetIp.Tests
{
  /// <summary>
  /// The frames of shared/KNXNETIP.md, byte for byte.
  /// </summary>
  public class FramingTests
  {
    private static CIpv4Hpai Hpai(int nPort)
    {
      return new CIpv4Hpai(IPAddress.Parse("127.1.2.3"), nPort);
    }

    [Fact]
    public void RequestsAreFramedByteForByte()
    {
      CConnectRequest creq = new CConnectRequest();
      creq.Body.ConnectRequestInformation = new CDeviceManagementCri();
      creq.Body.ControlEndpoint = Hpai(0x1234);
      creq.Body.DataEndpoint = new CIpv4Hpai();
      // Total length 0x18 is 24: six header bytes, two eight-byte HPAIs and the two-byte CRI.
      Assert.Equal(new byte[] { 0x06, 0x10, 0x02, 0x05, 0x00, 0x18,
                                0x08, 0x01, 127, 1, 2, 3, 0x12, 0x34,
                                0x08, 0x01, 0, 0, 0, 0, 0, 0,
                                0x02, 0x03 }, creq.ToProtocolRep());

      CConnectionStateRequest sreq = new CConnectionStateRequest();
      sreq.Body.CommunicationChannelId = 9;
      sreq.Body.ControlEndpoint = Hpai(3671);
      Assert.Equal(new byte[] { 0x06, 0x10, 0x02, 0x07, 0x00, 0x10, 9, 0, 0x08, 0x01, 127, 1, 2, 3, 0x0E, 0x57 }, sreq.ToProtocolRep());

      CDisconnectRequest dreq = new CDisconnectRequest();
      dreq.Body.ChannelId = 9;
      dreq.Body.ControlEndpoint = Hpai(3671);
      Assert.Equal(new byte[] { 0x06, 0x10, 0x02, 0x09, 0x00, 0x10, 9, 0, 0x08, 0x01, 127, 1, 2, 3, 0x0E, 0x57 }, dreq.ToProtocolRep());

      CSequenceCounter counter = new CSequenceCounter();
      // One Inc moves the counter from 0 to 1, which appears as the third connection-header byte
      // below.
      counter.Inc();
      CDeviceConfigurationRequest cfgreq = new CDeviceConfigurationRequest();
      cfgreq.Body.ConnectionHeader.CommunicationChannelId = 9;
      cfgreq.Body.ConnectionHeader.SequenceCounter = counter;
      cfgreq.Body.cEmiData.Data = new byte[] { 0xFC, 0x00, 0x0B, 0x01, 0x43, 0x10, 0x01 };
      // Length 0x11 is 17: six header bytes, the four-byte connection header (length 4, channel 9,
      // sequence 1, zero) and seven cEMI bytes.
      Assert.Equal(new byte[] { 0x06, 0x10, 0x03, 0x10, 0x00, 0x11, 0x04, 9, 1, 0, 0xFC, 0x00, 0x0B, 0x01, 0x43, 0x10, 0x01 }, cfgreq.ToProtocolRep());
      // The ack built from the request echoes its channel and sequence in a ten-byte frame with no
      // cEMI data.
      Assert.Equal(new byte[] { 0x06, 0x10, 0x03, 0x11, 0x00, 0x0A, 0x04, 9, 1, 0 }, new CDeviceConfigurationAck(cfgreq).ToProtocolRep());

      CTunnelingRequest treq = new CTunnelingRequest();
      treq.Body.ConnectionHeader.CommunicationChannelId = 9;
      treq.Body.ConnectionHeader.SequenceCounter = counter;
      treq.Body.cEmiData.Data = new byte[] { 0x11, 0x00 };
      // The frame carries the counter's value when it is framed, not when it was assigned.
      counter.Inc();
      // Both the request and its ack carry 2, because the header holds the counter object that was
      // incremented twice.
      Assert.Equal(new byte[] { 0x06, 0x10, 0x04, 0x20, 0x00, 0x0C, 0x04, 9, 2, 0, 0x11, 0x00 }, treq.ToProtocolRep());
      Assert.Equal(new byte[] { 0x06, 0x10, 0x04, 0x21, 0x00, 0x0A, 0x04, 9, 2, 0 }, new CTunnelingAck(treq).ToProtocolRep());
    }

    [Fact]
    public void ConnectResponsesParseWithAndWithoutCrd()
    {
      // Twenty bytes: header, channel 7, status 0, the data-endpoint HPAI, and a four-byte CRD
      // whose last two bytes are the individual address 0x1105.
      byte[] abyTunnel = { 0x06, 0x10, 0x02, 0x06, 0x00, 0x14, 7, 0, 0x08, 0x01, 127, 1, 2, 3, 0x0E, 0x57, 0x04, 0x04, 0x11, 0x05 };
      CEibnetIpMsg msg = new CEibnetIpMsg(abyTunnel);
      Assert.Equal(EibnetIpMsgHeaderVersion.EibnetIpMsgHeaderS06V10, msg.Header.MsgHeaderVersion);
      Assert.Equal(SvcType.ServiceTypeConnectResponse, msg.Header.ServiceType);
      CConnectResponseBody body = (CConnectResponseBody)msg.Body;
      Assert.Equal(7, body.ChannelId);
      Assert.Equal(0, body.Status);
      Assert.Equal("127.1.2.3:3671", body.DataEndpoint.ToString());
      Assert.Equal(ConnType.ConnTypeTunnelConnection, body.ResponseData.ConnectionType);
      Assert.Equal(0x1105, ((CTunnelingCrd)body.ResponseData).IndAddress);
      Assert.Equal(abyTunnel, msg.ToProtocolRep());

      // This two-byte CRD carries no address, so the parser builds a plain CRD rather than a
      // CTunnelingCrd.
      byte[] abyMgmt = { 0x06, 0x10, 0x02, 0x06, 0x00, 0x12, 8, 0, 0x08, 0x01, 127, 1, 2, 3, 0x0E, 0x57, 0x02, 0x03 };
      CConnectResponseBody mgmt = new CConnectResponse(abyMgmt).Body;
      Assert.Equal(ConnType.ConnTypeDeviceMgmtConnection, mgmt.ResponseData.ConnectionType);
      Assert.IsNotType<CTunnelingCrd>(mgmt.ResponseData);

      // A non-zero status in only eight bytes leaves no room for an endpoint or a CRD. Both come
      // back null, and serializing again still gives the same eight bytes.
      byte[] abyRefused = { 0x06, 0x10, 0x02, 0x06, 0x00, 0x08, 0, 0x24 };
      CConnectResponseBody refused = (CConnectResponseBody)new CEibnetIpMsg(abyRefused).Body;
      Assert.Equal(0x24, refused.Status);
      Assert.Null(refused.DataEndpoint);
      Assert.Null(refused.ResponseData);
      Assert.Equal(abyRefused, new CEibnetIpMsg(abyRefused).ToProtocolRep());
    }

    [Fact]
    public void ReceivedServicesParseIntoTheBodiesTheReceiverCastsTo()
    {
      CConnectionStateResponse sresp = new CConnectionStateResponse(new byte[] { 0x06, 0x10, 0x02, 0x08, 0x00, 0x08, 7, 0x21 });
      Assert.Equal(7, sresp.Body.ChannelId);
      Assert.Equal((byte)CConnectionStateResponse.StatusCode.E_CONNECTION_ID, sresp.Body.Status);

      CDisconnectResponseBody dresp = (CDisconnectResponseBody)new CEibnetIpMsg(new byte[] { 0x06, 0x10, 0x02, 0x0A, 0x00, 0x08, 7, 0 }).Body;
      Assert.Equal(7, dresp.ChannelId);

      // Length 0x0D is 13: the header, a connection header with sequence 200, and three cEMI
      // bytes.
      byte[] abyTunnel = { 0x06, 0x10, 0x04, 0x20, 0x00, 0x0D, 0x04, 7, 200, 0, 0x2E, 0x00, 0xBC };
      CEibnetIpMsg treq = new CEibnetIpMsg(abyTunnel);
      CTunnelingRequestBody tbody = (CTunnelingRequestBody)treq.Body;
      Assert.Equal(200, tbody.ConnectionHeader.SequenceCounter.Value);
      Assert.Equal(new byte[] { 0x2E, 0x00, 0xBC }, tbody.cEmiData.Data);
      Assert.Equal(abyTunnel, treq.ToProtocolRep());

      CDeviceConfigurationRequestBody cbody = (CDeviceConfigurationRequestBody)new CEibnetIpMsg(new byte[] { 0x06, 0x10, 0x03, 0x10, 0x00, 0x0B, 0x04, 7, 3, 0, 0xF5 }).Body;
      Assert.Equal(3, cbody.ConnectionHeader.SequenceCounter.Value);
      Assert.Equal((byte)0xF5, cbody.cEmiData.GetcEmiTelegram().Data[0]);

      CEibnetIpMsg tack = new CEibnetIpMsg(new byte[] { 0x06, 0x10, 0x04, 0x21, 0x00, 0x0A, 0x04, 7, 5, 0x29 });
      Assert.Equal(5, ((CTunnelingAckBody)tack.Body).ConnectionHeader.SequenceCounter.Value);
      // The fourth connection-header byte, 0x29 here, is read back as the ack's status.
      Assert.Equal(0x29, new CTunnelingAck(tack).Body.ConnectionHeader.Status);
      Assert.IsType<CDeviceConfigurationAckBody>(new CEibnetIpMsg(new byte[] { 0x06, 0x10, 0x03, 0x11, 0x00, 0x0A, 0x04, 7, 5, 0 }).Body);

      // Only version byte 0x10 is recognized; 0x20 parses as Undefined without throwing.
      Assert.Equal(EibnetIpMsgHeaderVersion.Undefined, new CEibnetIpMsg(new byte[] { 0x06, 0x20, 0x02, 0x08, 0x00, 0x08, 7, 0 }).Header.MsgHeaderVersion);
    }

    [Fact]
    public void CemiNoEAndSIxShareByte5()
    {
      // An eight-byte telegram holds the message code, a two-byte IOT, OI, PID, the NoE/SIx pair
      // and one byte of property data.
      cEmiTelegram tel = new cEmiTelegram(8);
      tel.Service = cEmiTelegram.cEmiService.MPropReadReq;
      tel.IOT = 0x010B;
      tel.OI = 1;
      tel.PID = 76;
      tel.SIx = 0xABC;
      tel.NoE = 0xF;
      tel.Data[7] = 0x42;
      // NoE is the high nibble of byte 5 and SIx the remaining twelve bits, so NoE 0xF with SIx
      // 0xABC packs to 0xFA, 0xBC.
      Assert.Equal(new byte[] { 0xFC, 0x01, 0x0B, 0x01, 76, 0xFA, 0xBC, 0x42 }, tel.Data);
      // Setting either field must leave the other's bits untouched, which the next assertions
      // check in both directions.
      tel.SIx = 0x001;
      Assert.Equal(0xF, tel.NoE);
      tel.NoE = 1;
      Assert.Equal(0x001, tel.SIx);
      Assert.Equal(cEmiTelegram.cEmiService.MPropReadReq, tel.Service);
      Assert.Equal(new byte[] { 0x42 }, tel.PropertyData);
    }

    [Fact]
    public void SequenceCounterWrapsAt256()
    {
      CSequenceCounter counter = new CSequenceCounter();
      counter.Value = 255;
      // The counter is one byte, so 255 plus one wraps to 0.
      counter.Inc();
      Assert.Equal(0, counter.Value);
      counter.Inc();
      counter.Reset();
      Assert.Equal(0, counter.Value);
    }
  }
}
