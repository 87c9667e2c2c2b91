/*
 * Defines the data-service bodies and messages for tunnelling and device configuration. Requests
 * carry a connection header and a cEMI frame. ACKs carry only the connection header, whose last
 * byte is the status. An outgoing ACK is built from the request it answers, copying that request's
 * channel id and sequence counter. A received ACK reuses the body that the CEibnetIpMsg parser
 * already built.
 */
using System;

namespace Knx.EibnetIp.Types
{
  #region Bodies
  /// <summary>
  /// The body of an ACK: the connection header alone, its last byte the status.
  /// </summary>
  public class CConnectionHeaderBody : CEibnetIpMsgBody
  {
    /// <summary>
    /// Builds the whole body for ACKs, and the leading part for data requests.
    /// </summary>
    private CConnectionHeader m_ConnectionHeader;

    public CConnectionHeaderBody(CConnectionHeader connectionHeader)
    {
      m_ConnectionHeader = connectionHeader;
    }

    public CConnectionHeader ConnectionHeader
    {
      get
      {
        return m_ConnectionHeader;
      }
    }

    public override byte[] ToProtocolRep()
    {
      return m_ConnectionHeader.ToProtocolRep();
    }
  }

  /// <summary>
  /// The body of TUNNELING_REQUEST and DEVICE_CONFIGURATION_REQUEST: connection header, cEMI frame.
  /// </summary>
  public class CDataRequestBody : CConnectionHeaderBody
  {
    /// <summary>
    /// Its Data stays null until set, so a request must receive its cEMI bytes before
    /// ToProtocolRep.
    /// </summary>
    private cEmiData m_cEmiData = new cEmiData();

    public CDataRequestBody() : base(new CConnectionHeader())
    {
    }

    public CDataRequestBody(byte[] abyFrame) : base(new CConnectionHeader(abyFrame, CEibnetIpMsgHeader10.Length))
    {
      // The cEMI frame starts at 10: the 6-byte header plus the 4-byte connection header.
      // Everything after that, to the frame's end, is taken as cEMI.
      int nOffset = CEibnetIpMsgHeader10.Length + CConnectionHeader.Length;
      byte[] abyData = new byte[abyFrame.Length - nOffset];
      Array.Copy(abyFrame, nOffset, abyData, 0, abyData.Length);
      m_cEmiData.Data = abyData;
    }

    public cEmiData cEmiData
    {
      get
      {
        return m_cEmiData;
      }
    }

    public override byte[] ToProtocolRep()
    {
      // The body is the 4 header bytes plus the cEMI bytes. For example, an 11-byte cEMI frame
      // gives 15 bytes.
      byte[] abyData = new byte[CConnectionHeader.Length + m_cEmiData.Data.Length];
      ConnectionHeader.ToProtocolRep().CopyTo(abyData, 0);
      m_cEmiData.Data.CopyTo(abyData, CConnectionHeader.Length);
      return abyData;
    }
  }

  public class CTunnelingRequestBody : CDataRequestBody
  {
    public CTunnelingRequestBody()
    {
    }

    public CTunnelingRequestBody(byte[] abyFrame) : base(abyFrame)
    {
    }
  }

  public class CDeviceConfigurationRequestBody : CDataRequestBody
  {
    public CDeviceConfigurationRequestBody()
    {
    }

    public CDeviceConfigurationRequestBody(byte[] abyFrame) : base(abyFrame)
    {
    }
  }

  public class CTunnelingAckBody : CConnectionHeaderBody
  {
    public CTunnelingAckBody(CConnectionHeader connectionHeader) : base(connectionHeader)
    {
    }
  }

  public class CDeviceConfigurationAckBody : CConnectionHeaderBody
  {
    public CDeviceConfigurationAckBody(CConnectionHeader connectionHeader) : base(connectionHeader)
    {
    }
  }
  #endregion

  #region Messages
  public class CTunnelingRequest : CEibnetIpMsg
  {
    public CTunnelingRequest() : base(SvcType.ServiceTypeTunnelingRequest, new CTunnelingRequestBody())
    {
    }

    public new CTunnelingRequestBody Body
    {
      get
      {
        return (CTunnelingRequestBody)base.Body;
      }
      set
      {
        base.Body = value;
      }
    }
  }

  public class CDeviceConfigurationRequest : CEibnetIpMsg
  {
    public CDeviceConfigurationRequest() : base(SvcType.ServiceTypeDeviceConfigurationRequest, new CDeviceConfigurationRequestBody())
    {
    }

    public new CDeviceConfigurationRequestBody Body
    {
      get
      {
        return (CDeviceConfigurationRequestBody)base.Body;
      }
      set
      {
        base.Body = value;
      }
    }
  }

  public class CTunnelingAck : CEibnetIpMsg
  {
    /// <summary>
    /// Copies the request's channel id and sequence counter into a new header with status 0, so the
    /// ACK names the request it answers.
    /// </summary>
    public CTunnelingAck(CTunnelingRequest request) : base(SvcType.ServiceTypeTunnelingAck, new CTunnelingAckBody(new CConnectionHeader(request.Body.ConnectionHeader)))
    {
    }

    /// <summary>
    /// A received TUNNELING_ACK.
    /// </summary>
    public CTunnelingAck(CEibnetIpMsg msg) : base(SvcType.ServiceTypeTunnelingAck, msg.Body)
    {
    }

    /// <summary>
    /// The cast holds for a parsed TUNNELING_ACK, because the parser builds a CTunnelingAckBody for
    /// that service type.
    /// </summary>
    public new CTunnelingAckBody Body
    {
      get
      {
        return (CTunnelingAckBody)base.Body;
      }
    }
  }

  public class CDeviceConfigurationAck : CEibnetIpMsg
  {
    /// <summary>
    /// Like the tunnelling ACK, this copies the channel and sequence with status 0. It has no
    /// constructor for received frames.
    /// </summary>
    public CDeviceConfigurationAck(CDeviceConfigurationRequest request) : base(SvcType.ServiceTypeDeviceConfigurationAck, new CDeviceConfigurationAckBody(new CConnectionHeader(request.Body.ConnectionHeader)))
    {
    }
  }
  #endregion
}
