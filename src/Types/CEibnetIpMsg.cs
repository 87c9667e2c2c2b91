/*
 * Builds and parses KNXnet/IP frames as a 6-byte header followed by a service body. For a received
 * frame, the byte[] constructor parses the header and then picks the body class from the service
 * type. Bodies of any other type keep their raw bytes. When sending, ToProtocolRep serialises the
 * body first, so the length written into the header always matches the frame it heads.
 */
using System;

namespace Knx.EibnetIp.Types
{
  /// <summary>
  /// The 6-byte header: 06 10, service type, total length.
  /// </summary>
  public class CEibnetIpMsgHeader10
  {
    public const int Length = 6;
    private const byte m_byProtocolVersion10 = 0x10;
    private EibnetIpMsgHeaderVersion m_MsgHeaderVersion;
    private SvcType m_ServiceType;

    public CEibnetIpMsgHeader10(SvcType serviceType)
    {
      m_MsgHeaderVersion = EibnetIpMsgHeaderVersion.EibnetIpMsgHeaderS06V10;
      m_ServiceType = serviceType;
    }

    public CEibnetIpMsgHeader10(byte[] abyFrame)
    {
      // A bad header size or version byte does not throw. It marks the header Undefined, and the
      // service type is still read.
      if (abyFrame[0] == Length && abyFrame[1] == m_byProtocolVersion10)
        m_MsgHeaderVersion = EibnetIpMsgHeaderVersion.EibnetIpMsgHeaderS06V10;
      else
        m_MsgHeaderVersion = EibnetIpMsgHeaderVersion.Undefined;
      // The service type is read big-endian from bytes 2 and 3. For example, bytes 0x02 0x06 give
      // 0x0206.
      m_ServiceType = (SvcType)((abyFrame[2] << 8) | abyFrame[3]);
    }

    public EibnetIpMsgHeaderVersion MsgHeaderVersion
    {
      get
      {
        return m_MsgHeaderVersion;
      }
    }

    public SvcType ServiceType
    {
      get
      {
        return m_ServiceType;
      }
      set
      {
        m_ServiceType = value;
      }
    }

    public byte[] ToProtocolRep(int nTotalLength)
    {
      // The total length is written big-endian into the last two bytes. For example, 6 + 16 = 22
      // gives 0x00 0x16.
      return new byte[] { Length, m_byProtocolVersion10, (byte)((ushort)m_ServiceType >> 8), (byte)m_ServiceType, (byte)(nTotalLength >> 8), (byte)nTotalLength };
    }
  }

  /// <summary>
  /// The body of a service this library does not look into: its bytes as they came.
  /// </summary>
  public class CEibnetIpMsgBody
  {
    private byte[] m_abyData;

    /// <summary>
    /// Used by subclasses that hold their own fields and override ToProtocolRep. In that case
    /// m_abyData stays null.
    /// </summary>
    public CEibnetIpMsgBody()
    {
    }

    public CEibnetIpMsgBody(byte[] abyFrame)
    {
      // The body is everything after the 6-byte header. The header's length field is not checked
      // against the frame size.
      m_abyData = new byte[abyFrame.Length - CEibnetIpMsgHeader10.Length];
      Array.Copy(abyFrame, CEibnetIpMsgHeader10.Length, m_abyData, 0, m_abyData.Length);
    }

    public virtual byte[] ToProtocolRep()
    {
      // Returns the stored array itself, so a caller that changes it also changes this body.
      return m_abyData;
    }
  }

  public class CEibnetIpMsg
  {
    private CEibnetIpMsgHeader10 m_Header;
    private CEibnetIpMsgBody m_Body;

    protected CEibnetIpMsg(SvcType serviceType, CEibnetIpMsgBody body)
    {
      m_Header = new CEibnetIpMsgHeader10(serviceType);
      m_Body = body;
    }

    /// <summary>
    /// Parses a received frame into its header and the body of its service type.
    /// </summary>
    public CEibnetIpMsg(byte[] abyFrame)
    {
      m_Header = new CEibnetIpMsgHeader10(abyFrame);
      // The service types matched here get a parsed body. Any other type falls to default and
      // keeps its bytes unparsed, so the typed Body casts in subclasses fail for it.
      switch (m_Header.ServiceType)
      {
        case SvcType.ServiceTypeConnectResponse:
          m_Body = new CConnectResponseBody(abyFrame);
          break;
        case SvcType.ServiceTypeConnectionStateResponse:
          m_Body = new CConnectionStateResponseBody(abyFrame);
          break;
        case SvcType.ServiceTypeDisconnectResponse:
          m_Body = new CDisconnectResponseBody(abyFrame);
          break;
        case SvcType.ServiceTypeTunnelingRequest:
          m_Body = new CTunnelingRequestBody(abyFrame);
          break;
        case SvcType.ServiceTypeDeviceConfigurationRequest:
          m_Body = new CDeviceConfigurationRequestBody(abyFrame);
          break;
        case SvcType.ServiceTypeTunnelingAck:
          // The two ACK types have no body beyond the connection header, so only that header is
          // parsed, at offset 6.
          m_Body = new CTunnelingAckBody(new CConnectionHeader(abyFrame, CEibnetIpMsgHeader10.Length));
          break;
        case SvcType.ServiceTypeDeviceConfigurationAck:
          m_Body = new CDeviceConfigurationAckBody(new CConnectionHeader(abyFrame, CEibnetIpMsgHeader10.Length));
          break;
        default:
          m_Body = new CEibnetIpMsgBody(abyFrame);
          break;
      }
    }

    public CEibnetIpMsgHeader10 Header
    {
      get
      {
        return m_Header;
      }
      set
      {
        m_Header = value;
      }
    }

    public CEibnetIpMsgBody Body
    {
      get
      {
        return m_Body;
      }
      set
      {
        m_Body = value;
      }
    }

    public byte[] ToProtocolRep()
    {
      // The body is built first because the header needs the frame's total length. For example, a
      // 16-byte body gives a 22-byte frame with length 22.
      byte[] abyBody = m_Body.ToProtocolRep();
      byte[] abyFrame = new byte[CEibnetIpMsgHeader10.Length + abyBody.Length];
      m_Header.ToProtocolRep(abyFrame.Length).CopyTo(abyFrame, 0);
      abyBody.CopyTo(abyFrame, CEibnetIpMsgHeader10.Length);
      return abyFrame;
    }
  }
}
