/*
 * Defines the bodies and message classes of the connection-control services: connect, connection
 * state and disconnect. Request messages start with an empty body, which callers fill before
 * calling ToProtocolRep. Response messages come from a received frame through the CEibnetIpMsg
 * parser. Their typed Body property casts the parsed body to the class that the parser chose for
 * that service type. The channel-request and channel-response base classes share one layout among
 * the services that use it.
 */
using System;

namespace Knx.EibnetIp.Types
{
  #region Bodies
  /// <summary>
  /// Channel id, a reserved 0 and the control endpoint: the body of CONNECTIONSTATE_REQUEST and
  /// DISCONNECT_REQUEST.
  /// </summary>
  public class CChannelRequestBody : CEibnetIpMsgBody
  {
    /// <summary>
    /// Protected so that the two subclasses can expose the same byte under their own property
    /// names.
    /// </summary>
    protected byte m_byChannelId;
    /// <summary>
    /// Defaults to the all-zero HPAI when the caller sets no endpoint.
    /// </summary>
    private CIpv4Hpai m_ControlEndpoint = new CIpv4Hpai();

    public CIpv4Hpai ControlEndpoint
    {
      get
      {
        return m_ControlEndpoint;
      }
      set
      {
        m_ControlEndpoint = value;
      }
    }

    public override byte[] ToProtocolRep()
    {
      // The body is 10 bytes: the channel id, then a reserved zero that the new array leaves in
      // place, then the 8-byte HPAI at offset 2.
      byte[] abyData = new byte[2 + CIpv4Hpai.Length];
      abyData[0] = m_byChannelId;
      m_ControlEndpoint.ToProtocolRep().CopyTo(abyData, 2);
      return abyData;
    }
  }

  public class CConnectionStateRequestBody : CChannelRequestBody
  {
    public byte CommunicationChannelId
    {
      get
      {
        return m_byChannelId;
      }
      set
      {
        m_byChannelId = value;
      }
    }
  }

  public class CDisconnectRequestBody : CChannelRequestBody
  {
    public byte ChannelId
    {
      get
      {
        return m_byChannelId;
      }
      set
      {
        m_byChannelId = value;
      }
    }
  }

  /// <summary>
  /// Channel id and status: the body of CONNECTIONSTATE_RESPONSE and DISCONNECT_RESPONSE, and the
  /// start of CONNECT_RESPONSE.
  /// </summary>
  public class CChannelResponseBody : CEibnetIpMsgBody
  {
    private byte m_byChannelId;
    private byte m_byStatus;

    public CChannelResponseBody(byte[] abyFrame)
    {
      // The channel id and status are the first two bytes after the 6-byte header, at offsets 6
      // and 7.
      m_byChannelId = abyFrame[CEibnetIpMsgHeader10.Length];
      m_byStatus = abyFrame[CEibnetIpMsgHeader10.Length + 1];
    }

    public byte ChannelId
    {
      get
      {
        return m_byChannelId;
      }
    }

    public byte Status
    {
      get
      {
        return m_byStatus;
      }
    }

    public override byte[] ToProtocolRep()
    {
      return new byte[] { m_byChannelId, m_byStatus };
    }
  }

  public class CConnectionStateResponseBody : CChannelResponseBody
  {
    public CConnectionStateResponseBody(byte[] abyFrame) : base(abyFrame)
    {
    }
  }

  public class CDisconnectResponseBody : CChannelResponseBody
  {
    public CDisconnectResponseBody(byte[] abyFrame) : base(abyFrame)
    {
    }
  }

  public class CConnectRequestBody : CEibnetIpMsgBody
  {
    private CIpv4Hpai m_ControlEndpoint = new CIpv4Hpai();
    private CIpv4Hpai m_DataEndpoint = new CIpv4Hpai();
    private CCri m_ConnectRequestInformation;

    public CIpv4Hpai ControlEndpoint
    {
      get
      {
        return m_ControlEndpoint;
      }
      set
      {
        m_ControlEndpoint = value;
      }
    }

    public CIpv4Hpai DataEndpoint
    {
      get
      {
        return m_DataEndpoint;
      }
      set
      {
        m_DataEndpoint = value;
      }
    }

    public CCri ConnectRequestInformation
    {
      get
      {
        return m_ConnectRequestInformation;
      }
      set
      {
        m_ConnectRequestInformation = value;
      }
    }

    public override byte[] ToProtocolRep()
    {
      byte[] abyCri = m_ConnectRequestInformation.ToProtocolRep();
      // Two 8-byte HPAIs followed by the CRI. For a 4-byte tunnel CRI, this is 8 + 8 + 4 = 20
      // bytes.
      byte[] abyData = new byte[2 * CIpv4Hpai.Length + abyCri.Length];
      m_ControlEndpoint.ToProtocolRep().CopyTo(abyData, 0);
      m_DataEndpoint.ToProtocolRep().CopyTo(abyData, CIpv4Hpai.Length);
      abyCri.CopyTo(abyData, 2 * CIpv4Hpai.Length);
      return abyData;
    }
  }

  /// <summary>
  /// Channel id and status, then the data endpoint and the CRD when the frame holds them (a
  /// refused connect ends after the status).
  /// </summary>
  public class CConnectResponseBody : CChannelResponseBody
  {
    private CIpv4Hpai m_DataEndpoint;
    private CCrd m_ResponseData;

    public CConnectResponseBody(byte[] abyFrame) : base(abyFrame)
    {
      // Offset 8 is past the header and the channel id and status bytes, where the data endpoint
      // starts.
      int nOffset = CEibnetIpMsgHeader10.Length + 2;
      // The frame must run past offset 16, the end of the HPAI. For an 8-byte frame from a refused
      // connect, DataEndpoint and ResponseData stay null.
      if (abyFrame.Length > nOffset + CIpv4Hpai.Length)
      {
        m_DataEndpoint = new CIpv4Hpai(abyFrame, nOffset);
        // The CRD starts at 16, and its first byte gives its length. FromProtocolRep returns the
        // tunnel subtype when the connection type says tunnel.
        m_ResponseData = CCrd.FromProtocolRep(abyFrame, nOffset + CIpv4Hpai.Length);
      }
    }

    public CIpv4Hpai DataEndpoint
    {
      get
      {
        return m_DataEndpoint;
      }
    }

    public CCrd ResponseData
    {
      get
      {
        return m_ResponseData;
      }
    }

    public override byte[] ToProtocolRep()
    {
      byte[] abyStatus = base.ToProtocolRep();
      // A response without an endpoint serialises as just the channel id and status, matching what
      // the constructor parsed.
      if (m_DataEndpoint == null)
        return abyStatus;
      byte[] abyCrd = m_ResponseData.ToProtocolRep();
      // The status bytes, HPAI and CRD are rebuilt in receive order. A 4-byte CRD gives 2 + 8 + 4
      // = 14 bytes.
      byte[] abyData = new byte[2 + CIpv4Hpai.Length + abyCrd.Length];
      abyStatus.CopyTo(abyData, 0);
      m_DataEndpoint.ToProtocolRep().CopyTo(abyData, 2);
      abyCrd.CopyTo(abyData, 2 + CIpv4Hpai.Length);
      return abyData;
    }
  }
  #endregion

  #region Messages
  public class CConnectRequest : CEibnetIpMsg
  {
    public CConnectRequest() : base(SvcType.ServiceTypeConnectRequest, new CConnectRequestBody())
    {
    }

    /// <summary>
    /// Hides the base Body with a typed view. The cast holds because the constructor stored that
    /// body type.
    /// </summary>
    public new CConnectRequestBody Body
    {
      get
      {
        return (CConnectRequestBody)base.Body;
      }
    }
  }

  public class CConnectResponse : CEibnetIpMsg
  {
    public CConnectResponse(byte[] abyFrame) : base(abyFrame)
    {
    }

    public new CConnectResponseBody Body
    {
      get
      {
        // The cast holds only when the frame's service type led the parser to build a
        // CConnectResponseBody. Any other frame throws InvalidCastException here.
        return (CConnectResponseBody)base.Body;
      }
    }
  }

  public class CConnectionStateRequest : CEibnetIpMsg
  {
    public CConnectionStateRequest() : base(SvcType.ServiceTypeConnectionStateRequest, new CConnectionStateRequestBody())
    {
    }

    public new CConnectionStateRequestBody Body
    {
      get
      {
        return (CConnectionStateRequestBody)base.Body;
      }
    }
  }

  public class CConnectionStateResponse : CEibnetIpMsg
  {
    public enum StatusCode : byte
    {
      E_NO_ERROR = 0x00,
      E_CONNECTION_ID = 0x21,
      E_DATA_CONNECTION = 0x26,
      E_KNX_CONNECTION = 0x27
    }

    public CConnectionStateResponse(byte[] abyFrame) : base(abyFrame)
    {
    }

    public new CConnectionStateResponseBody Body
    {
      get
      {
        return (CConnectionStateResponseBody)base.Body;
      }
    }
  }

  public class CDisconnectRequest : CEibnetIpMsg
  {
    public CDisconnectRequest() : base(SvcType.ServiceTypeDisconnectRequest, new CDisconnectRequestBody())
    {
    }

    public new CDisconnectRequestBody Body
    {
      get
      {
        return (CDisconnectRequestBody)base.Body;
      }
    }
  }

  public class CDisconnectResponse : CEibnetIpMsg
  {
    public enum StatusCode : byte
    {
      E_NO_ERROR = 0x00
    }

    public CDisconnectResponse(byte[] abyFrame) : base(abyFrame)
    {
    }

    public new CDisconnectResponseBody Body
    {
      get
      {
        return (CDisconnectResponseBody)base.Body;
      }
    }
  }
  #endregion
}
