/*
 * Checks the device-property table: ReadProperty and ReadEibnetIpProperty reject enum values
 * outside their types before sending anything, GetInfo finds an entry by object type and property
 * ID, and PT_Converter hands a uint back unchanged.
 */
using System;
using System.ComponentModel;
using System.Net;
using Knx.EibnetIp.DeviceManagementImpl;
using Knx.EibnetIp.Types;
using Xunit;

namespace Knx.EibnetIp.Tests
{
  public class DevicePropertyTableTests
  {
    [Fact]
    public void UndefinedObjectTypeOrPropertyIdIsRejectedBeforeAnyTraffic()
    {
      // Port 9 on loopback: nothing answers there, and nothing is sent.
      CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, new CIpv4Hpai(IPAddress.Loopback, 9));
      // Object type 12 is outside KnxInterfaceObjectType, so the call throws rather than sending
      // to the endpoint.
      Assert.Throws<InvalidEnumArgumentException>(delegate { dm.ReadProperty((KnxInterfaceObjectType)12, KnxPropertyId.PID_TTL); });
      Assert.Throws<InvalidEnumArgumentException>(delegate { dm.ReadEibnetIpProperty((KnxPropertyId)77); });
    }

    [Fact]
    public void GetInfoFindsTheEntryByObjectTypeAndId()
    {
      DevicePropertyInfo info = CDeviceManagement.DevicePropertyInfoProvider.GetInfo(KnxInterfaceObjectType.EibnetIpParameterObject, KnxPropertyId.PID_FRIENDLY_NAME);
      Assert.Equal(KnxPropertyId.PID_FRIENDLY_NAME, info.PID);
      Assert.Equal(PropertyDataType.PT_UNSIGNED_CHAR_ARRAY30, info.DataType);
      // An object type outside the enum gives null rather than an exception.
      Assert.Null(CDeviceManagement.DevicePropertyInfoProvider.GetInfo((KnxInterfaceObjectType)12, KnxPropertyId.PID_FRIENDLY_NAME));
    }

    [Fact]
    public void PtConverterPassesAUintThrough()
    {
      PT_Converter converter = new PT_Converter();
      Assert.True(converter.CanConvertFrom(null, typeof(uint)));
      object value = 0xC0A80001u;
      // Assert.Same checks that the boxed value itself comes back, not a new box holding the same
      // number.
      Assert.Same(value, converter.ConvertTo(null, null, value, typeof(uint)));
      Assert.Same(value, converter.ConvertFrom(null, null, value));
    }
  }
}
