/*
 * Runs one client-side EIBnet/IP connection over UDP. Connect sends a connect request from a
 * control socket and waits for the config receive thread to accept a connect response. After that,
 * a heartbeat thread polls the server with connection-state requests and, outside NAT mode, a data
 * receive thread serves a separate data socket. Incoming tunneling and device-configuration
 * requests are checked against an inbound sequence counter, ACKed, and either handed to
 * OnReceiveData or queued for Read, while Write sends requests and blocks until the receive side
 * signals a matching ACK. The threads share fields and AutoResetEvents that Connect recreates on
 * every attempt, and teardown by the client, the server, a failed heartbeat or an out-of-order
 * telegram all end in Disconnect(bool, bool).
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using Knx.Auxiliary;
using Knx.cEMI;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.CoreImpl
{
  public class CEibnetIpConnection
  {
    /// <summary>
    /// Native lookup used by GetDefaultLocalIpAddress: Load is called first, then FindNext is
    /// called repeatedly, each call returning one address string and a flag telling whether that
    /// call produced an entry. With PreserveSig false, a failing HRESULT from either function
    /// surfaces as a .NET exception.
    /// </summary>
    [DllImport("IPAddressLookup.dll", EntryPoint = "Load", PreserveSig=false)]
    static extern void Load();
    [DllImport("IPAddressLookup.dll", EntryPoint="FindNext", CharSet=CharSet.Unicode, PreserveSig=false)]
    static extern void FindNext([MarshalAs(UnmanagedType.BStr)] out string address, [MarshalAs(UnmanagedType.BStr)] out string name, out bool nextOneFound);

    /// <summary>
    /// Logging sink for every step of this class; several buffer dumps are formatted only when
    /// IsInfoLogEnabled reports true.
    /// </summary>
    public KnxLogHelper Log = new KnxLogHelper();
    /// <summary>
    /// Default heartbeat period in seconds; HeartbeatThread multiplies it by 1000, so 60 means a
    /// connection-state request at most every 60000 ms unless a failed Write triggers one earlier.
    /// </summary>
    internal const int m_nDefaultHeartbeatTime = 60;
    
    /// <summary>
    /// Value reported by State: Connect sets Connected, and Disconnect(bool, bool) picks
    /// ServerDisconnected, AutoDisconnected or Disconnected from its two flags.
    /// </summary>
    public enum ConnectionState
    {
      Undefined,
      Disconnected,
      AutoDisconnected,
      ServerDisconnected,
      Connected
    };
  
    /// <summary>
    /// Tells OnReceiveRawData subscribers which socket a datagram came in on; in NAT mode only
    /// socketConfig occurs because no data receive thread is started.
    /// </summary>
    public enum ReceiveSocketType
    {
      socketConfig, socketData
    }
  
    /// <summary>
    /// Test switch that overrides the NAT-based choice of local HPAIs in Connect:
    /// SendRealIpHpaiAlsoIfNatEnabled announces the socket's real address even in NAT mode,
    /// SendNullHpaiAlsoIfNatNotEnabled announces default-constructed HPAIs even without NAT.
    /// </summary>
    public enum TestModeTypes
    {
      NoTestModeActive,
      SendRealIpHpaiAlsoIfNatEnabled,
      SendNullHpaiAlsoIfNatNotEnabled
    };
    
    public TestModeTypes TestMode
    {
        get
        {
            return _testMode;
        }
        set
        {
            _testMode = value;
        }
    }
    private TestModeTypes _testMode;
    
    #region Native Events

    #region OnDisconnect
    /// <summary>
    /// This event occurs when the connection is closed by the server or due to an error
    /// </summary>
    public delegate void DisconnectHandler(CEibnetIpConnection Source, ConnectionState ConnState);
    public event DisconnectHandler OnDisconnect;
    #endregion

    #region OnReceiveData
    /// <summary>
    /// This event occurs when data arrives from the bus
    /// </summary>
    public delegate void ReceiveDataHandler(CEibnetIpConnection Source, cEMI.cEmiTelegram Telegram);
    /// <summary>
    /// Raised from a receive thread for each accepted tunneling or device-configuration request;
    /// while any handler is attached, telegrams go here instead of into the queue that Read drains,
    /// and the handler runs with m_ReceivedDataMutex held.
    /// </summary>
    public event ReceiveDataHandler OnReceiveData;
    #endregion

    #region OnHeartbeat
    /// <summary>
    /// This event occurs for a deterministic heartbeat callback
    /// </summary>
    public delegate void HeartbeatHandler(CEibnetIpConnection Source, bool bConnectionOK);
    /// <summary>
    /// Raised with true by the config receive thread on each matching, error-free connection-state
    /// response, and with false on a wrong-connection-ID response or when HeartbeatCheck gives up.
    /// </summary>
    public event HeartbeatHandler OnHeartbeat;
    #endregion

    #region OnDeviceConfiguration
    /// <summary>
    /// This event occurs when the device is configured by the server via the management channel
    /// </summary>
    public delegate void DeviceConfigurationHandler(CEibnetIpConnection Source, cEMI.cEmiTelegram Telegram);
    /// <summary>
    /// Raised after OnReceiveData or queuing for each accepted device-configuration request, so a
    /// subscriber to both events sees that telegram twice.
    /// </summary>
    public event DeviceConfigurationHandler OnDeviceConfiguration;
    #endregion

    #region Received response messages
    #region OnConnectionstateResponse
    public delegate void ReceiveConnectionstateResponseHandler(CEibnetIpConnection Source, IPEndPoint ep, CConnectionStateResponse cresp);
    public event ReceiveConnectionstateResponseHandler OnConnectionstateResponse;
    #endregion

    #region OnConnectResponse
    public delegate void ReceiveConnectResponseHandler(CEibnetIpConnection Source, IPEndPoint ep, CConnectResponse cresp);
    public event ReceiveConnectResponseHandler OnConnectResponse;
    #endregion

    #region OnDisconnectResponse
    public delegate void ReceiveDisconnectResponseHandler(CEibnetIpConnection Source, CDisconnectResponse dresp);
    public event ReceiveDisconnectResponseHandler OnDisconnectResponse;
    #endregion

    #region OnReceiveRawData
    public delegate void ReceiveRawDataHandler(CEibnetIpConnection Source, System.Net.IPEndPoint ep, byte[] abyData, ReceiveSocketType sockType);
    /// <summary>
    /// Raised for every non-empty datagram on either socket before parsing, with a copy trimmed to
    /// the received length; it fires even for datagrams that then fail to parse or come from a
    /// foreign address.
    /// </summary>
    public event ReceiveRawDataHandler OnReceiveRawData;
    #endregion

    #region OnReceiveTunnelingAck
    public delegate void ReceiveTunnelingAckHandler(CEibnetIpConnection Source, CTunnelingAck tack);
    public event ReceiveTunnelingAckHandler OnReceiveTunnelingAck;
    #endregion
    #endregion

    #region Pre-Transmit message events
    #region OnPreTransmitConfigData
    /// <summary>
    /// Lets a subscriber replace the cEMI telegram of an outgoing tunneling request; Write stores
    /// the possibly changed telegram back into the request before encoding it.
    /// </summary>
    public delegate void PreTransmitConfigDataHandler(CEibnetIpConnection Source, ref cEMI.cEmiTelegram Telegram);
    public event PreTransmitConfigDataHandler OnPreTransmitConfigData;
    #endregion
    #region OnPreTransmitConfigRawData
    public delegate void PreTransmitConfigRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);
    /// <summary>
    /// Hook on the encoded bytes of connect, disconnect and device-configuration requests just
    /// before they are sent; replacing the array changes what goes on the wire.
    /// </summary>
    public event PreTransmitConfigRawDataHandler OnPreTransmitConfigRawData;
    #endregion
    #region OnPreTransmitHeartbeatRawData
    public delegate void PreTransmitHeartbeatRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);
    /// <summary>
    /// Hook on each encoded connection-state request; setting the array to null makes
    /// HeartbeatCheck skip the send and treat the request as answered.
    /// </summary>
    public event PreTransmitHeartbeatRawDataHandler OnPreTransmitHeartbeatRawData;
    #endregion
    #region OnPreTransmitRawData
    public delegate void PreTransmitRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);
    /// <summary>
    /// Hook on the encoded tunneling ACKs that the data path sends back to the server.
    /// </summary>
    public event PreTransmitRawDataHandler OnPreTransmitRawData;
    #endregion
    #region OnPreTransmitTunnelingRequest
    public delegate void PreTransmitTunnelingRequestHandler(CEibnetIpConnection Source, ref CTunnelingRequest treq);
    public event PreTransmitTunnelingRequestHandler OnPreTransmitTunnelingRequest;
    #endregion
    #region OnPreConnectRequest
    public delegate void PreConnectRequestHandler(CEibnetIpConnection Source, ref CConnectRequest creq);
    /// <summary>
    /// Called with the fully populated connect request before encoding, so a subscriber may swap
    /// its endpoints or CRI.
    /// </summary>
    public event PreConnectRequestHandler OnPreConnectRequest;
    #endregion
    #region OnPreDisconnectRequest
    public delegate void PreDisconnectRequestHandler(CEibnetIpConnection Source, ref CDisconnectRequest dreq);
    public event PreDisconnectRequestHandler OnPreDisconnectRequest;
    #endregion
    #endregion
    #endregion

    #region Member variables
    /// <summary>
    /// Test switch: when set, incoming tunneling and device-configuration requests are never ACKed
    /// and are delivered even when out of sequence; the inbound counter still advances only on an
    /// exact match.
    /// </summary>
    public bool m_bDontAck;
    protected IPAddress m_LocalInterfaceAddress;

    /// <summary>
    /// Local HPAIs announced to the server in connect, disconnect and connection-state requests; in
    /// NAT mode both fields refer to the same object.
    /// </summary>
    protected CIpv4Hpai m_localConfigEP;
    protected CIpv4Hpai m_localDataEP;
    /// <summary>
    /// Server endpoints as HPAIs; m_remoteConfigEP has to be filled through ConfigEP or
    /// SetIPAddressAndPort before Connect, and m_remoteDataEP is replaced by each accepted connect
    /// response.
    /// </summary>
    protected CIpv4Hpai m_remoteConfigEP;
    protected CIpv4Hpai m_remoteDataEP;
    /// <summary>
    /// IPEndPoint forms used for socket Connect and for filtering incoming datagrams by sender
    /// address; ProcessReceivedDataOfTypeData compares against m_remoteDataIPEP, which an accepted
    /// connect response sets.
    /// </summary>
    protected IPEndPoint m_remoteConfigIPEP;
    protected IPEndPoint m_remoteDataIPEP;
    /// <summary>
    /// True only between an accepted connect response and the moment Disconnect sends its request
    /// or gives up; Write, HeartbeatCheck, Connect and Disconnect all branch on it, and several
    /// threads write it.
    /// </summary>
    protected bool m_bConnected;
    /// <summary>
    /// Status byte of the last connect response, 0 until one arrives; Connect passes it to the
    /// exception it throws when no connection results.
    /// </summary>
    protected int m_nConnectResponseStatus;
    protected ConnectionState m_ConnectionState;
    protected CConnectResponseBody m_LastConnectResponseBody;
    protected CDisconnectResponseBody m_LastDisconnectResponseBody;
    protected CConnectionStateResponseBody m_LastConnectionStateResponseBody;
    /// <summary>
    /// The outbound counter advances only after the server ACKs a Write; the inbound counter holds
    /// the sequence number expected next from the server. Connect resets both.
    /// </summary>
    protected CSequenceCounter m_SequenceCounterOut;
    protected CSequenceCounter m_SequenceCounterIn;
    /// <summary>
    /// Channel id assigned by the connect response and copied into every outgoing request; set to 0
    /// by Connect and after Disconnect.
    /// </summary>
    protected byte m_byCommunicationChannelId;
    /// <summary>
    /// Individual address taken from the tunneling CRD of an accepted connect response;
    /// device-management connections leave it untouched.
    /// </summary>
    protected UInt16 m_IndivAddr;
    /// <summary>
    /// Request whose ACK Write is waiting for; the data path compares incoming ACK sequence numbers
    /// with it, and it is null while no tunneling Write is pending.
    /// </summary>
    protected CTunnelingRequest       m_LastTunnelingRequest;
    protected CDeviceConfigurationRequest       m_LastDeviceConfigurationRequest;

    protected int m_nHeartbeatTime;
    /// <summary>
    /// Connection request information sent in the connect request; ConnectionType reads its type,
    /// so it must be set before Connect, Write or any connect response handling.
    /// </summary>
    protected CCri m_cri;
    protected DeviceInfo m_DeviceInfo;
    /// <summary>
    /// FIFO of cEmiData filled by the receive path when no OnReceiveData handler is attached and
    /// drained by Read; guarded by m_ReceivedDataMutex.
    /// </summary>
    protected ArrayList m_ReceivedData;

    /// <summary>
    /// m_ReceivedDataMutex serializes the receive path against Read; m_SendDataMutex lets only one
    /// Write at a time own the outbound counter and the ACK event.
    /// </summary>
    protected Mutex m_ReceivedDataMutex;
    protected Mutex m_SendDataMutex;

    protected Thread m_ConfigReceiveThread;
    protected Thread m_HeartbeatThread;
    protected Thread m_DataReceiveThread;
    protected Thread m_AutoDisconnectThread;
    protected Thread m_ServerDisconnectThread;
    
    protected Socket m_localConfigSocket;
    protected Socket m_localDataSocket;
    private bool m_bNatMode;
    /// <summary>
    /// Signals from the receive threads to waiting callers: ConnectedEvent wakes Connect,
    /// DisconnectedEvent wakes Disconnect, ServiceAckEvent wakes Write, HeartbeatResponseEvent
    /// wakes HeartbeatCheck, and HeartbeatRequestTriggerEvent cuts the heartbeat wait short. Each
    /// Set releases one wait and then clears.
    /// </summary>
    protected AutoResetEvent m_ConnectResponseEvent;
    protected AutoResetEvent m_ConnectedEvent;
    protected AutoResetEvent m_ConnectionstateResponseEvent;
    protected AutoResetEvent m_DisconnectResponseEvent;
    protected AutoResetEvent m_DisconnectedEvent;
    protected AutoResetEvent m_ServiceAckEvent;
    protected AutoResetEvent m_HeartbeatResponseEvent;
    protected AutoResetEvent m_HeartbeatRequestTriggerEvent;
    #endregion

    /// <summary>
    /// Class constructor.
    /// Creates an instance of this communication object
    /// </summary>
    public CEibnetIpConnection()
    {
      // Initialize creates the sockets and synchronization objects; the remote endpoints start
      // empty for SetIPAddressAndPort or the Config properties to fill.
      Initialize();
      m_DeviceInfo = null;
      m_remoteConfigEP = new CIpv4Hpai();
      m_remoteDataEP = new CIpv4Hpai();
    }

    #region Destructor
    /// <summary>
    /// Runs on the finalizer thread and disconnects only when State still reads Connected.
    /// </summary>
    ~CEibnetIpConnection()
    {
      if (State == ConnectionState.Connected)
        Disconnect();
    }
    #endregion


    #region NatMode
    /// <summary>
    /// NatMode determines whether the communication shell be made in so called NAT mode
    /// (Network Address Translation)
    /// </summary>
    public bool NatMode
    {
      get
      {
        return this.m_bNatMode;
      }
      set
      {
        // Changing the flag is refused while connected, because Connect decides from it whether to
        // create, connect and listen on a data socket.
        if (!this.m_bConnected)
        {
          this.m_bNatMode = value;
        }
        else
          throw new Exception("NAT mode can not be changed while connected.");
      }
    }
    #endregion
    
    #region GetLocalIpAddress
    /// <summary>
    /// Prefers an interface address set through LocalInterfaceAddress, else falls back to
    /// GetDefaultLocalIpAddress.
    /// </summary>
    public IPAddress GetLocalIpAddress()
    {
      if(LocalInterfaceAddress != null)
        return LocalInterfaceAddress;
      else
        return GetDefaultLocalIpAddress();
    }
    
    /// <summary>
    /// Returns the first address that is neither Any nor Loopback, and Loopback when none exists.
    /// When KnxAux.Is95NT() is true, the candidates come from resolving the local host through
    /// Dns.Resolve; otherwise they come from the native lookup, each string parsed with
    /// IPAddress.Parse, which throws on malformed input.
    /// </summary>
    public static IPAddress GetDefaultLocalIpAddress()
    {
      if (KnxAux.Is95NT())
      {
        IPHostEntry hostEntry = Dns.Resolve("");
        foreach (IPAddress hostAddress in hostEntry.AddressList)
        {
          if ((!hostAddress.Equals(IPAddress.Any)) &&
             (!hostAddress.Equals(IPAddress.Loopback)))
          {
            return hostAddress;
          }
        }
        return IPAddress.Loopback;
      }
      // Load has to precede the first FindNext; the loop stops at the first call that reports no
      // further entry.
      Load();
      bool nextOneFound = true;
      string addr, name;
      FindNext(out addr, out name, out nextOneFound);
      while (nextOneFound)
      {
        IPAddress ipAddr = IPAddress.Parse(addr);
        if ((!ipAddr.Equals(IPAddress.Any))
          && (!ipAddr.Equals(IPAddress.Loopback)))
        {
          return IPAddress.Parse(addr);
        }
        FindNext(out addr, out name, out nextOneFound);
      }
      return IPAddress.Loopback;
    }
#endregion

    #region Connect
#region WorkaroundDotNet20BlockingProblem
    /// <summary>
    /// Switches the socket to non-blocking and back, so it ends in blocking mode, which the receive
    /// loops depend on since they sit in ReceiveFrom.
    /// </summary>
    private static void WorkaroundDotNet20BlockingProblem(ref Socket sck)
    {
      sck.Blocking = false;
      sck.Blocking = true;
    }
#endregion

#region Initialize
    /// <summary>
    /// Called once from the constructor; at that point the NAT flag still holds its default false,
    /// so the data socket is created here.
    /// </summary>
    private void Initialize()
    {
      m_nHeartbeatTime = m_nDefaultHeartbeatTime;  
      m_localConfigSocket = new Socket(AddressFamily.InterNetwork,
                                     SocketType.Dgram,
                                     ProtocolType.Udp);
      WorkaroundDotNet20BlockingProblem(ref m_localConfigSocket);
      if (!this.m_bNatMode)
      {
        m_localDataSocket = new Socket(AddressFamily.InterNetwork,
                                       SocketType.Dgram,
                                       ProtocolType.Udp);
        WorkaroundDotNet20BlockingProblem(ref m_localDataSocket);
      }
      else
      {
        m_localDataSocket = null;
      }
      
      m_ConnectResponseEvent = new AutoResetEvent(false);
      m_ConnectedEvent = new AutoResetEvent(false);
      m_ConnectionstateResponseEvent = new AutoResetEvent(false);
      m_DisconnectResponseEvent = new AutoResetEvent(false);
      m_DisconnectedEvent = new AutoResetEvent(false);
      m_ServiceAckEvent = new AutoResetEvent(false);

      m_HeartbeatResponseEvent = new AutoResetEvent(false);
      m_HeartbeatRequestTriggerEvent = new AutoResetEvent(false);

      m_SequenceCounterOut = new CSequenceCounter();
      m_SequenceCounterIn = new CSequenceCounter();
      m_ReceivedData = new ArrayList();
      m_ReceivedDataMutex = new Mutex();
      m_SendDataMutex = new Mutex();
      m_bConnected = false;
      m_byCommunicationChannelId = 0;
      m_ConnectionState = ConnectionState.Disconnected;
    }
#endregion

#region engage
    /// <summary>
    /// Acutally establishes a connection to the target preconfigured in method <see cref="SetIPAddressAndPort">SetIPAddressAndPort</see>.
    /// Might raise EibnetIpConnectException.
    /// </summary>
    public void Connect()
    {
      Log.InfoLog("(Connect)");
      // A second Connect while connected is rejected. Every attempt starts from reset counters, an
      // empty receive list and new events and mutexes, so a signal or ACK left over from an
      // earlier connection cannot wake this one.
      if(!m_bConnected)
      {
        try 
        {
          m_LastConnectResponseBody = null;
          m_LastDisconnectResponseBody = null;
          m_nConnectResponseStatus = 0;
          m_SequenceCounterOut.Reset();
          m_SequenceCounterIn.Reset();
          m_byCommunicationChannelId = 0;
          m_ReceivedData = new ArrayList();
          m_ConnectResponseEvent = new AutoResetEvent(false);
          m_ConnectedEvent = new AutoResetEvent(false);
          m_ConnectionstateResponseEvent = new AutoResetEvent(false);
          m_DisconnectResponseEvent = new AutoResetEvent(false);
          m_DisconnectedEvent = new AutoResetEvent(false);
          m_ServiceAckEvent = new AutoResetEvent(false);
          m_HeartbeatResponseEvent = new AutoResetEvent(false);
          m_HeartbeatRequestTriggerEvent = new AutoResetEvent(false);
          m_ReceivedDataMutex = new Mutex();
          m_SendDataMutex = new Mutex();
          if (m_remoteConfigEP!=null)
          {
            Log.InfoLog("(Connect) remoteConfigEP " + m_remoteConfigEP.IpAddress.ToString() + ":" + m_remoteConfigEP.PortNumber.ToString());
          }
          else
            Log.ErrorLog("(Connect) remoteConfigEP is null!");

          // Sockets closed by an earlier Disconnect or failed Connect are null and are recreated
          // here, the data socket only outside NAT mode.
          if(m_localConfigSocket == null)
            m_localConfigSocket = new Socket(AddressFamily.InterNetwork,
                                             SocketType.Dgram,
                                             ProtocolType.Udp);

          if ((m_localDataSocket == null) && (!this.m_bNatMode))
          m_localDataSocket = new Socket(AddressFamily.InterNetwork,
                                         SocketType.Dgram,
                                         ProtocolType.Udp);

          // Both sockets are first connected to the server's control endpoint; the data socket is
          // reconnected to the data endpoint once a connect response names one.
          m_remoteConfigIPEP = new IPEndPoint(m_remoteConfigEP.IpAddress, m_remoteConfigEP.PortNumber);

          m_localConfigSocket.Connect(m_remoteConfigIPEP);
          if(!this.m_bNatMode)
            m_localDataSocket.Connect(m_remoteConfigIPEP);

          WorkaroundDotNet20BlockingProblem(ref m_localConfigSocket);
          if (!this.m_bNatMode)
          {
            WorkaroundDotNet20BlockingProblem(ref m_localDataSocket);
          }
          
          // The receiver has to run before the request goes out, or the connect response could
          // arrive with nobody listening.
          m_ConfigReceiveThread = new Thread(new ThreadStart(this.ConfigReceiveThread));
          m_ConfigReceiveThread.Start();
          
          // Chooses the HPAIs the server should answer to. NAT mode (unless the test mode forces
          // real ones) or the null-HPAI test mode sends one default-constructed HPAI for both;
          // otherwise the sockets' local addresses are used, Any is replaced by the default local
          // address, and in NAT mode the data HPAI is the control one.
          if ((m_bNatMode && this._testMode != TestModeTypes.SendRealIpHpaiAlsoIfNatEnabled) || (this._testMode == TestModeTypes.SendNullHpaiAlsoIfNatNotEnabled))
            m_localConfigEP = m_localDataEP = new CIpv4Hpai();
          else
          {
            m_localConfigEP = new CIpv4Hpai(((IPEndPoint)m_localConfigSocket.LocalEndPoint).Address, ((IPEndPoint)m_localConfigSocket.LocalEndPoint).Port);
            if (!this.m_bNatMode)
              m_localDataEP = new CIpv4Hpai(((IPEndPoint)m_localDataSocket.LocalEndPoint).Address, ((IPEndPoint)m_localDataSocket.LocalEndPoint).Port);
            if (m_localConfigEP.IpAddress.Equals(IPAddress.Any))
            {
              m_localConfigEP.IpAddress = GetDefaultLocalIpAddress();
            }
            if (!this.m_bNatMode)
            {
              if (m_localDataEP.IpAddress.Equals(IPAddress.Any))
              {
                m_localDataEP.IpAddress = GetDefaultLocalIpAddress();
              }
            }
            else
              m_localDataEP = m_localConfigEP;
          }
          // Built from m_cri and the two local HPAIs, offered to OnPreConnectRequest, then encoded
          // and offered again as bytes to OnPreTransmitConfigRawData.
          CConnectRequest creq = new CConnectRequest();

          creq.Body.ConnectRequestInformation = m_cri;
          creq.Body.ControlEndpoint = m_localConfigEP;
          creq.Body.DataEndpoint = m_localDataEP;

          if(OnPreConnectRequest != null)
            OnPreConnectRequest(this, ref creq);

          byte[] abyBuffer = creq.ToProtocolRep();

          if(OnPreTransmitConfigRawData != null)
            OnPreTransmitConfigRawData(this, ref abyBuffer);

          Log.InfoLog("(Connect) Local endpoint: " + m_localConfigEP.IpAddress.ToString() + ":" + m_localConfigEP.PortNumber.ToString());
          Log.InfoLog("(Connect) Connecting to " + m_remoteConfigEP.IpAddress.ToString() + ":" + m_remoteConfigEP.PortNumber.ToString());
          m_localConfigSocket.Send(abyBuffer);

          // Waits up to CONNECT_REQUEST_TIMEOUT seconds (times 1000 for milliseconds) for the
          // config thread, which sets this event on any connect response, accepted or refused; the
          // outcome is then read from m_bConnected.
          m_ConnectedEvent.WaitOne(Timeouts.CONNECT_REQUEST_TIMEOUT * 1000,true);
          if(!m_bConnected)
          {
            // On failure the config socket is closed first so the receiver leaves ReceiveFrom by
            // itself, and it is aborted only if it has not ended within one second. The thrown
            // status is that of the last connect response, or 0 when none came.
            try
            {
              m_localConfigSocket.Close();
              m_localConfigSocket = null;
              if (!m_ConfigReceiveThread.Join(1000))
                m_ConfigReceiveThread.Abort();
              m_ConfigReceiveThread.Join();
              CloseSockets();	
            }
            catch(Exception e)
            {
              Log.InfoLog("(Connect) Aborting: " + e.ToString());
            }
            throw new EibnetIpConnectException("Connect) Connect failed, aborting config receiver thread and closing sockets",(byte)m_nConnectResponseStatus);
          }
          else
          {
            // The heartbeat thread always starts; the data receive thread only without NAT,
            // because in NAT mode the config thread routes data messages itself.
            Log.InfoLog("(Connect) Connect succeeded, starting heartbeat thread (" + m_nHeartbeatTime.ToString() + "s cycle)");
            m_HeartbeatThread = new Thread(new ThreadStart(this.HeartbeatThread));
            m_HeartbeatThread.Start();
            if (!this.m_bNatMode)
            {
              Log.InfoLog("(Connect) Starting data receive thread");
              m_DataReceiveThread = new Thread(new ThreadStart(this.DataReceiveThread));
              m_DataReceiveThread.Start();
            }
            Log.InfoLog("(Connect) Setting state to: " + ConnectionState.Connected.ToString());
            m_ConnectionState = ConnectionState.Connected;
          }
          if(!m_bConnected)
          {
            if(m_LastConnectResponseBody != null)
            {
              Log.ErrorLog("(Connect) Could not connect to target, last response error code: " + m_LastConnectResponseBody.Status.ToString());
              throw new EibnetIpConnectException("Could not connect to target.", m_LastConnectResponseBody.Status);
            }
            else
            {
              Log.ErrorLog("(Connect) Could not connect to target; target did not respond");
              throw new EibnetIpConnectException("Could not connect to target.");
            }
          }
        }
        catch(EibnetIpConnectException eex)
        {
          // A connect exception is logged and rethrown as is; the failure branch above has already
          // closed the sockets and stopped the receiver.
          Log.ErrorLog("(Connect) EIBnet/IP Error: " + eex.ToString());
          throw eex;
        }
        catch(Exception ex)
        {
          Log.ErrorLog("(Connect) Error: " + ex.ToString());
          // Closing the sockets also ends a config receive thread that was already started.
          CloseSockets();
          throw ex;
        }
      }
      else
      {
        Log.ErrorLog("(Connect) Cannot connect because connection is already established");
        throw new EibnetIpConnectException("Cannot connect because connection is already established");
      }
    }
    #endregion
    #endregion
    
    #region AutoDisconnect
    /// <summary>
    /// Runs on its own thread, started by the heartbeat or data receive thread, because Disconnect
    /// aborts and joins the heartbeat thread and joins the data receive thread. An abort that
    /// reaches this thread is swallowed here.
    /// </summary>
    private void AutoDisconnect()
    {
      try
      {
        Log.InfoLog("(AutoDisconnect) Disconnecting...");
        Disconnect(false, true);
      }
      catch(ThreadAbortException)
      {
      }
    }
    #endregion
    
    #region ServerDisconnect
    /// <summary>
    /// Started on a separate thread when the server sends a disconnect request, because Disconnect
    /// closes and joins the config receive thread, which is the thread that received the request.
    /// Passing true skips sending a request of its own and forces the teardown.
    /// </summary>
    private void ServerDisconnect()
    {
      Log.InfoLog("(ServerDisconnect) Server disconnected");
      Disconnect(true);
      m_ConnectionState = ConnectionState.ServerDisconnected;
    }
    #endregion

  #region disengage
    /// <summary>
    /// Terminates an established connection (see <see cref="Connect">Connect</see>).
    /// </summary>
    public void Disconnect()
    {
      // Client-initiated teardown: sends a disconnect request and ends in state Disconnected.
      Disconnect(false);
    }
#endregion

#region Disconnect
    public void Disconnect(bool bServerDisconnect)
    {
      Disconnect(bServerDisconnect, false);
    }
    
    /// <summary>
    /// When connected, stops the heartbeat thread and, unless the server initiated the teardown,
    /// sends a disconnect request and waits up to 2000 ms for the config thread to confirm it.
    /// Whenever m_bConnected ends up false, including on a call made while not connected, the
    /// receive threads and sockets are shut down, the channel id is cleared, State is chosen from
    /// the flags (server before auto) and OnDisconnect is raised.
    /// </summary>
    public void Disconnect(bool bServerDisconnect, bool bAutoDisconnect)
    {
      bool bResult=false;
      bool bDiscResp=false;
      Log.InfoLog("(Disconnect) Trying to disconnect");
      if(m_bConnected)
      {
        Log.InfoLog("(Disconnect) Stopping heartbeat check");
        if(m_HeartbeatThread != null)
        {
          // Stopped first so it cannot start a heartbeat or an AutoDisconnect while the connection
          // is being torn down.
          m_HeartbeatThread.Abort();
          m_HeartbeatThread.Join();
        }

        if(!bServerDisconnect)
        {
          CDisconnectRequest dreq = new CDisconnectRequest();
          // Identifies the channel being closed; the config thread only treats a response as
          // confirmation when it carries this channel id and no error.
          dreq.Body.ChannelId = m_byCommunicationChannelId;
          dreq.Body.ControlEndpoint = m_localConfigEP;

          try
          {
            if(OnPreDisconnectRequest != null)
              OnPreDisconnectRequest(this, ref dreq);
            byte[] abyBuffer = dreq.ToProtocolRep();
            if(OnPreTransmitConfigRawData != null)
              OnPreTransmitConfigRawData(this, ref abyBuffer);

            if(Log.IsInfoLogEnabled())
              Log.InfoLog("(Disconnect) Transmitting disconnect request: " + CBufferConvert.ToString(abyBuffer));
            m_localConfigSocket.Send(abyBuffer);
            // Cleared as soon as the request is out, or when it cannot be sent, so the teardown
            // below runs even if no response arrives.
            m_bConnected = false;
            bResult=true;
          }
          catch(SocketException sex)
          {
            Log.ErrorLog("(Disconnect) Socket exception trying to transmit disconnect request: " + sex.ToString());
            m_bConnected = false;
            bResult=false;
          }
          if(bResult)
          {
            try
            {
              // Waits on m_DisconnectedEvent rather than m_DisconnectResponseEvent, so only a
              // matching, error-free response counts; a refusal simply runs into the 2000 ms
              // timeout.
              bDiscResp=m_DisconnectedEvent.WaitOne(2000, true);
            }
            catch(Exception)
            {
              bResult=false;
            }
            bResult=true;
          }
        }
        else
          bResult=true;
  
        // Only logs; the teardown below proceeds whether or not the server confirmed.
        if(!bDiscResp)
        {
          if(m_LastDisconnectResponseBody != null)
            Log.ErrorLog("(Disconnect) Disconnect failed with error code." + m_LastDisconnectResponseBody.Status.ToString());
          else
            Log.ErrorLog("(Disconnect) Disconnect failed, no response from server");
        }
      }
      else
      {
        Log.ErrorLog("(Disconnect) Cannot disconnect: connection not established");
      }
      
      if(bServerDisconnect)
        m_bConnected = false;
      if(!m_bConnected)
      {
        if(m_ConfigReceiveThread != null)
        {
          Log.InfoLog("(Disconnect) Aborting config receiver thread");
          // The socket is closed first so that a thread blocked in ReceiveFrom leaves by itself.
          // Only one that hasn't left within a second is aborted: under Mono, an abort that meets
          // a thread on its way out crashes the process.
          if (m_localConfigSocket != null)
          {
            m_localConfigSocket.Close();
            m_localConfigSocket = null;
          }
          if (!m_ConfigReceiveThread.Join(1000))
            m_ConfigReceiveThread.Abort();  
          m_ConfigReceiveThread.Join();
        }

        if (m_DataReceiveThread != null)
        {
          // Same close-then-join order as for the config receiver, for the same reason.
          Log.InfoLog("(Disconnect) Aborting data receiver thread");
          if (m_localDataSocket != null)
          {
            m_localDataSocket.Close();
            m_localDataSocket = null;
          }
          if (!m_DataReceiveThread.Join(1000))
            m_DataReceiveThread.Abort();
          m_DataReceiveThread.Join();
        }
        
        Log.InfoLog("(Disconnect) Closing sockets");
        // Closes whatever is still open, such as a data socket that no data receive thread was
        // using.
        CloseSockets();
        m_bConnected = false;
        m_byCommunicationChannelId = 0;
        if(bServerDisconnect)
        {
          Log.InfoLog("(Disconnect) Setting state to \"ServerDisconnected\"");
          m_ConnectionState = ConnectionState.ServerDisconnected;
        }
        else if(bAutoDisconnect)
        {
          Log.InfoLog("(Disconnect) Setting state to \"AutoDisconnected\"");
          m_ConnectionState = ConnectionState.AutoDisconnected;
        }
        else
        {
          Log.InfoLog("(Disconnect) Setting state to \"Disconnected\"");
          m_ConnectionState = ConnectionState.Disconnected;
        }
        // The handler runs on whichever thread performed the teardown: the caller's, the
        // AutoDisconnect thread, the server-disconnect thread or the finalizer.
        if(OnDisconnect != null)
        {
          Log.InfoLog("(Disconnect) Calling client OnDisconnect handler");
          OnDisconnect(this, this.State);
        }
      }
    }
    #endregion

    #region CloseSockets
    /// <summary>
    /// Each socket is closed once and nulled, so repeated calls do nothing and Connect recreates
    /// the sockets next time.
    /// </summary>
    private void CloseSockets()
    {
      if(m_localConfigSocket != null)
      {
        m_localConfigSocket.Close();
        m_localConfigSocket = null;
      }
      if(m_localDataSocket != null)
      {
        m_localDataSocket.Close();
        m_localDataSocket = null;
      }
    }
    #endregion

    #region ConfigReceiveThread
    /// <summary>
    /// Blocks in ReceiveFrom on the config socket until the socket is closed or the thread aborted.
    /// Each datagram is offered raw to OnReceiveRawData, parsed, and routed: connect,
    /// connection-state and disconnect messages go to the config handler, everything else to the
    /// data handler, which is how data traffic is served in NAT mode.
    /// </summary>
    private void ConfigReceiveThread()
    {
      byte[] rawbuffer=new byte[1024];
      int nReceived=0;
      // ReceiveFrom overwrites this with the sender's endpoint on each call.
      EndPoint ep= new IPEndPoint(0, 0);
      while(true)
      {
        try
        {
          nReceived = m_localConfigSocket.ReceiveFrom(rawbuffer, ref ep);
          if(nReceived > 0)
          {
            if(OnReceiveRawData != null)
            {
              byte[] abyData=new byte[nReceived];
              for(int i=0; i<nReceived; i++)
                abyData[i] = rawbuffer[i];
              OnReceiveRawData(this, (IPEndPoint)ep, abyData, ReceiveSocketType.socketConfig);
            }
            SvcType svctype=SvcType.ServiceTypeUndefined;
            CEibnetIpMsg msg = GetEibnetIpMsgFromRawDataAndCheckHeader(nReceived, rawbuffer, ref svctype);
            
            if (msg != null)
            {
              switch (svctype)
              {
                case SvcType.ServiceTypeConnectResponse:
                case SvcType.ServiceTypeConnectionStateResponse:
                case SvcType.ServiceTypeDisconnectRequest:
                case SvcType.ServiceTypeDisconnectResponse:
                  ProcessReceivedDataOfTypeConfig(nReceived, rawbuffer, (IPEndPoint)ep, msg);
                  break;
                default:
                  ProcessReceivedDataOfTypeData(nReceived, rawbuffer, (IPEndPoint)ep, msg);
                  break;
              }
              
                
            }
            else
            {
              Log.ErrorLog("ConfigReceiveThread: error creating EibnetIpMsg from rawbuffer");
            }
          }
        }
        catch (SocketException socketException)
        {
          // Any other socket error is logged and the loop keeps receiving; only an abort, a
          // disposed socket or a non-socket exception ends the thread.
          Log.InfoLog("ConfigReceiveThread aborted: socket error " + socketException.ErrorCode);
          // WouldBlock means that the socket fell back to non-blocking mode, so it is forced back
          // to blocking and the receive is retried.
          if(socketException.ErrorCode == (int)SocketError.WouldBlock)
          {
            m_localConfigSocket.Blocking = true;
          }
        }
        catch(ThreadAbortException)
				{
					Log.InfoLog("ConfigReceiveThread aborted");
          break;
				}
				catch(ObjectDisposedException)
				{
					Log.InfoLog("ConfigReceiveThread aborted: socket was closed");
          break;
				}
				catch(Exception e)
				{
					Log.ErrorLog("ConfigReceiveThread aborted: " + e.ToString());
          break;
				}
      }
    }
    #endregion

    #region ProcessReceivedDataOfTypeConfig
    private void ProcessReceivedDataOfTypeConfig(int nReceived, byte[] rawbuffer, IPEndPoint ep, CEibnetIpMsg msg)
    {
      // Datagrams are accepted only from the server's control address; the port is not compared.
      if(ep.Address.Equals(m_remoteConfigIPEP.Address))
      {
        CEibnetIpMsgHeader10 header = (CEibnetIpMsgHeader10)msg.Header;
        CConnectResponseBody cresponse;
        CConnectResponse cresp;
        bool bPortAssigned;
        CConnectionStateResponseBody cstateResponse;
        CConnectionStateResponse cstateresp;
        CDisconnectResponseBody dbody;
        CDisconnectResponse dresp;

        switch (header.ServiceType)
        {
          // A connect response is accepted only with status 0 and a CRD of the connection type
          // this object requested; either way m_ConnectedEvent is set so Connect stops waiting.
          case SvcType.ServiceTypeConnectResponse:
            try
            {
              cresponse = (CConnectResponseBody)msg.Body;
              
              if (OnConnectResponse != null)
              {
                cresp = new CConnectResponse(msg.ToProtocolRep());
                OnConnectResponse(this, ep, cresp);
              }
              
              m_LastConnectResponseBody = cresponse;
              m_nConnectResponseStatus = cresponse.Status;
                 if((cresponse.Status == 0)&&(cresponse.ResponseData.ConnectionType == ConnectionType))
                 {
                    bPortAssigned = false;
                    // A data endpoint of Any is replaced by the sender's address and port, and the
                    // data IPEP then falls back to the control IPEP, to which the data socket is
                    // already connected.
                    if(cresponse.DataEndpoint.IpAddress.Equals(IPAddress.Any))
                    {
                      bPortAssigned = true;
                      m_remoteDataEP = new CIpv4Hpai(ep.Address, ep.Port);
                    }
                    else
                      m_remoteDataEP = new CIpv4Hpai(cresponse.DataEndpoint.IpAddress, cresponse.DataEndpoint.PortNumber);
                    m_byCommunicationChannelId = cresponse.ChannelId;
                    // Only tunneling connections take an individual address from the response; the
                    // cast relies on the CRD matching the checked type.
                    if(ConnectionType == ConnType.ConnTypeTunnelConnection)
                      m_IndivAddr=((CTunnelingCrd)cresponse.ResponseData).IndAddress;
                    if (!bPortAssigned)
                    {
                      m_remoteDataIPEP = new IPEndPoint(m_remoteDataEP.IpAddress, m_remoteDataEP.PortNumber);
                      // In NAT mode the data traffic goes over the config socket.
                      if (!this.m_bNatMode)
                        this.m_localDataSocket.Connect(m_remoteDataIPEP);
                    }
                    else
                      m_remoteDataIPEP = m_remoteConfigIPEP;

                    // Set after the endpoints and channel id, so Connect sees a complete
                    // connection once it wakes.
                    m_bConnected = true;
                    m_ConnectedEvent.Set();
                 }
                  else
                  {
                    m_bConnected = false;
                    m_ConnectedEvent.Set();
                  }
            }
          catch(ThreadAbortException){}
          catch(Exception ex)
          {
            // The wrapped exception reaches ConfigReceiveThread's general catch, which ends the
            // receive loop.
            throw new System.ApplicationException("Error in connection response handling.", ex);
          }
          break;

        case SvcType.ServiceTypeConnectionStateResponse:
          cstateResponse = (CConnectionStateResponseBody)msg.Body;
          // Stored before any signal, so HeartbeatCheck reads this response once its wait returns.
          // The heartbeat event is set only for a matching error-free response or for
          // E_CONNECTION_ID; any other status leaves HeartbeatCheck to time out and retry.
          m_LastConnectionStateResponseBody = cstateResponse;

          if (OnConnectionstateResponse != null)
          {
            cstateresp = new CConnectionStateResponse(msg.ToProtocolRep());
            OnConnectionstateResponse(this, ep, cstateresp);
          }
          
          if((cstateResponse.ChannelId == m_byCommunicationChannelId)
            &&(cstateResponse.Status == Convert.ToByte(CConnectionStateResponse.StatusCode.E_NO_ERROR)))
          {
            Log.InfoLog("(ConfigReceiveThread) Received heartbeat response on channel " + cstateResponse.ChannelId.ToString() + ", no error");
            m_HeartbeatResponseEvent.Set();
            
            if (OnHeartbeat != null)
              OnHeartbeat(this, true);
          }
          else
          {
            if (cstateResponse.ChannelId != m_byCommunicationChannelId)
            {
              Log.ErrorLog("(ConfigReceiveThread) Received connstate resp with wrong channel id: " + cstateResponse.ChannelId.ToString() + " instead of " + m_byCommunicationChannelId.ToString());
            }
            if (cstateResponse.Status != Convert.ToByte(CConnectionStateResponse.StatusCode.E_NO_ERROR))
            {
              switch ((CConnectionStateResponse.StatusCode)cstateResponse.Status)
              {
                case CConnectionStateResponse.StatusCode.E_CONNECTION_ID:
                  Log.ErrorLog("(ConfigReceiveThread) Wrong connection ID, closing connection.");
                  m_HeartbeatResponseEvent.Set();
                  if(OnHeartbeat!=null)
                    OnHeartbeat(this, false);
                  break;
                default:
                  Log.ErrorLog("(ConfigReceiveThread) Connectionstate not OK: " + cstateResponse.Status.ToString());
                  break;
              }
            }
          }
          break;

        case SvcType.ServiceTypeDisconnectResponse:
          // Every disconnect response sets m_DisconnectResponseEvent, but only one for this
          // channel with no error clears m_bConnected and wakes Disconnect.
          dresp = new CDisconnectResponse(msg.ToProtocolRep());
          if (OnDisconnectResponse != null)
            OnDisconnectResponse(this, dresp);

          dbody = (CDisconnectResponseBody)msg.Body;
          m_LastDisconnectResponseBody = dbody;
          m_DisconnectResponseEvent.Set();
          try
          {
            if ((dbody.ChannelId == m_byCommunicationChannelId)
              && (dbody.Status == Convert.ToByte(CDisconnectResponse.StatusCode.E_NO_ERROR)))
            {
              this.m_bConnected = false;
              m_DisconnectedEvent.Set();
            }
          }
          catch(ThreadAbortException){}
          catch(Exception ex)
          {
            throw new System.ApplicationException("Unexpected exception",ex);
          }
          break;

        case SvcType.ServiceTypeDisconnectRequest:
          m_ServerDisconnectThread = new Thread(new ThreadStart(this.ServerDisconnect));
          m_ServerDisconnectThread.Start();
          break;

        default:
          break;
        }
      }
      else
      {
        Log.ErrorLog("(ConfigReceiveThread) Received from unconnected endpoint: " + KnxAux.GetEndpointString(ep));
      }
    }
    #endregion

    #region GetEibnetIpMsgFromRawDataAndCheckHeader
    /// <summary>
    /// Copies the datagram and parses it. Returns null, leaving svctype unchanged, when the header
    /// is not the supported version or when parsing throws; the parse error is logged only while
    /// logging is enabled.
    /// </summary>
    private CEibnetIpMsg GetEibnetIpMsgFromRawDataAndCheckHeader(int nReceived, byte[] rawbuffer, ref SvcType svctype)
    {
      byte[] buffer = new byte[nReceived];
      for(int i=0; i<nReceived; i++)
          buffer[i] = rawbuffer[i];

      CEibnetIpMsg incomingMsg = null;
      
      // When either log level is on, the message is re-encoded just to log it; otherwise parse
      // failures are dropped without a trace. Both branches leave incomingMsg null on failure.
      if(Log.IsInfoLogEnabled() || Log.IsErrorLogEnabled())
      {
        try
        {
          incomingMsg = new CEibnetIpMsg(buffer);
          byte[] bytes = incomingMsg.ToProtocolRep();
          Log.InfoLog("(GetEibnetIpMsgFromRawData) Received telegram: " + CBufferConvert.ToString(bytes));
        }
        catch(Exception ex)
        {
          Log.ErrorLog("(GetEibnetIpMsgFromRawData) Received NON CONVERTIBLE telegram: " + CBufferConvert.ToString(buffer) + ", error = " + ex.ToString());
        }
      }
      else
      {
        try
        {
          incomingMsg = new CEibnetIpMsg(buffer);
        }
        catch(Exception)
        {
        }
      }

      if(incomingMsg != null)
      {
        // Only the S06V10 header is understood; the header casts in both Process methods rely on
        // this check.
        if(incomingMsg.Header.MsgHeaderVersion == EibnetIpMsgHeaderVersion.EibnetIpMsgHeaderS06V10)
        {
          CEibnetIpMsgHeader10 header = (CEibnetIpMsgHeader10)incomingMsg.Header;
          svctype = header.ServiceType;
        }
        else
        {
          Log.ErrorLog("(GetEibnetIpMsgFromRawData) Received unexpected header version: " + incomingMsg.Header.MsgHeaderVersion);
          incomingMsg = null;
        }
      }
      return incomingMsg;
    }
    #endregion

    #region DataReceiveThread
    /// <summary>
    /// Counterpart of ConfigReceiveThread for the data socket outside NAT mode: every parsed
    /// message goes straight to the data handler, and errors are handled the same way.
    /// </summary>
    private void DataReceiveThread()
		{
      byte[] rawbuffer=new byte[1024];
      int nReceived=0;
      EndPoint ep= new IPEndPoint(0, 0);
      while(true)
      {
        try
        {
          nReceived = m_localDataSocket.ReceiveFrom(rawbuffer, ref ep);
          if(nReceived > 0)
          {
            if(OnReceiveRawData != null)
            {
              byte[] abyData=new byte[nReceived];
              for(int i=0; i<nReceived; i++)
                abyData[i] = rawbuffer[i];
              OnReceiveRawData(this, (IPEndPoint)ep, abyData, ReceiveSocketType.socketData);
            }

            SvcType svctype=SvcType.ServiceTypeUndefined;
            CEibnetIpMsg msg = GetEibnetIpMsgFromRawDataAndCheckHeader(nReceived, rawbuffer, ref svctype);
            
            if (msg != null)
            {
              ProcessReceivedDataOfTypeData(nReceived, rawbuffer, (IPEndPoint)ep, msg);
            }
            else
            {
              Log.ErrorLog("DataReceiveThread: error creating EibnetIpMsg from rawbuffer");
            }
          }
        }
        catch(ThreadAbortException)
				{
					Log.InfoLog("DataReceiveThread aborted");
          break;
				}
        catch(SocketException socketException)
        {
          Log.InfoLog("DataReceiveThread aborted: socket error " + socketException.ErrorCode);
          if(socketException.ErrorCode == (int)SocketError.WouldBlock)
          {
            m_localDataSocket.Blocking = true;
          }
        }
        catch(ObjectDisposedException)
				{
					Log.InfoLog("DataReceiveThread aborted: socket was closed");
          break;
				}
				catch(Exception e)
				{
					Log.ErrorLog("DataReceiveThread aborted: " + e.ToString());
          break;
				}
      }
    }
    #endregion

    #region ProcessReceivedDataOfTypeData
    /// <summary>
    /// Serves tunneling and device-configuration traffic, ignoring datagrams whose sender address
    /// differs from the data endpoint's. Incoming requests are checked against m_SequenceCounterIn,
    /// ACKed on the socket the data path uses, and delivered; incoming ACKs release a waiting
    /// Write.
    /// </summary>
    private void ProcessReceivedDataOfTypeData(int nReceived, byte[] rawbuffer, IPEndPoint ep, CEibnetIpMsg msg)
    {
      if(ep.Address.Equals(m_remoteDataIPEP.Address))
      {
        CEibnetIpMsgHeader10 header = (CEibnetIpMsgHeader10)msg.Header;

        switch(header.ServiceType)
        {
          case SvcType.ServiceTypeTunnelingRequest:
            Log.InfoLog("(DataReceiveThread) Received tunneling request");
            bool bAck=false;
            bool bAddToBuffer=false;
            CTunnelingRequestBody tunnelreqbody = (CTunnelingRequestBody)msg.Body;
  
            Log.InfoLog("(DataReceiveThread) Reference sequence counter = " + this.m_SequenceCounterIn.Value.ToString() + ", received sequence counter = " + tunnelreqbody.ConnectionHeader.SequenceCounter.Value.ToString());
            
            // Held across the sequence check, the ACK and delivery, so Read on another thread
            // waits until the telegram is fully handled.
            m_ReceivedDataMutex.WaitOne();
            
            // Expected number: ACK, deliver, advance. One behind, for example 255 while 0 is
            // expected since the byte cast wraps the subtraction, is a repeat of the last
            // telegram: ACKed again but not delivered twice. Any other number is not ACKed, and
            // the connection is closed on a separate AutoDisconnect thread because Disconnect
            // joins this very thread.
            if(this.m_bDontAck)
            {
              Log.InfoLog("(DataReceiveThread) WARNING: special \"no ACK\" test mode active");
              bAddToBuffer = true;
              if(tunnelreqbody.ConnectionHeader.SequenceCounter.Value == this.m_SequenceCounterIn.Value)
                m_SequenceCounterIn.Inc();
            }
            else if(tunnelreqbody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
            {
              Log.InfoLog("(DataReceiveThread) Telegram is ACKed and added to receive buffer");
              bAck = true;
              bAddToBuffer = true;
              m_SequenceCounterIn.Inc();
            }
            else if(tunnelreqbody.ConnectionHeader.SequenceCounter.Value == (byte)(m_SequenceCounterIn.Value - 1))
            {
              Log.ErrorLog("(DataReceiveThread) Telegram is ACKed and discarded, as sequence counter is too small by 1");
              bAck = true;
            }
            else
            {
              Log.ErrorLog("(DataReceiveThread) Telegram is NOT ACKed and discarded, as sequence counter is off the mark. Connection is closed!");
              m_AutoDisconnectThread = new Thread(new ThreadStart(this.AutoDisconnect));
              m_AutoDisconnectThread.Start();
              bAck = false;
            }

            int nsent=0;
            if(bAck)
            {
              // The ACK is built from a request wrapping the received header and body, so it
              // carries the received channel id and sequence number.
              CTunnelingRequest tunnelreq = new CTunnelingRequest();
              tunnelreq.Header = header;
              tunnelreq.Body = tunnelreqbody;
              CTunnelingAck tack = new CTunnelingAck(tunnelreq);

              // send ACK service
              try
              {
                byte[] ackbuffer = tack.ToProtocolRep();
                if(Log.IsInfoLogEnabled())
                  Log.InfoLog("(DataReceiveThread) Transmitting ACK: " + CBufferConvert.ToString(ackbuffer));
                if(OnPreTransmitRawData != null)
                  OnPreTransmitRawData(this, ref ackbuffer);
                // In NAT mode the ACK leaves through the config socket, the one the request
                // arrived on.
                if(!m_bNatMode)
                  nsent = m_localDataSocket.Send(ackbuffer);
                else
                  nsent = m_localConfigSocket.Send(ackbuffer);
                if(nsent != ackbuffer.Length)
                  Log.ErrorLog("(DataReceiveThread) Could not transmit all data: " + nsent.ToString() + "/" + ackbuffer.Length.ToString());
              }
              catch(ThreadAbortException)
              {
                return;
              }
              catch(Exception ex)
              {
                Log.ErrorLog("(DataReceiveThread) Unexpected exception: " + ex.ToString());
                // The wrapped exception reaches the receive loop's general catch, which ends that
                // loop.
                throw new System.ApplicationException("Unexpected exception",ex);
              }
            }
            
            // Delivery goes to OnReceiveData when subscribed, otherwise into m_ReceivedData for
            // Read; never both.
            if(bAddToBuffer)
            {
              if(OnReceiveData != null)
              {
                OnReceiveData(this, tunnelreqbody.cEmiData.GetcEmiTelegram());
              }
              else
              {
                Log.InfoLog("(DataReceiveThread) Adding telegram to buffer");
                m_ReceivedData.Add(tunnelreqbody.cEmiData);	
              }
            }
            m_ReceivedDataMutex.ReleaseMutex();

            break;
          
          case SvcType.ServiceTypeTunnelingAck:
            // Raised to OnReceiveTunnelingAck, then matched by sequence number against the request
            // Write is waiting on; an ACK for any other number leaves Write waiting.
            CTunnelingAckBody tackbody = (CTunnelingAckBody)msg.Body;
            Log.InfoLog("(DataReceiveThread) Received tunneling ACK, sequence " + tackbody.ConnectionHeader.SequenceCounter.Value.ToString() + ", expecting " + (m_LastTunnelingRequest != null ? m_LastTunnelingRequest.Body.ConnectionHeader.SequenceCounter.Value.ToString() : "none"));
            if(OnReceiveTunnelingAck != null)
            {
              OnReceiveTunnelingAck(this, new CTunnelingAck(msg));
            }
            if(m_LastTunnelingRequest != null)
            {
              if(m_LastTunnelingRequest.Body.ConnectionHeader.SequenceCounter.Value == tackbody.ConnectionHeader.SequenceCounter.Value)
              {
                Log.InfoLog("(DataReceiveThread) Recveived correct ACK sequence, signaling ACK to writing thread");
                this.m_ServiceAckEvent.Set();
              }
              else
              {
                Log.ErrorLog("(DataReceiveThread) Received incorrect ACK sequence, ignoring ACK");
              }
            }
            break;

          case SvcType.ServiceTypeDeviceConfigurationRequest:
            Log.InfoLog("(DataReceiveThread) Received device configuration request");
            // Same sequence rules as tunneling requests, except that a number outside both
            // accepted values is dropped without an ACK and without closing the connection.
            bAck = false;
            bAddToBuffer = false;
            CDeviceConfigurationRequestBody devConfReqBody = (CDeviceConfigurationRequestBody)msg.Body;

            m_ReceivedDataMutex.WaitOne();
            if(this.m_bDontAck)
            {
              bAddToBuffer = true;
              if(devConfReqBody.ConnectionHeader.SequenceCounter.Value == this.m_SequenceCounterIn.Value)
                m_SequenceCounterIn.Inc();
            }
            else if(devConfReqBody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
            {
              bAck = true;
              bAddToBuffer = true;
              m_SequenceCounterIn.Inc();
            }
            else if(devConfReqBody.ConnectionHeader.SequenceCounter.Value == (byte)(m_SequenceCounterIn.Value - 1))
            {
              bAck = true;
            }

            if(bAck)
            {
              CDeviceConfigurationRequest devConfReq = new CDeviceConfigurationRequest();
              devConfReq.Header = header;
              devConfReq.Body = devConfReqBody;
              CDeviceConfigurationAck devConfReqAck = new CDeviceConfigurationAck(devConfReq);

              // send ACK service
              try
              {
                if(!m_bNatMode)
                  m_localDataSocket.Send(devConfReqAck.ToProtocolRep());
                else
                  m_localConfigSocket.Send(devConfReqAck.ToProtocolRep());
              }
              catch(Exception ex)
              {
                throw new System.ApplicationException("Unexpected exception",ex);
              }
            }

            if(bAddToBuffer)
            {
              if(OnReceiveData != null)
              {
                OnReceiveData(this, devConfReqBody.cEmiData.GetcEmiTelegram());
              }
              else
              {
                m_ReceivedData.Add(devConfReqBody.cEmiData);	
              }
              if (OnDeviceConfiguration != null)
              {
                OnDeviceConfiguration(this, devConfReqBody.cEmiData.GetcEmiTelegram());
              }
             }

            m_ReceivedDataMutex.ReleaseMutex();
            break;
          case SvcType.ServiceTypeDeviceConfigurationAck:
            Log.InfoLog("(DataReceiveThread) Received device configuration ACK");
            // Device-configuration ACKs release Write without a sequence check; Write resets the
            // event before its first attempt.
            m_ServiceAckEvent.Set();
            break;
        }
      }
    }
    #endregion

    #region Read
    /// <summary>
    /// Read requests a datagram from the KNX device or the EIBnet/IP server, respectively.
    /// It does not actually perform a read of a data point on the plant bus as its name might suggest, but returns a local telegram from the EIBnet/IP server that had previously arrived on the plant bus.
    /// </summary>
    /// <returns>a telegram from the KNX device or null, if no data available</returns>
    public cEmiData Read()
    {
      // Removes and returns the oldest queued telegram, or null when the queue is empty, which is
      // always the case while OnReceiveData has a subscriber.
      cEmiData receivedTelegram = null;
      m_ReceivedDataMutex.WaitOne();
      if(m_ReceivedData!=null && m_ReceivedData.Count>0)
      {
        receivedTelegram = (cEmiData)m_ReceivedData[0];
        m_ReceivedData.RemoveAt(0);
      }
      m_ReceivedDataMutex.ReleaseMutex();
      return receivedTelegram;
    }
    #endregion

    #region Write
    /// <summary>
    /// Write transmits a telegram to the EIBnet/IP server and - hopefully - leads to the transmission of this telegram to the KNX plant bus.
    /// </summary>
    /// <param name="Telegram">the telegram to be transmitted to the KNX target</param>
    public void Write(cEMI.cEmiTelegram Telegram)
    {
      // Both overloads only pass the raw cEMI bytes on to Write(byte[]).
      Write(Telegram.Data);
    }
    public void Write(EibnetIp.Types.cEmiData Telegram)
    {
      Write(Telegram.Data);
    }
    /// <summary>
    /// Sends one cEMI frame on the data path and waits for the server's ACK, one Write at a time.
    /// Framing follows ConnectionType: tunneling requests get one retransmission,
    /// device-configuration requests up to four sends. Throws EibnetIpConnectException when not
    /// connected and wraps any other failure in ApplicationException.
    /// </summary>
    public void Write(byte[] abyData)
    {
      if(m_bConnected)
      {
        try
        {
          m_SendDataMutex.WaitOne();
          // NAT mode has no data socket in use; the connected config socket carries the traffic.
          Socket sck = m_localDataSocket;
          if (m_bNatMode)
            sck = m_localConfigSocket;

          switch (ConnectionType)
          {
            case ConnType.ConnTypeTunnelConnection:
              CTunnelingRequest tunnelreq = new CTunnelingRequest();
              tunnelreq.Body.ConnectionHeader.CommunicationChannelId = m_byCommunicationChannelId;
              // Carries the current outbound number, which advances only after an ACK, so a
              // retransmission reuses it.
              tunnelreq.Body.ConnectionHeader.SequenceCounter = m_SequenceCounterOut;
              tunnelreq.Body.cEmiData.Data = abyData;

              if(Log.IsInfoLogEnabled())
                Log.InfoLog("(Write) Writing to channel " +
                m_byCommunicationChannelId.ToString() +
                ", sequence " +
                m_SequenceCounterOut.Value.ToString() +
                ", Data = " +
                CBufferConvert.ToString(abyData));

              if(OnPreTransmitTunnelingRequest != null)
                OnPreTransmitTunnelingRequest(this, ref tunnelreq);

              if(OnPreTransmitConfigData != null)
              {
                cEMI.cEmiTelegram tel = tunnelreq.Body.cEmiData.cEmiTel;
                OnPreTransmitConfigData(this, ref tel);
                tunnelreq.Body.cEmiData.cEmiTel = tel;
              }

              // Published before sending so the receive thread can match an ACK that arrives
              // before WaitOne starts.
              m_LastTunnelingRequest = tunnelreq;
              byte[] buffer = tunnelreq.ToProtocolRep();
              if(Log.IsInfoLogEnabled())
                Log.InfoLog("(Write) Transmitting telegram to " +
                ((IPEndPoint)sck.RemoteEndPoint).Address.ToString() + ":" +
                ((IPEndPoint)sck.RemoteEndPoint).Port.ToString() +
                ", telegram data = " +
                CBufferConvert.ToString(buffer));

              int nsent = sck.Send(buffer);
              if(nsent != buffer.Length)
                Log.ErrorLog("(Write) Could not transmit all data: " + nsent.ToString() + "/" + buffer.Length.ToString());

              // Two waits of TUNNELING_REQUEST_TIMEOUT seconds each, with one resend in between; a
              // missing ACK is not reported to the caller as an exception.
              bool bRetCode=this.m_ServiceAckEvent.WaitOne(Timeouts.TUNNELING_REQUEST_TIMEOUT*1000, true);
              if(!bRetCode)
              {
                Log.ErrorLog("(Write) No ACK received, retransmitting telegram");
                sck.Send(buffer);
                bRetCode = this.m_ServiceAckEvent.WaitOne(Timeouts.TUNNELING_REQUEST_TIMEOUT * 1000, true);
              }
              m_LastTunnelingRequest = null;

              if(bRetCode)
              {
                Log.InfoLog("(Write) ACK received, incrementing sequence counter");
                m_SequenceCounterOut.Inc();
              }
              else
              {
                Log.ErrorLog("(Write) No ACK received, giving up writing & trigger heartbeat");
                // Wakes HeartbeatThread at once, so a dead connection is detected without waiting
                // out a full heartbeat period.
                this.m_HeartbeatRequestTriggerEvent.Set();
              }
              break;
            case ConnType.ConnTypeDeviceMgmtConnection:
              CDeviceConfigurationRequest cDevCfgReq = new CDeviceConfigurationRequest();
              cDevCfgReq.Body.ConnectionHeader.CommunicationChannelId = m_byCommunicationChannelId;
              cDevCfgReq.Body.ConnectionHeader.SequenceCounter = m_SequenceCounterOut;
              cDevCfgReq.Body.cEmiData.Data = abyData;

              bool bRetCode2 = false;
              // An ACK that came too late for an earlier request must not count for this one.
              this.m_ServiceAckEvent.Reset();
              // Up to four sends of the same request and sequence number, each followed by a wait
              // of DEVICE_CONFIGURATION_REQUEST_TIMEOUT seconds; the bytes are re-encoded and
              // passed through OnPreTransmitConfigRawData on every attempt. Without an ACK after
              // the fourth, the counter stays where it is.
              for ( int i=1 ; i<=4 ; i++)
              {
                byte[] abyRep = cDevCfgReq.ToProtocolRep();
                if(OnPreTransmitConfigRawData != null)
                  OnPreTransmitConfigRawData(this, ref abyRep);
                sck.Send(abyRep);
                bRetCode2 = this.m_ServiceAckEvent.WaitOne(Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT*1000, true);
                
                if(bRetCode2)
                  break;
              }

              if(bRetCode2)
              {
                m_SequenceCounterOut.Inc();
              }

              break;
          }
 
          // Released here on the normal path, and in the catch below on an exception.
          m_SendDataMutex.ReleaseMutex();
        }
        catch(Exception ex)
        {
          m_SendDataMutex.ReleaseMutex();
          Log.ErrorLog("(Write) Unexpected exception: " + ex.ToString());
          throw new System.ApplicationException("Error writing on EIBnet/IP data channel",ex);
        }
      }
      else
      {
        Log.ErrorLog("(Write) Trying write on unconnected connection object");
        throw new EibnetIpConnectException("Trying to write to unconnected connection",0);
      }
    }
    #endregion

    #region Heartbeat
    /// <summary>
    /// Waits up to m_nHeartbeatTime seconds, or less when Write sets the trigger event, then runs
    /// HeartbeatCheck. The first failed check ends the loop and starts AutoDisconnect on its own
    /// thread, because Disconnect aborts and joins this one; that abort lands in the empty catch.
    /// </summary>
    private void HeartbeatThread()
    {
      try
			{
			  do
			  {
          this.m_HeartbeatRequestTriggerEvent.WaitOne(m_nHeartbeatTime * 1000, true);
        }while (this.HeartbeatCheck());

        this.m_AutoDisconnectThread = new Thread(new ThreadStart(this.AutoDisconnect));
        this.m_AutoDisconnectThread.Start();
			}
			catch(ThreadAbortException){}
    }

    /// <summary>
    /// Sends a connection-state request for the current channel and waits
    /// CONNECTIONSTATE_REQUEST_TIMEOUT seconds for the config thread's answer, resending on
    /// timeout. With ConnectionstateRequestRetries at 3, for example, nretry runs from 1 to 4, so
    /// up to four requests go out. Returns true on E_NO_ERROR, E_DATA_CONNECTION or
    /// E_KNX_CONNECTION; returns false on E_CONNECTION_ID, any other status, a send failure,
    /// exhausted retries or when not connected, and a connected false result is also raised to
    /// OnHeartbeat.
    /// </summary>
    private bool HeartbeatCheck()
    {
      bool bOkay=false;
      int nretry=0;
      if(m_bConnected)
      {
        CConnectionStateRequest cstatereq = new CConnectionStateRequest();
        cstatereq.Body.CommunicationChannelId = m_byCommunicationChannelId;
        cstatereq.Body.ControlEndpoint = m_localConfigEP;
        while(!bOkay && nretry <=Constants.ConnectionstateRequestRetries)
        {
          ++nretry;
          byte [] rep;
          try
          {
            rep = cstatereq.ToProtocolRep();
            if (this.OnPreTransmitHeartbeatRawData != null)
              this.OnPreTransmitHeartbeatRawData(this, ref rep);
            if (rep != null)
            {
              Log.InfoLog("(HeartbeatCheck) Transmitting heartbeat check on channel " + cstatereq.Body.CommunicationChannelId.ToString());
              m_localConfigSocket.Send(rep);
            }
            else
            {
              // A null array from the hook counts as an answered request; the status then checked
              // is that of the last stored response.
              this.m_HeartbeatResponseEvent.Set();
            }
          }
          catch(Exception)
          {
            bOkay = false;
            break;
          }
          bool bRetCode = this.m_HeartbeatResponseEvent.WaitOne(Timeouts.CONNECTIONSTATE_REQUEST_TIMEOUT*1000, true);
          
          if(bRetCode)
          {
            byte cr = this.m_LastConnectionStateResponseBody.Status;
            Log.InfoLog("Received heartbeat response on channel " + m_LastConnectionStateResponseBody.ChannelId.ToString() + ", state = " + cr.ToString());

            if(cr == Convert.ToByte(CConnectionStateResponse.StatusCode.E_CONNECTION_ID))
            {
              Log.ErrorLog("Heartbeat response indicates a wrong connection ID. Set the current connection to \"not alive\".");
              bOkay = false;
              break;
            }
            else if( cr == Convert.ToByte(CConnectionStateResponse.StatusCode.E_DATA_CONNECTION)
                  || cr == Convert.ToByte(CConnectionStateResponse.StatusCode.E_KNX_CONNECTION)
                  || cr == Convert.ToByte(CConnectionStateResponse.StatusCode.E_NO_ERROR))
            {
              Log.InfoLog("Heartbeat response indicates no or no severe error concerning the connection. Keep connection alive.");
              bOkay = true;
            }
            else
            {
              Log.ErrorLog("Heartbeat response indicates an unknown error code. Set the current connection to \"not alive\".");
              bOkay = false;
              break;
            }
          }
        }

        if((!bOkay) && (OnHeartbeat != null))
          OnHeartbeat(this, false);
      }
      return bOkay;
    }
    #endregion
    #region Properties
    /// <summary>
    /// Interface address preferred by GetLocalIpAddress; Connect calls GetDefaultLocalIpAddress
    /// directly and does not read it.
    /// </summary>
    public IPAddress LocalInterfaceAddress
    {
      get
      {
        return m_LocalInterfaceAddress;
      }
      set
      {
        m_LocalInterfaceAddress = value;
      }
    }
    /// <summary>
    /// Built by Connect from ConfigEP; it reflects the endpoint of the last connect attempt.
    /// </summary>
    public IPEndPoint ConfigIPEP
    {
      get
      {
        return m_remoteConfigIPEP;
      }
    }
    public DeviceInfo DevInfo
    {
			get
			{
				return m_DeviceInfo;
			}
		}
    public CIpv4Hpai ConfigEP
    {
      get
      {
        return m_remoteConfigEP;
      }
      set
      {
        m_remoteConfigEP = value;
      }
    }
    /// <summary>
    /// IPv4 address as the long of IPAddress.Address; the setter edits the existing HPAI in place.
    /// </summary>
    public long ConfigIpAddress
    {
      get
      {
        return m_remoteConfigEP.IpAddress.Address;
      }
      set
      {
        m_remoteConfigEP.IpAddress = new IPAddress(value);
      }
    }
    public UInt16 ConfigPortNumber
    {
      get
      {
        return m_remoteConfigEP.PortNumber;
      }
      set
      {
        m_remoteConfigEP.PortNumber = value;
      }
    }
    /// <summary>
    /// Overwritten by every accepted connect response, and Connect does not read it, so values set
    /// here before Connect do not steer the connection.
    /// </summary>
    public CIpv4Hpai DataEP
    {
      get
      {
        return m_remoteDataEP;
      }
      set
      {
        m_remoteDataEP = value;
      }
    }
    public long DataIpAddress
    {
      get
      {
        return m_remoteDataEP.IpAddress.Address;
      }
      set
      {
        m_remoteDataEP.IpAddress = new IPAddress(value);
      }
    }
    public UInt16 DataPortNumber
    {
      get
      {
        return m_remoteDataEP.PortNumber;
      }
      set
      {
        m_remoteDataEP.PortNumber = value;
      }
    }
    public UInt16 IndividualAddress
    {
      get
      {
        return m_IndivAddr;
      }
    }
    /// <summary>
    /// Seconds; HeartbeatThread reads it before every wait, so a change applies from the next
    /// cycle.
    /// </summary>
    public int HeartbeatTime
    {
      get
      {
        return m_nHeartbeatTime;
      }
      set
      {
        m_nHeartbeatTime = value;
      }
    }
    public ConnectionState State
    {
      get
      {
        return m_ConnectionState;
      }
    }
    /// <summary>
    /// Reads m_cri, so it throws while no CRI is set.
    /// </summary>
    public ConnType ConnectionType
    {
      get
      {
        return m_cri.ConnectionType;
      }
    }
    public byte CommunicationChannelId
		{
			get
			{
				return m_byCommunicationChannelId;
			}
		}
  
    public CIpv4Hpai LocalConfigEP
    {
      get
      {
        return m_localConfigEP;
      }
    }
    
    public CIpv4Hpai LocalDataEP
    {
      get
      {
        return m_localDataEP;
      }
    }
    
    /// <summary>
    /// Null after Disconnect or a failed Connect, until the next Connect recreates the socket.
    /// </summary>
    public Socket LocalConfigSocket
    {
      get
      {
        return m_localConfigSocket;
      }
    }
    
    public Socket LocalDataSocket
    {
      get
      {
        return m_localDataSocket;
      }
    }
    #endregion

    /// <summary>
    /// Parses and stores the server's control endpoint for the next Connect. The address is stored
    /// before the port is parsed and every exception is swallowed, so an unparsable address changes
    /// nothing while a bad port keeps the new address with the old port. The port goes through
    /// decimal: "3671" gives 3671, "3671.9" truncates to 3671, and "70000" overflows the UInt16
    /// conversion and is ignored.
    /// </summary>
    public void SetIPAddressAndPort(string sAddress, string sPort)
    {
      try
      {
        if (this.m_remoteConfigEP == null)
        {
          this.m_remoteConfigEP = new CIpv4Hpai();
        }

        this.m_remoteConfigEP.IpAddress = System.Net.IPAddress.Parse(sAddress);
        this.m_remoteConfigEP.PortNumber = (UInt16)(Convert.ToDecimal(sPort));
      }
      catch (System.Exception)
      {
      }
    }
  }
}
