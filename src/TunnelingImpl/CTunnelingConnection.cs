using System;

using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.TunnelingImpl
{
    /// <summary>
    /// A tunnel connection: telegrams written go to the KNX bus, telegrams from the bus arrive
    /// through OnReceiveData or Read.
    /// </summary>
    public class CTunnelingConnection : CEibnetIpConnection
    {
        public CTunnelingConnection(CIpv4Hpai configEndpoint, bool natMode)
        {
            NatMode = natMode;

            m_DeviceInfo = null;
            m_remoteConfigEP = configEndpoint;
            LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
            m_cri = new CTunnelingCri();
        }
    }
}
