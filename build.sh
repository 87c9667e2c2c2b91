#!/usr/bin/env bash
# Builds the library, the stand-in device, the example and the tests, and the stand-in for the
# native IPAddressLookup.dll beside each program that loads it.
set -e
cd "$(dirname "$0")"
dotnet build tests/Knx.EibnetIp.Tests -c Release -nologo -v q
dotnet build examples/DeviceManagementExample -c Release -nologo -v q
for out in tests/Knx.EibnetIp.Tests/bin/Release/net48 examples/DeviceManagementExample/bin/Release/net48; do
  gcc -shared -fPIC -o "$out/libIPAddressLookup.so" stubs/IPAddressLookup/IPAddressLookup.c
done
