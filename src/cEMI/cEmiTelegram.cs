/*
 * Wraps a byte array as a cEMI frame and reads or writes the property-service header fields in
 * place, at fixed offsets within the first seven bytes. Every accessor works on the one array, so
 * a change shows through Data and through any other holder of that array. PropertyData copies out
 * whatever follows the header.
 */
using System;

namespace Knx.cEMI
{
  /// <summary>
  /// A cEMI frame. The property services' header is laid out as
  /// mc, IOT (2 bytes), OI, PID, NoE (high 4 bits) with SIx (low 4 bits and the next byte), data.
  /// </summary>
  public class cEmiTelegram
  {
    /// <summary>
    /// Only three management requests are named; any other first byte still casts to cEmiService,
    /// as an unnamed value.
    /// </summary>
    public enum cEmiService : byte
    {
      MResetReq = 0xF1,
      MPropWriteReq = 0xF6,
      MPropReadReq = 0xFC
    }

    public class Timeouts
    {
      /// <summary>
      /// Seconds from a request to its confirmation.
      /// </summary>
      public const int REQUEST_TO_CONFIRM = 3;
    }

    private const int m_nPropertyHeaderLength = 7;
    private byte[] m_abyData;

    /// <summary>
    /// Allocates a zeroed frame; it needs at least 7 bytes before the header accessors or
    /// PropertyData are used, or they throw.
    /// </summary>
    public cEmiTelegram(int nLength)
    {
      m_abyData = new byte[nLength];
    }

    /// <summary>
    /// Keeps the caller's array, not a copy, so the setters below change it.
    /// </summary>
    public cEmiTelegram(byte[] abyData)
    {
      m_abyData = abyData;
    }

    #region Properties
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

    public int Length
    {
      get
      {
        return m_abyData.Length;
      }
    }

    public cEmiService Service
    {
      get
      {
        return (cEmiService)m_abyData[0];
      }
      set
      {
        m_abyData[0] = (byte)value;
      }
    }

    public ushort IOT
    {
      get
      {
        // Big-endian: byte 1 is the high byte, so bytes 00 0B read 11.
        return (ushort)((m_abyData[1] << 8) | m_abyData[2]);
      }
      set
      {
        m_abyData[1] = (byte)(value >> 8);
        m_abyData[2] = (byte)value;
      }
    }

    public byte OI
    {
      get
      {
        return m_abyData[3];
      }
      set
      {
        m_abyData[3] = value;
      }
    }

    public byte PID
    {
      get
      {
        return m_abyData[4];
      }
      set
      {
        m_abyData[4] = value;
      }
    }

    public byte NoE
    {
      get
      {
        // NoE is the high nibble of byte 5, so it ranges from 0 to 15, and the setter keeps the
        // low nibble, which belongs to SIx. Example: byte 5 = 0x12 reads NoE 1, and setting NoE 3
        // makes it 0x32.
        return (byte)(m_abyData[5] >> 4);
      }
      set
      {
        m_abyData[5] = (byte)((m_abyData[5] & 0x0F) | (value << 4));
      }
    }

    public ushort SIx
    {
      get
      {
        // A 12-bit index from the low nibble of byte 5 and all of byte 6, from 0 to 4095. The
        // setter drops bits above 12 and keeps NoE. Example: bytes 0x12 0x34 read SIx 0x234, or
        // 564.
        return (ushort)(((m_abyData[5] & 0x0F) << 8) | m_abyData[6]);
      }
      set
      {
        m_abyData[5] = (byte)((m_abyData[5] & 0xF0) | ((value >> 8) & 0x0F));
        m_abyData[6] = (byte)value;
      }
    }

    /// <summary>
    /// The bytes after the property header.
    /// </summary>
    public byte[] PropertyData
    {
      get
      {
        // A frame shorter than the 7-byte header throws here, because the length goes negative; a
        // frame of exactly 7 bytes gives an empty array.
        byte[] abyPropertyData = new byte[m_abyData.Length - m_nPropertyHeaderLength];
        Array.Copy(m_abyData, m_nPropertyHeaderLength, abyPropertyData, 0, abyPropertyData.Length);
        return abyPropertyData;
      }
    }
    #endregion
  }
}
