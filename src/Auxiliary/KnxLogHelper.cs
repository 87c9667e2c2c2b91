using System;
using System.Diagnostics;

namespace Knx.Auxiliary
{
  /// <summary>
  /// Writes the library's log through System.Diagnostics.Trace. How much is written comes from the
  /// TraceSwitch "KnxEibnetIp" in the application's .config file; without it nothing is logged.
  /// </summary>
  public class KnxLogHelper
  {
    private static TraceSwitch m_Switch = new TraceSwitch("KnxEibnetIp", "Knx.EibnetIp log level");

    public bool IsInfoLogEnabled()
    {
      return m_Switch.TraceInfo;
    }

    public bool IsErrorLogEnabled()
    {
      return m_Switch.TraceError;
    }

    public void InfoLog(string sMessage)
    {
      if (IsInfoLogEnabled())
        Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " INFO " + sMessage);
    }

    public void ErrorLog(string sMessage)
    {
      if (IsErrorLogEnabled())
        Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " ERROR " + sMessage);
    }
  }
}
