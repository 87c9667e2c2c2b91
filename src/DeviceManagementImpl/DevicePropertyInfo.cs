/*
 * Holds the identifiers that the device-management code uses to name interface objects and
 * properties. It also holds the table entry that describes each property and the record that pairs
 * an entry with the device's reply. PropertyData carries a DevicePropertyInfo together with the
 * raw reply bytes, which callers parse as a cEMI telegram.
 */
using System;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.DeviceManagementImpl
{
  public enum KnxInterfaceObjectType : ushort
  {
    EibnetIpParameterObject = 11
  }

  /// <summary>
  /// Backed by byte, so a value fits the one-byte property id field. Callers also pass it through
  /// Convert.ToByte or a byte cast.
  /// </summary>
  public enum KnxPropertyId : byte
  {
    PID_KNX_INDIVIDUAL_ADDRESS = 52,
    PID_ADDITIONAL_INDIVIDUAL_ADDRESSES = 53,
    PID_CURRENT_IP_ASSIGNMENT_METHOD = 54,
    PID_IP_ASSIGNMENT_METHOD = 55,
    PID_IP_CAPABILITIES = 56,
    PID_CURRENT_IP_ADDRESS = 57,
    PID_CURRENT_SUBNET_MASK = 58,
    PID_CURRENT_DEFAULT_GATEWAY = 59,
    PID_IP_ADDRESS = 60,
    PID_SUBNET_MASK = 61,
    PID_DEFAULT_GATEWAY = 62,
    PID_DHCP_BOOTP_SERVER = 63,
    PID_MAC_ADDRESS = 64,
    PID_SYSTEM_SETUP_MULTICAST_ADDRESS = 65,
    PID_ROUTING_MULTICAST_ADDRESS = 66,
    PID_TTL = 67,
    PID_EIBNETIP_DEVICE_CAPABILITIES = 68,
    PID_EIBNETIP_DEVICE_STATE = 69,
    PID_EIBNETIP_ROUTING_CAPABILITES = 70,
    PID_PRIORITY_FIFO_ENABLED = 71,
    PID_QUEUE_OVERFLOW_TO_IP = 72,
    PID_QUEUE_OVERFLOW_TO_KNX = 73,
    PID_MSG_TRANSMIT_TO_IP = 74,
    PID_MSG_TRANSMIT_TO_KNX = 75,
    PID_FRIENDLY_NAME = 76
  }

  /// <summary>
  /// Has no explicit values, so the members number from 0 in the order written. Reordering them
  /// changes their numeric values.
  /// </summary>
  public enum PropertyDataType
  {
    PT_UNSIGNED_CHAR,
    PT_UNSIGNED_INT,
    PT_UNSIGNED_LONG,
    PT_GENERIC_06,
    PT_UNSIGNED_INT_ARRAY,
    PT_UNSIGNED_CHAR_ARRAY30
  }

  public enum AccessMode
  {
    Read,
    ReadWrite
  }

  /// <summary>
  /// One entry of the property table: where a property lives, its type, the device class that
  /// must have it, and whether it can be written.
  /// </summary>
  public class DevicePropertyInfo
  {
    /// <summary>
    /// Set only in the constructor, so an entry cannot change after it is built. This lets a table
    /// hand out one shared instance per property.
    /// </summary>
    private KnxInterfaceObjectType m_IOT;
    private KnxPropertyId m_PID;
    private PropertyDataType m_DataType;
    private EibnetIpDeviceClass m_DeviceClass;
    private AccessMode m_Access;

    public DevicePropertyInfo(KnxInterfaceObjectType iot, KnxPropertyId pid, PropertyDataType dataType, EibnetIpDeviceClass deviceClass, AccessMode access)
    {
      m_IOT = iot;
      m_PID = pid;
      m_DataType = dataType;
      m_DeviceClass = deviceClass;
      m_Access = access;
    }

    public KnxInterfaceObjectType IOT
    {
      get
      {
        return m_IOT;
      }
    }

    public KnxPropertyId PID
    {
      get
      {
        return m_PID;
      }
    }

    public PropertyDataType DataType
    {
      get
      {
        return m_DataType;
      }
    }

    public EibnetIpDeviceClass DeviceClass
    {
      get
      {
        return m_DeviceClass;
      }
    }

    public AccessMode Access
    {
      get
      {
        return m_Access;
      }
    }
  }

  /// <summary>
  /// A property read: its table entry and the device's reply.
  /// </summary>
  public class PropertyData
  {
    private DevicePropertyInfo m_Info;
    /// <summary>
    /// Holds the whole reply telegram, not just the property value. Callers wrap it in cEmiTelegram
    /// to reach the value. The setter stores the array that it is given.
    /// </summary>
    private byte[] m_abyData;

    public DevicePropertyInfo Info
    {
      get
      {
        return m_Info;
      }
      set
      {
        m_Info = value;
      }
    }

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
  }
}
