/*
 * Defines the KNXnet/IP wire codes used across the library: service types, connection types,
 * header version and device class choices, timeout and retry constants, a holder for an individual
 * address, and the exception types of the KNXnet/IP layer. EibnetIpConnectException can carry the
 * status byte of the device's answer, so a caller can tell why a request was refused.
 */
using System;

namespace Knx.EibnetIp.Types
{
  /// <summary>
  /// The values are the two-byte service type field of the KNXnet/IP header, and each ACK or
  /// response is its request's code plus one, as in 0x0205 and 0x0206.
  /// </summary>
  public enum SvcType : ushort
  {
    ServiceTypeUndefined = 0x0000,
    ServiceTypeConnectRequest = 0x0205,
    ServiceTypeConnectResponse = 0x0206,
    ServiceTypeConnectionStateRequest = 0x0207,
    ServiceTypeConnectionStateResponse = 0x0208,
    ServiceTypeDisconnectRequest = 0x0209,
    ServiceTypeDisconnectResponse = 0x020A,
    ServiceTypeDeviceConfigurationRequest = 0x0310,
    ServiceTypeDeviceConfigurationAck = 0x0311,
    ServiceTypeTunnelingRequest = 0x0420,
    ServiceTypeTunnelingAck = 0x0421
  }

  /// <summary>
  /// Byte-sized because the connection type is the second byte of a CRI or CRD, which
  /// CCri.ConnectionType casts to this enum.
  /// </summary>
  public enum ConnType : byte
  {
    ConnTypeDeviceMgmtConnection = 0x03,
    ConnTypeTunnelConnection = 0x04
  }

  public enum EibnetIpMsgHeaderVersion
  {
    Undefined,
    /// <summary>
    /// Header length 6, protocol version 1.0.
    /// </summary>
    EibnetIpMsgHeaderS06V10
  }

  public enum EibnetIpDeviceClass
  {
    Undefined,
    B,
    C
  }

  /// <summary>
  /// Timeouts in seconds.
  /// </summary>
  public class Timeouts
  {
    /// <summary>
    /// All are seconds; a tunneling request waits 1, the others 10.
    /// </summary>
    public const int CONNECT_REQUEST_TIMEOUT = 10;
    public const int CONNECTIONSTATE_REQUEST_TIMEOUT = 10;
    public const int DEVICE_CONFIGURATION_REQUEST_TIMEOUT = 10;
    public const int TUNNELING_REQUEST_TIMEOUT = 1;
  }

  public class Constants
  {
    /// <summary>
    /// How often an unanswered CONNECTIONSTATE_REQUEST is repeated before the connection is given up.
    /// </summary>
    public const int ConnectionstateRequestRetries = 3;
  }

  public class IndivAddr
  {
    /// <summary>
    /// Holds the raw 16-bit value with no checks or formatting.
    /// </summary>
    private ushort m_usAddress;

    public ushort Address
    {
      get
      {
        return m_usAddress;
      }
      set
      {
        m_usAddress = value;
      }
    }
  }

  public class KnxIpException : Exception
  {
    public KnxIpException(string sMessage) : base(sMessage)
    {
    }
  }

  public class EibnetIpConnectException : KnxIpException
  {
    private byte m_byStatus;

    public EibnetIpConnectException(string sMessage) : base(sMessage)
    {
    }

    public EibnetIpConnectException(string sMessage, byte byStatus) : base(sMessage)
    {
      m_byStatus = byStatus;
    }

    /// <summary>
    /// The status of the device's answer, such as a CONNECT_RESPONSE's; 0 where there was none.
    /// </summary>
    public byte Status
    {
      get
      {
        return m_byStatus;
      }
    }
  }
}
