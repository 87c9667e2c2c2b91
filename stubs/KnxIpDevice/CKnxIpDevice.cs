/*
 * Serves KNXnet/IP connect, connection-state, disconnect, device configuration and tunneling
 * requests on one UDP socket from a background thread. It keeps its channels, and the properties
 * of interface object 11 instance 1, in memory, and answers a request at once from that state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KnxIpDevice
{
  /// <summary>
  /// A plain stand-in for a KNXnet/IP device, not a real one: one UDP socket that serves
  /// device-management and tunnel connections, with interface object 11 (the KNXnet/IP parameter object)
  /// held in memory. Every answer is made from the request and from that store.
  /// </summary>
  public class CKnxIpDevice
  {
    #region Protocol codes
    private const ushort CONNECT_REQUEST = 0x0205;
    private const ushort CONNECT_RESPONSE = 0x0206;
    private const ushort CONNECTIONSTATE_REQUEST = 0x0207;
    private const ushort CONNECTIONSTATE_RESPONSE = 0x0208;
    private const ushort DISCONNECT_REQUEST = 0x0209;
    private const ushort DISCONNECT_RESPONSE = 0x020A;
    private const ushort DEVICE_CONFIGURATION_REQUEST = 0x0310;
    private const ushort TUNNELING_REQUEST = 0x0420;
    private const byte DEVICE_MGMT_CONNECTION = 0x03;
    private const byte TUNNEL_CONNECTION = 0x04;
    private const byte E_NO_ERROR = 0x00;
    private const byte E_CONNECTION_ID = 0x21;
    private const byte E_CONNECTION_TYPE = 0x22;
    private const byte E_NO_MORE_CONNECTIONS = 0x24;
    private const byte M_PROPREAD_REQ = 0xFC;
    private const byte M_PROPREAD_CON = 0xFB;
    private const byte M_PROPWRITE_REQ = 0xF6;
    private const byte M_PROPWRITE_CON = 0xF5;
    private const byte M_RESET_REQ = 0xF1;
    private const byte L_DATA_REQ = 0x11;
    private const byte L_DATA_CON = 0x2E;
    private const ushort KNXNETIP_PARAMETER_OBJECT = 11;
    // cEMI error codes of a negative confirmation
    private const byte ERR_TYPE_CONFLICT = 0x08;
    private const byte ERR_PROP_INDEX_RANGE = 0x09;
    private const byte ERR_VOID_DP = 0x07;
    #endregion

    /// <summary>
    /// What the device keeps of a connection: where to answer, and its own sequence counter.
    /// </summary>
    private class CChannel
    {
      public byte m_byId;
      public IPEndPoint m_ControlEP;
      public IPEndPoint m_DataEP;
      public byte m_bySequenceOut;
    }

    /// <summary>
    /// A property: elements of one size. Element 0 is not stored; it is the count.
    /// </summary>
    private class CProperty
    {
      public int m_nElementSize;
      public List<byte[]> m_Elements = new List<byte[]>();
    }

    private Socket m_Socket;
    private Thread m_ReceiveThread;
    private Dictionary<byte, CChannel> m_Channels = new Dictionary<byte, CChannel>();
    private Dictionary<byte, CProperty> m_Properties = new Dictionary<byte, CProperty>();
    private byte m_byLastChannelId;
    private int m_nMaxChannels;
    private volatile bool m_bStopped;

    public CKnxIpDevice(IPAddress address, int nPort) : this(address, nPort, 8)
    {
    }

    /// <summary>
    /// Binds the socket; port 0 takes a free one (see EndPoint). A connect beyond nMaxChannels
    /// open channels is refused.
    /// </summary>
    public CKnxIpDevice(IPAddress address, int nPort, int nMaxChannels)
    {
      m_nMaxChannels = nMaxChannels;
      m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      m_Socket.Bind(new IPEndPoint(address, nPort));
      byte[] abyAddress = address.GetAddressBytes();
      AddProperty(52, new byte[] { 0x11, 0x00 });
      AddProperty(53, new byte[] { 0x11, 0xF1 }, new byte[] { 0x11, 0xF2 }, new byte[] { 0x11, 0xF3 });
      AddProperty(54, new byte[] { 0x01 });
      AddProperty(55, new byte[] { 0x01 });
      AddProperty(57, abyAddress);
      AddProperty(58, new byte[] { 255, 0, 0, 0 });
      AddProperty(59, new byte[] { 0, 0, 0, 0 });
      AddProperty(60, abyAddress);
      AddProperty(61, new byte[] { 255, 0, 0, 0 });
      AddProperty(62, new byte[] { 0, 0, 0, 0 });
      AddProperty(64, new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 });
      AddProperty(67, new byte[] { 16 });
      byte[] abyName = new byte[30];
      System.Text.Encoding.ASCII.GetBytes("KNX IP stand-in").CopyTo(abyName, 0);
      AddProperty(76, abyName);
    }

    public IPEndPoint EndPoint
    {
      get
      {
        return (IPEndPoint)m_Socket.LocalEndPoint;
      }
    }

    public void Start()
    {
      m_ReceiveThread = new Thread(new ThreadStart(ReceiveThread));
      m_ReceiveThread.IsBackground = true;
      m_ReceiveThread.Start();
    }

    /// <summary>
    /// Sends each client it holds a DISCONNECT_REQUEST, then closes.
    /// </summary>
    public void Stop()
    {
      lock (m_Channels)
      {
        foreach (CChannel channel in m_Channels.Values)
          Send(DISCONNECT_REQUEST, channel.m_ControlEP, Join(new byte[] { channel.m_byId, 0 }, ControlHpai()));
        m_Channels.Clear();
        m_bStopped = true;
      }
      m_Socket.Close();
      m_ReceiveThread.Join();
    }

    private void AddProperty(byte byPid, params byte[][] aElements)
    {
      CProperty property = new CProperty();
      property.m_nElementSize = aElements[0].Length;
      property.m_Elements.AddRange(aElements);
      m_Properties[byPid] = property;
    }

    #region Receiving
    private void ReceiveThread()
    {
      byte[] abyBuffer = new byte[1024];
      EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
      while (true)
      {
        int nReceived;
        try
        {
          nReceived = m_Socket.ReceiveFrom(abyBuffer, ref ep);
        }
        catch (ObjectDisposedException)
        {
          return;
        }
        catch (SocketException)
        {
          if (m_bStopped)
            return;
          continue;
        }
        if (nReceived < 6 || abyBuffer[0] != 6 || abyBuffer[1] != 0x10)
          continue;
        byte[] abyFrame = new byte[nReceived];
        Array.Copy(abyBuffer, abyFrame, nReceived);
        lock (m_Channels)
        {
          Handle(abyFrame, (IPEndPoint)ep);
        }
      }
    }

    private void Handle(byte[] abyFrame, IPEndPoint source)
    {
      ushort usService = (ushort)((abyFrame[2] << 8) | abyFrame[3]);
      CChannel channel;
      switch (usService)
      {
        case CONNECT_REQUEST:
          Connect(abyFrame, source);
          break;
        case CONNECTIONSTATE_REQUEST:
          Send(CONNECTIONSTATE_RESPONSE, Endpoint(abyFrame, 8, source), abyFrame[6], m_Channels.ContainsKey(abyFrame[6]) ? E_NO_ERROR : E_CONNECTION_ID);
          break;
        case DISCONNECT_REQUEST:
          Send(DISCONNECT_RESPONSE, Endpoint(abyFrame, 8, source), abyFrame[6], m_Channels.Remove(abyFrame[6]) ? E_NO_ERROR : E_CONNECTION_ID);
          break;
        case DEVICE_CONFIGURATION_REQUEST:
        case TUNNELING_REQUEST:
          // Acks any sequence number and handles a repeated request again. A KNXnet/IP server
          // checks the counter and drops duplicates and out-of-order requests.
          if (!m_Channels.TryGetValue(abyFrame[7], out channel))
            break;
          // The ACK's service code is the request's plus one.
          Send((ushort)(usService + 1), channel.m_DataEP, 4, channel.m_byId, abyFrame[8], E_NO_ERROR);
          byte[] abyCemi = new byte[abyFrame.Length - 10];
          Array.Copy(abyFrame, 10, abyCemi, 0, abyCemi.Length);
          if (usService == TUNNELING_REQUEST)
            Tunnel(channel, abyCemi);
          else
            Configure(channel, abyCemi);
          break;
      }
    }

    /// <summary>
    /// An all-zero HPAI at nOffset means: answer to where the datagram came from.
    /// </summary>
    private static IPEndPoint Endpoint(byte[] abyFrame, int nOffset, IPEndPoint source)
    {
      byte[] abyAddress = new byte[4];
      Array.Copy(abyFrame, nOffset + 2, abyAddress, 0, 4);
      int nPort = (abyFrame[nOffset + 6] << 8) | abyFrame[nOffset + 7];
      if (nPort == 0 && BitConverter.ToInt32(abyAddress, 0) == 0)
        return source;
      return new IPEndPoint(new IPAddress(abyAddress), nPort);
    }
    #endregion

    #region Services
    private void Connect(byte[] abyFrame, IPEndPoint source)
    {
      IPEndPoint controlEP = Endpoint(abyFrame, 6, source);
      byte byType = abyFrame[23];
      if (byType != DEVICE_MGMT_CONNECTION && byType != TUNNEL_CONNECTION)
      {
        Send(CONNECT_RESPONSE, controlEP, 0, E_CONNECTION_TYPE);
        return;
      }
      if (m_Channels.Count >= m_nMaxChannels)
      {
        Send(CONNECT_RESPONSE, controlEP, 0, E_NO_MORE_CONNECTIONS);
        return;
      }
      CChannel channel = new CChannel();
      do
      {
        m_byLastChannelId++;
      } while (m_byLastChannelId == 0 || m_Channels.ContainsKey(m_byLastChannelId));
      channel.m_byId = m_byLastChannelId;
      channel.m_ControlEP = controlEP;
      channel.m_DataEP = Endpoint(abyFrame, 14, source);
      // A channel lasts until a disconnect or reset. A KNXnet/IP server drops a connection that
      // gets no CONNECTIONSTATE_REQUEST for 120 seconds, which this stub never does.
      m_Channels[channel.m_byId] = channel;

      byte[] abyCrd = { 2, byType };
      if (byType == TUNNEL_CONNECTION)
      {
        // The tunnel's address: the device's own, with the channel id as device number.
        byte[] abyOwnAddress = m_Properties[52].m_Elements[0];
        // A KNXnet/IP server assigns tunnel addresses from its configuration; this stub builds one
        // from the high byte of its own address and the channel id.
        abyCrd = new byte[] { 4, byType, abyOwnAddress[0], channel.m_byId };
      }
      Send(CONNECT_RESPONSE, controlEP, Join(new byte[] { channel.m_byId, E_NO_ERROR }, ControlHpai(), abyCrd));
    }

    /// <summary>
    /// The device's own endpoint, for control and data alike.
    /// </summary>
    private byte[] ControlHpai()
    {
      byte[] abyAddress = EndPoint.Address.GetAddressBytes();
      return new byte[] { 8, 1, abyAddress[0], abyAddress[1], abyAddress[2], abyAddress[3], (byte)(EndPoint.Port >> 8), (byte)EndPoint.Port };
    }

    /// <summary>
    /// Carries out a cEMI management service and answers it in a DEVICE_CONFIGURATION_REQUEST.
    /// </summary>
    private void Configure(CChannel channel, byte[] abyCemi)
    {
      // Only drops all channels and sends no confirmation, whereas a KNX device restarts on
      // M_Reset.req.
      if (abyCemi[0] == M_RESET_REQ)
      {
        m_Channels.Clear();
        return;
      }
      if ((abyCemi[0] != M_PROPREAD_REQ && abyCemi[0] != M_PROPWRITE_REQ) || abyCemi.Length < 7)
        return;

      int nObjectType = (abyCemi[1] << 8) | abyCemi[2];
      int nCount = abyCemi[5] >> 4;
      int nStart = ((abyCemi[5] & 0x0F) << 8) | abyCemi[6];
      CProperty property = null;
      if (nObjectType != KNXNETIP_PARAMETER_OBJECT || abyCemi[3] != 1 || !m_Properties.TryGetValue(abyCemi[4], out property))
      {
        Confirm(channel, abyCemi, ERR_VOID_DP, null);
        return;
      }
      if (abyCemi[0] == M_PROPREAD_REQ)
        Read(channel, abyCemi, property, nCount, nStart);
      else
        Write(channel, abyCemi, property, nCount, nStart);
    }

    private void Read(CChannel channel, byte[] abyCemi, CProperty property, int nCount, int nStart)
    {
      if (nStart == 0 && nCount == 1)
      {
        Confirm(channel, abyCemi, 0, new byte[] { (byte)(property.m_Elements.Count >> 8), (byte)property.m_Elements.Count });
        return;
      }
      if (nCount == 0 || nStart == 0 || nStart + nCount - 1 > property.m_Elements.Count)
      {
        Confirm(channel, abyCemi, ERR_PROP_INDEX_RANGE, null);
        return;
      }
      byte[] abyData = new byte[nCount * property.m_nElementSize];
      for (int i = 0; i < nCount; i++)
        property.m_Elements[nStart - 1 + i].CopyTo(abyData, i * property.m_nElementSize);
      Confirm(channel, abyCemi, 0, abyData);
    }

    /// <summary>
    /// Writing element 0 sets the count; writing past the end makes the property longer.
    /// </summary>
    private void Write(CChannel channel, byte[] abyCemi, CProperty property, int nCount, int nStart)
    {
      byte[] abyData = new byte[abyCemi.Length - 7];
      Array.Copy(abyCemi, 7, abyData, 0, abyData.Length);
      if (nStart == 0 && nCount == 1 && abyData.Length == 2)
      {
        int nNewCount = (abyData[0] << 8) | abyData[1];
        while (property.m_Elements.Count > nNewCount)
          property.m_Elements.RemoveAt(property.m_Elements.Count - 1);
        while (property.m_Elements.Count < nNewCount)
          property.m_Elements.Add(new byte[property.m_nElementSize]);
      }
      else if (nCount == 0 || nStart == 0 || abyData.Length != nCount * property.m_nElementSize)
      {
        Confirm(channel, abyCemi, ERR_TYPE_CONFLICT, null);
        return;
      }
      else
      {
        for (int i = 0; i < nCount; i++)
        {
          while (property.m_Elements.Count < nStart + i)
            property.m_Elements.Add(new byte[property.m_nElementSize]);
          byte[] abyElement = new byte[property.m_nElementSize];
          Array.Copy(abyData, i * property.m_nElementSize, abyElement, 0, abyElement.Length);
          property.m_Elements[nStart - 1 + i] = abyElement;
        }
      }
      Confirm(channel, abyCemi, 0, new byte[0]);
    }

    /// <summary>
    /// The .con to a property request: its header, then the data; a negative one has NoE 0 and
    /// the error code as its only data byte.
    /// </summary>
    private void Confirm(CChannel channel, byte[] abyRequest, byte byError, byte[] abyData)
    {
      if (abyData == null)
        abyData = new byte[] { byError };
      byte[] abyCon = new byte[7 + abyData.Length];
      Array.Copy(abyRequest, abyCon, 7);
      abyCon[0] = abyRequest[0] == M_PROPREAD_REQ ? M_PROPREAD_CON : M_PROPWRITE_CON;
      if (byError != 0)
        abyCon[5] &= 0x0F;
      abyData.CopyTo(abyCon, 7);
      SendOnChannel(channel, DEVICE_CONFIGURATION_REQUEST, abyCon);
    }

    /// <summary>
    /// Confirms an L_Data.req as if the bus had taken it: the same frame as L_Data.con, its
    /// confirm flag (bit 0 of ctrl1, after the additional info) clear.
    /// </summary>
    private void Tunnel(CChannel channel, byte[] abyCemi)
    {
      // Nothing goes to a KNX bus, and no other client gets the frame. A KNXnet/IP tunneling
      // server passes the frame to the bus and confirms it only afterwards.
      if (abyCemi.Length < 2 || abyCemi[0] != L_DATA_REQ || abyCemi.Length < 3 + abyCemi[1])
        return;
      byte[] abyCon = (byte[])abyCemi.Clone();
      abyCon[0] = L_DATA_CON;
      abyCon[2 + abyCon[1]] &= 0xFE;
      SendOnChannel(channel, TUNNELING_REQUEST, abyCon);
    }

    /// <summary>
    /// A request of the device's own on a channel: connection header with its own sequence, cEMI.
    /// </summary>
    private void SendOnChannel(CChannel channel, ushort usService, byte[] abyCemi)
    {
      // Never waits for the client's ACK and never repeats. A KNXnet/IP server repeats an
      // unacknowledged tunneling request once.
      Send(usService, channel.m_DataEP, Join(new byte[] { 4, channel.m_byId, channel.m_bySequenceOut++, 0 }, abyCemi));
    }
    #endregion

    private static byte[] Join(params byte[][] aParts)
    {
      List<byte> joined = new List<byte>();
      foreach (byte[] abyPart in aParts)
        joined.AddRange(abyPart);
      return joined.ToArray();
    }

    private void Send(ushort usService, IPEndPoint target, params byte[] abyBody)
    {
      byte[] abyFrame = new byte[6 + abyBody.Length];
      abyFrame[0] = 6;
      abyFrame[1] = 0x10;
      abyFrame[2] = (byte)(usService >> 8);
      abyFrame[3] = (byte)usService;
      abyFrame[4] = (byte)(abyFrame.Length >> 8);
      abyFrame[5] = (byte)abyFrame.Length;
      abyBody.CopyTo(abyFrame, 6);
      m_Socket.SendTo(abyFrame, target);
    }
  }
}
