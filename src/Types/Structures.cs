using System;
using System.Net;
using Knx.Auxiliary;
using Knx.cEMI;

namespace Knx.EibnetIp.Types
{
  /// <summary>
  /// Host protocol address information for IPv4 over UDP: 08 01, the address, the port.
  /// </summary>
  public class CIpv4Hpai
  {
    public const int Length = 8;
    private const byte m_byIpv4Udp = 0x01;
    private IPAddress m_IpAddress;
    private UInt16 m_usPortNumber;

    /// <summary>
    /// The all-zero HPAI: the peer answers to where the datagram came from.
    /// </summary>
    public CIpv4Hpai()
    {
      m_IpAddress = new IPAddress(0);
      m_usPortNumber = 0;
    }

    public CIpv4Hpai(IPAddress address, int nPort)
    {
      m_IpAddress = address;
      m_usPortNumber = (UInt16)nPort;
    }

    /// <summary>
    /// nIpAddress is packed as new IPAddress(long) takes it (see IPAddress.Address).
    /// </summary>
    public CIpv4Hpai(uint nIpAddress, ushort nPort)
    {
      m_IpAddress = new IPAddress(nIpAddress);
      m_usPortNumber = nPort;
    }

    public CIpv4Hpai(byte[] abyFrame, int nOffset)
    {
      byte[] abyAddr = new byte[4];
      Array.Copy(abyFrame, nOffset + 2, abyAddr, 0, 4);
      m_IpAddress = new IPAddress(abyAddr);
      m_usPortNumber = (UInt16)((abyFrame[nOffset + 6] << 8) | abyFrame[nOffset + 7]);
    }

    public IPAddress IpAddress
    {
      get
      {
        return m_IpAddress;
      }
      set
      {
        m_IpAddress = value;
      }
    }

    public UInt16 PortNumber
    {
      get
      {
        return m_usPortNumber;
      }
      set
      {
        m_usPortNumber = value;
      }
    }

    public byte[] ToProtocolRep()
    {
      byte[] abyAddr = m_IpAddress.GetAddressBytes();
      return new byte[] { Length, m_byIpv4Udp, abyAddr[0], abyAddr[1], abyAddr[2], abyAddr[3], (byte)(m_usPortNumber >> 8), (byte)m_usPortNumber };
    }

    public override string ToString()
    {
      return KnxAux.GetEndpointString(new IPEndPoint(m_IpAddress, m_usPortNumber));
    }
  }

  public class CSequenceCounter
  {
    private byte m_byValue;

    public byte Value
    {
      get
      {
        return m_byValue;
      }
      set
      {
        m_byValue = value;
      }
    }

    /// <summary>
    /// Counts on modulo 256.
    /// </summary>
    public void Inc()
    {
      m_byValue = (byte)(m_byValue + 1);
    }

    public void Reset()
    {
      m_byValue = 0;
    }
  }

  /// <summary>
  /// Connection header: 04, channel id, sequence counter, and 0 in a request or the status in an ACK.
  /// </summary>
  public class CConnectionHeader
  {
    public const int Length = 4;
    private byte m_byCommunicationChannelId;
    private CSequenceCounter m_SequenceCounter = new CSequenceCounter();
    private byte m_byStatus;

    public CConnectionHeader()
    {
    }

    /// <summary>
    /// The header of the ACK to a request: the request's channel id and sequence, status 0.
    /// </summary>
    public CConnectionHeader(CConnectionHeader requestHeader)
    {
      m_byCommunicationChannelId = requestHeader.CommunicationChannelId;
      m_SequenceCounter.Value = requestHeader.SequenceCounter.Value;
    }

    public CConnectionHeader(byte[] abyFrame, int nOffset)
    {
      m_byCommunicationChannelId = abyFrame[nOffset + 1];
      m_SequenceCounter.Value = abyFrame[nOffset + 2];
      m_byStatus = abyFrame[nOffset + 3];
    }

    public byte CommunicationChannelId
    {
      get
      {
        return m_byCommunicationChannelId;
      }
      set
      {
        m_byCommunicationChannelId = value;
      }
    }

    public CSequenceCounter SequenceCounter
    {
      get
      {
        return m_SequenceCounter;
      }
      set
      {
        m_SequenceCounter = value;
      }
    }

    public byte Status
    {
      get
      {
        return m_byStatus;
      }
      set
      {
        m_byStatus = value;
      }
    }

    public byte[] ToProtocolRep()
    {
      return new byte[] { Length, m_byCommunicationChannelId, m_SequenceCounter.Value, m_byStatus };
    }
  }

  /// <summary>
  /// Connection request information: length, connection type, type-specific bytes.
  /// </summary>
  public class CCri
  {
    protected byte[] m_abyData;

    public CCri(byte[] abyData)
    {
      m_abyData = abyData;
    }

    public ConnType ConnectionType
    {
      get
      {
        return (ConnType)m_abyData[1];
      }
    }

    public byte[] ToProtocolRep()
    {
      return (byte[])m_abyData.Clone();
    }
  }

  public class CDeviceManagementCri : CCri
  {
    public CDeviceManagementCri() : base(new byte[] { 2, (byte)ConnType.ConnTypeDeviceMgmtConnection })
    {
    }
  }

  /// <summary>
  /// The tunnel CRI: 04 04, the tunnel link layer (02), a reserved 0.
  /// </summary>
  public class CTunnelingCri : CCri
  {
    private const byte m_byTunnelLinkLayer = 0x02;

    public CTunnelingCri() : base(new byte[] { 4, (byte)ConnType.ConnTypeTunnelConnection, m_byTunnelLinkLayer, 0 })
    {
    }
  }

  /// <summary>
  /// Connection response data. It has the shape of a CRI: length, connection type, type-specific bytes.
  /// </summary>
  public class CCrd : CCri
  {
    public CCrd(byte[] abyData) : base(abyData)
    {
    }

    public static CCrd FromProtocolRep(byte[] abyFrame, int nOffset)
    {
      byte[] abyData = new byte[abyFrame[nOffset]];
      Array.Copy(abyFrame, nOffset, abyData, 0, abyData.Length);
      if ((ConnType)abyData[1] == ConnType.ConnTypeTunnelConnection)
        return new CTunnelingCrd(abyData);
      return new CCrd(abyData);
    }
  }

  /// <summary>
  /// The tunnel CRD: 04 04, then the individual address that the server gave the tunnel.
  /// </summary>
  public class CTunnelingCrd : CCrd
  {
    public CTunnelingCrd(byte[] abyData) : base(abyData)
    {
    }

    public UInt16 IndAddress
    {
      get
      {
        return (UInt16)((m_abyData[2] << 8) | m_abyData[3]);
      }
    }
  }

  public class cEmiData
  {
    private byte[] m_abyData;

    public byte[] Data
    {
      get
      {
        return m_abyData;
      }
      set
      {
        m_abyData = value;
      }
    }

    public cEmiTelegram cEmiTel
    {
      get
      {
        return GetcEmiTelegram();
      }
      set
      {
        m_abyData = value.Data;
      }
    }

    public cEmiTelegram GetcEmiTelegram()
    {
      return new cEmiTelegram(m_abyData);
    }
  }
}
