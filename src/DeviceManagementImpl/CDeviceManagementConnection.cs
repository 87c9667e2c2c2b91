/*
 * Carries cEMI local device management over a KNXnet/IP connection by sending property read,
 * property write and reset frames. Each request is paired with the next device configuration
 * telegram that the base connection raises. Every constructor ends in Initialize, which installs a
 * device-management CRI and subscribes the handler; that handler stores each incoming telegram in
 * m_LastTelegram and signals m_EvDeviceConfiguration. Reads and writes reset that event, send
 * their frame, then block until the event fires or a timeout passes, returning null on timeout.
 * All requests share this one event and stored telegram, so each request relies on the telegram
 * that arrives while it waits.
 */
using System;
using System.Net;
using System.Threading;

using Knx.cEMI;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.Types;

using System.Runtime.InteropServices;
namespace Knx.EibnetIp.DeviceManagementImpl
{
    [GuidAttribute("9345e0aa-c993-3f74-840a-6052e9ba067f")]
    public class CDeviceManagementConnection : CEibnetIpConnection
    {
        /// <summary>
        /// Last telegram delivered by the device configuration handler; the read and write methods
        /// take their reply from it after the event is signalled.
        /// </summary>
        public cEmiTelegram m_LastTelegram = null;
        /// <summary>
        /// Auto-reset, so one successful wait consumes the signal.
        /// </summary>
        public AutoResetEvent m_EvDeviceConfiguration = new AutoResetEvent(false);

        /// <summary>
        /// Takes the remote configuration endpoint from the device info, so a null remoteDeviceInfo
        /// throws NullReferenceException here.
        /// </summary>
        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam, DeviceInfo remoteDeviceInfo)
        {
            m_DeviceInfo = remoteDeviceInfo;
            m_remoteConfigEP = m_DeviceInfo.RemoteConfigEP;
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam, CIpv4Hpai configEndpoint)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = configEndpoint;
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        /// <summary>
        /// Builds the remote endpoint from a numeric IPv4 address and a port.
        /// </summary>
        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam, uint nIpAddress, ushort nPortNumber)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        /// <summary>	
        /// Public constructor.
        /// </summary>
        public CDeviceManagementConnection(DeviceInfo remoteDeviceInfo)
        {
            m_DeviceInfo = remoteDeviceInfo;
            m_remoteConfigEP = m_DeviceInfo.RemoteConfigEP;
            LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            Initialize();
        }

        /// <summary>
        /// The only constructor that sets NatMode; it is set before Initialize runs.
        /// </summary>
        public CDeviceManagementConnection(CIpv4Hpai configEndpoint, bool natMode)
        {
            NatMode = natMode;

            m_DeviceInfo = null;
            m_remoteConfigEP = configEndpoint;
            LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            Initialize();
        }

        public CDeviceManagementConnection(uint nIpAddress, ushort nPortNumber)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            Initialize();
        }
        /// <summary>
        /// Neither this constructor nor the next one sets a device info or a remote endpoint.
        /// </summary>
        public CDeviceManagementConnection()
        {
            Initialize();

        }

        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam)
        {
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        public byte[] ReadProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            return ReadProperty((ushort)KnxInterfaceObjectType.EibnetIpParameterObject, byPropertyId, nNumberOfElements, nStartIndex);
        }

        /// <summary>
        /// Returns only the PropertyData part of the response, and returns null whenever reading or
        /// parsing throws.
        /// </summary>
        public byte[] ReadPropertyData(byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            try
            {
                cEmiTelegram Telegram = new cEmiTelegram(ReadProperty((ushort)KnxInterfaceObjectType.EibnetIpParameterObject, byPropertyId, nNumberOfElements, nStartIndex));
                return Telegram.PropertyData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public byte[] ReadProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            // Seven bytes cover the fixed M_PropRead.req frame: message code, two-byte object
            // type, object instance, property id, then a 4-bit element count and a 12-bit start
            // index.
            cEmiTelegram Telegram = new cEmiTelegram(7);

            // building the request
            Telegram.Service = cEmiTelegram.cEmiService.MPropReadReq;
            Telegram.IOT = usObjectId;
            // Object instance is fixed at 1 for every request in this class.
            Telegram.OI = 1;
            Telegram.PID = byPropertyId;
            Telegram.NoE = Convert.ToByte(nNumberOfElements);
            Telegram.SIx = Convert.ToUInt16(nStartIndex);

            bool Result = false;
            // Reset before Write so that a signal left over from an earlier telegram is not taken
            // as this reply.
            m_EvDeviceConfiguration.Reset();

            Write(Telegram.Data);

            // The timeout constant is in seconds, hence the multiplication by 1000 to get
            // milliseconds.
            Result = m_EvDeviceConfiguration.WaitOne(Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT * 1000, true /*exit context for WFSO*/ );

            if (Result == true)
            {
                // Returns the full stored telegram bytes, not only the property data.
                return m_LastTelegram.Data;
            }

            return null;
        }

        /// <summary>
        /// Leaves byData unchanged unless exactly one byte of property data comes back.
        /// </summary>
        public void ReadProperty(ref byte byData, byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            byte[] PropertyData;

            PropertyData = ReadPropertyData(byPropertyId, nNumberOfElements, nStartIndex);
            if (PropertyData != null && PropertyData.Length == 1)
            {
                byData = PropertyData[0];
            }
        }

        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, byte[] aData)
        {
            bool Result = false;
            cEmiTelegram Telegram = null;
            m_EvDeviceConfiguration.Reset();

            byte[] Data = new byte[7 + aData.Length];

            Data[0] = Convert.ToByte(cEmiTelegram.cEmiService.MPropWriteReq);
            Data[1] = Convert.ToByte(usObjectId / 256);
            Data[2] = Convert.ToByte(usObjectId % 256);
            Data[3] = 1;
            Data[4] = byPropertyId;
            // Packs the element count into the high nibble and the upper bits of the start index
            // into the low nibble. For example, 1 element at index 300 gives 0x10 + 1 = 0x11, then
            // 300 % 256 = 44. A count of 16 or more makes Convert.ToByte throw OverflowException.
            Data[5] = Convert.ToByte(Convert.ToByte(nNumberOfElements << 4) + Convert.ToByte(nStartIndex / 256));
            Data[6] = Convert.ToByte(nStartIndex % 256);

            for (int i = 0; i < aData.Length; i++)
            {
                Data[7 + i] = aData[i];
            }

            Write(Data);

            // Waits for the confirmation using the cEMI request-to-confirm timeout, which is also
            // in seconds.
            Result = m_EvDeviceConfiguration.WaitOne(cEmiTelegram.Timeouts.REQUEST_TO_CONFIRM * 1000, true);

            if (Result == true)
            {
                // Copies the stored telegram into a new object, so the caller's result is separate
                // from m_LastTelegram, which the handler replaces on the next telegram.
                Telegram = new cEmiTelegram(m_LastTelegram.Length);
                for (int i = 0; i < m_LastTelegram.Length; i++)
                {
                    Telegram.Data[i] = m_LastTelegram.Data[i];
                }

            }
            return Telegram;
        }

        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, byte nData)
        {
            byte[] aData = { nData };
            return WriteProperty(usObjectId, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, ushort nData)
        {
            // Most significant byte first: 0x1234 becomes 0x12 0x34.
            byte[] aData = { Convert.ToByte((nData >> 8) & 0xFF), Convert.ToByte((nData & 0xFF)) };
            return WriteProperty(usObjectId, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, ulong nData)
        {
            // Only the low 32 bits are sent, most significant byte first; the masks drop any
            // higher bits.
            byte[] aData = { Convert.ToByte((nData >> 24) & 0xFF), Convert.ToByte((nData >> 16) & 0xFF), Convert.ToByte((nData >> 8) & 0xFF), Convert.ToByte((nData) & 0xFF) };
            return WriteProperty(usObjectId, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, byte[] aData)
        {
            return WriteProperty((ushort)KnxInterfaceObjectType.EibnetIpParameterObject, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, byte nData)
        {
            return WriteProperty((ushort)KnxInterfaceObjectType.EibnetIpParameterObject, byPropertyId, nNumberOfElements, nStartIndex, nData);
        }

        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, ushort nData)
        {
            return WriteProperty((ushort)KnxInterfaceObjectType.EibnetIpParameterObject, byPropertyId, nNumberOfElements, nStartIndex, nData);
        }

        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, ulong nData)
        {
            return WriteProperty((ushort)KnxInterfaceObjectType.EibnetIpParameterObject, byPropertyId, nNumberOfElements, nStartIndex, nData);
        }

        /// <summary>
        /// Sends the one-byte reset request and does not wait for any reply.
        /// </summary>
        public void ResetDevice()
        {
            byte[] Data;
            Data = new byte[] { Convert.ToByte(cEmiTelegram.cEmiService.MResetReq) };
            Write(Data);
        }
        
        private void Initialize()
        {
            m_cri = new CDeviceManagementCri();
            OnDeviceConfiguration += new DeviceConfigurationHandler(CDeviceManagementConnection_OnDeviceConfiguration);
        }

        /// <summary>
        /// Stores the telegram before calling Set, so a waiting request sees this telegram once it
        /// wakes.
        /// </summary>
        void CDeviceManagementConnection_OnDeviceConfiguration(CEibnetIpConnection Source, cEmiTelegram Telegram)
        {
            m_LastTelegram = Telegram;
            m_EvDeviceConfiguration.Set();
        }

        public override string ToString()
        {
            if (m_DeviceInfo != null)
                return "DeviceMgmt Connection to " + m_DeviceInfo.ToString();
            else
                return "DeviceMgmt Connection to " + m_remoteConfigEP.ToString();   
        }
    }
}
