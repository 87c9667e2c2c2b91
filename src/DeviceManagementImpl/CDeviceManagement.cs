/*
 * Gives a high-level interface for configuring a KNXnet/IP device through its property interface.
 * A static table lists the known properties of the EIBnet/IP parameter object, and the nested
 * provider looks entries up in it. Reads check that table first, while writes go straight to the
 * connection. Every operation forwards to the CDeviceManagementConnection held in m_conn, which
 * the constructors create and Open connects. Reads return raw response bytes, and the additional
 * individual addresses are fetched one element at a time and decoded into IndivAddr values.
 */
using System;
using System.Net;
using Knx.cEMI;
using Knx.EibnetIp.CoreImpl;

using System.ComponentModel;

namespace Knx.EibnetIp.DeviceManagementImpl
{
    public class CDeviceManagement
    {
        /// <summary>	
        /// Available Device Properties.
        /// </summary>

        public static DevicePropertyInfo[] DeviceProperties =
        {
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_KNX_INDIVIDUAL_ADDRESS, PropertyDataType.PT_UNSIGNED_INT, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES, PropertyDataType.PT_UNSIGNED_INT_ARRAY, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_CURRENT_IP_ASSIGNMENT_METHOD, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.Undefined, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_IP_ASSIGNMENT_METHOD, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_IP_CAPABILITIES, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.Undefined, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_CURRENT_IP_ADDRESS, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_CURRENT_SUBNET_MASK, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_CURRENT_DEFAULT_GATEWAY, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_IP_ADDRESS, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_SUBNET_MASK, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_DEFAULT_GATEWAY, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_DHCP_BOOTP_SERVER, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.Undefined, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_MAC_ADDRESS, PropertyDataType.PT_GENERIC_06, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_SYSTEM_SETUP_MULTICAST_ADDRESS, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_ROUTING_MULTICAST_ADDRESS, PropertyDataType.PT_UNSIGNED_LONG, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_TTL, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.ReadWrite ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_EIBNETIP_DEVICE_CAPABILITIES, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_EIBNETIP_DEVICE_STATE, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_EIBNETIP_ROUTING_CAPABILITES, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_PRIORITY_FIFO_ENABLED, PropertyDataType.PT_UNSIGNED_CHAR, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_QUEUE_OVERFLOW_TO_IP, PropertyDataType.PT_UNSIGNED_INT, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_QUEUE_OVERFLOW_TO_KNX, PropertyDataType.PT_UNSIGNED_INT, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_MSG_TRANSMIT_TO_IP, PropertyDataType.PT_UNSIGNED_INT, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_MSG_TRANSMIT_TO_KNX, PropertyDataType.PT_UNSIGNED_INT, Knx.EibnetIp.Types.EibnetIpDeviceClass.B /*MB*/, AccessMode.Read ),
            new DevicePropertyInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_FRIENDLY_NAME, PropertyDataType.PT_UNSIGNED_CHAR_ARRAY30, Knx.EibnetIp.Types.EibnetIpDeviceClass.C /*MC*/, AccessMode.ReadWrite )
        };
    
        /// <summary>
        /// Connection behind every call in this class. Replacing it through the Connection setter
        /// redirects all later reads, writes and property getters.
        /// </summary>
        private CDeviceManagementConnection m_conn = null;
        
        /// <summary>
        /// Connects to the configuration endpoint taken from the device info, using the default
        /// local IP address.
        /// </summary>
        public CDeviceManagement(DeviceInfo DevInfo)
        {
            m_conn = new CDeviceManagementConnection(DevInfo);
        }
        
        /// <summary>
        /// Builds a connection straight to the given configuration endpoint, with NAT mode turned
        /// off.
        /// </summary>
        public CDeviceManagement(Knx.EibnetIp.Types.CIpv4Hpai configEndpoint)
        {
            m_conn = new CDeviceManagementConnection(configEndpoint, false);
        }

        /// <summary>
        /// Same as the constructors above, but binds to the given local interface address instead
        /// of the default one.
        /// </summary>
        public CDeviceManagement(IPAddress LocalInterfaceAddressParam, DeviceInfo DevInfo)
        {
            m_conn = new CDeviceManagementConnection(LocalInterfaceAddressParam, DevInfo);
        }

        public CDeviceManagement(IPAddress LocalInterfaceAddressParam, Knx.EibnetIp.Types.CIpv4Hpai configEndpoint)
        {
            m_conn = new CDeviceManagementConnection(LocalInterfaceAddressParam, configEndpoint);
        }
        
        /// <summary>
        /// Connects the connection made by the constructor; GetAdditionalIndividualAddresses throws
        /// unless the connection is then in the Connected state.
        /// </summary>
        public void Open()
        {
            m_conn.Connect();
        }
        
        public void Close()
        {
            m_conn.Disconnect(false);
        }
        
        /// <summary>
        /// Reads element 0 of the additional-addresses property to get the element count, then
        /// reads elements 1 to n with one request each. Returns null when the property is missing
        /// from the table or the count request times out. Otherwise it returns an array of n
        /// entries, in which any element whose read times out stays null. A count of zero gives an
        /// empty array.
        /// </summary>
        public Knx.EibnetIp.Types.IndivAddr[] GetAdditionalIndividualAddresses()
        {
            Knx.EibnetIp.Types.IndivAddr[] ret = null;
            // Checked before any request is sent; ReadProperty sends without this check.
            if (m_conn.State != CEibnetIpConnection.ConnectionState.Connected)
            {
                throw new Knx.EibnetIp.Types.KnxIpException("Connection not established.");
            }
            
            KnxInterfaceObjectType IType = KnxInterfaceObjectType.EibnetIpParameterObject;
            KnxPropertyId PID_Type = KnxPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES;
            
            DevicePropertyInfo PropertyInfo = DevicePropertyInfoProvider.GetInfo(IType, PID_Type);
            if (PropertyInfo != null)
            {
                byte[] result_num_addr = null;
                // One element at start index 0; by KNX convention the device answers with the
                // current number of elements rather than an element value.
                result_num_addr = Connection.ReadProperty(Convert.ToUInt16(IType), Convert.ToByte(PID_Type), 1, 0);//get size of array
                if (result_num_addr != null)
                {
                    // The raw response is wrapped in a telegram of the same size so that
                    // PropertyData can be taken from the cEMI frame.
                    cEmiTelegram cemi = new cEmiTelegram(result_num_addr.Length);
                    cemi.Data = result_num_addr;
                    
                    // The count is big-endian over two bytes; for example 0x00 0x03 gives 0 * 256
                    // + 3 = 3 addresses.
                    int num_ind_addr = Convert.ToInt32(cemi.PropertyData[0]) * 256 + Convert.ToInt32(cemi.PropertyData[1]);
                    ret = new Knx.EibnetIp.Types.IndivAddr[num_ind_addr];
                    for (int i = 0; i < num_ind_addr; ++i)
                    {
                        // Element indices are 1-based, so slot i comes from start index i + 1.
                        byte[] result_addr = Connection.ReadProperty(Convert.ToUInt16(IType), Convert.ToByte(PID_Type), 1, i + 1);// read addresses
                        // An address that cannot be read stays null in the list.
                        if (result_addr == null)
                            continue;
                        cEmiTelegram cemi_addr = new cEmiTelegram(result_addr.Length);
                        cemi_addr.Data = result_addr;                        
                        ret[i] = new Knx.EibnetIp.Types.IndivAddr();
                        // Two bytes, most significant first; for example 0x11 0x05 gives 17 * 256
                        // + 5 = 4357, which is 0x1105.
                        ret[i].Address = Convert.ToUInt16(Convert.ToUInt16(cemi_addr.PropertyData[0]) * 256 + Convert.ToUInt16(cemi_addr.PropertyData[1]));
                    }
                }
            }
            return ret;
        }

        public PropertyData ReadEibnetIpProperty(KnxPropertyId PropId)
        {
            return ReadProperty(KnxInterfaceObjectType.EibnetIpParameterObject, PropId);
        }
        
        /// <summary>
        /// Validates both enum values, then reads one element at start index 1, but only if the
        /// property is listed in DeviceProperties. The result always carries Info, which is null
        /// for an unlisted property. Data is set only when a response arrives, and it holds the
        /// whole response telegram returned by the connection, not just the property value. A
        /// timeout therefore shows up as Data left unset rather than as an exception.
        /// </summary>
        public PropertyData ReadProperty(KnxInterfaceObjectType InterfaceObjType, KnxPropertyId PropId)
        {
            // Rejects values cast from integers that name no member, so an undefined id is never
            // sent.
            if ( !Enum.IsDefined( typeof(KnxInterfaceObjectType), InterfaceObjType ) )
            {
                throw new System.ComponentModel.InvalidEnumArgumentException("InterfaceObjType", (int)InterfaceObjType, typeof(KnxInterfaceObjectType));
            }
            
            if ( !Enum.IsDefined( typeof(KnxPropertyId), PropId ) )
            {
                throw new System.ComponentModel.InvalidEnumArgumentException("PropId", (int)PropId, typeof(KnxPropertyId));
            }
            
            DevicePropertyInfo PropertyInfo = DevicePropertyInfoProvider.GetInfo(InterfaceObjType, PropId);
            PropertyData ret = new PropertyData();
            ret.Info = PropertyInfo;
            if (PropertyInfo != null)
            {
                byte[] result = Connection.ReadProperty(Convert.ToUInt16(InterfaceObjType), Convert.ToByte(PropId), 1, 1);
                if (result != null)
                {
                    ret.Data = result;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Only the low byte of the char is sent, as one element at start index 1; for example 'A'
        /// (65) sends 0x41.
        /// </summary>
        public void WriteEibnetIpProperty(KnxPropertyId PropId, char byData)
        {
            byte[] data = new byte[] { (byte)byData };
            WriteEibnetIpProperty(PropId, data);
        }

        /// <summary>
        /// Sends the value in two bytes, most significant first; for example 0x1234 becomes 0x12
        /// 0x34. Unlike the other overloads, this one lets the caller choose the start index.
        /// </summary>
        public void WriteEibnetIpProperty(KnxPropertyId PropId, int nStartIndex, ushort usData)
        {
            byte[] data = new byte[] {  Convert.ToByte(usData / 256),
                                        Convert.ToByte(usData % 256) };
            WriteProperty(KnxInterfaceObjectType.EibnetIpParameterObject, PropId, 1, nStartIndex, data);
        }
        
        /// <summary>
        /// Writes one element at start index 1, whatever the length of abyData.
        /// </summary>
        public void WriteEibnetIpProperty(KnxPropertyId PropId, byte[] abyData)
        {
            WriteProperty(KnxInterfaceObjectType.EibnetIpParameterObject, PropId, 1, 1, abyData);
        }

        /// <summary>
        /// The confirmation telegram returned by the connection is dropped, so a write that times
        /// out is not reported to the caller. The table of known properties is not consulted, so
        /// any enum pair is sent.
        /// </summary>
        public void WriteProperty(KnxInterfaceObjectType InterfaceObjType, KnxPropertyId PropId, int nNumberOfElements, int nStartIndex, byte[] abyData)
        {
            Connection.WriteProperty(Convert.ToUInt16(InterfaceObjType), Convert.ToByte(PropId), nNumberOfElements, nStartIndex, abyData);
        }
        
        /// <summary>
        /// These getters read through Connection, so they follow any connection assigned later.
        /// </summary>
        public DeviceInfo DevInfo { get { return Connection.DevInfo; } }
        public Knx.EibnetIp.Types.CIpv4Hpai ConfigEndpoint { get { return Connection.ConfigEP; } }
        public CDeviceManagementConnection Connection { get { return m_conn; } set { m_conn = value; } }


        /// <summary>
        /// Holds only a static lookup and is never instantiated in this class.
        /// </summary>
        public abstract class DevicePropertyInfoProvider
        {
            /// <summary>
            /// Linear search through DeviceProperties that returns the first entry whose interface
            /// object type and property id both match, or null when none does.
            /// </summary>
            public static DevicePropertyInfo GetInfo(KnxInterfaceObjectType InterfaceObjType, KnxPropertyId PropId)
            {
                foreach (DevicePropertyInfo dpi in DeviceProperties)
                {
                    if (dpi.IOT == InterfaceObjType && dpi.PID == PropId)
                    {
                        return dpi;
                    }
                }
                return null;//not found
            }
        }
    }
}
