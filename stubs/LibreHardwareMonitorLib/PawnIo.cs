// Stand-in for LibreHardwareMonitorLib's PawnIo class (namespace LibreHardwareMonitor.PawnIo).
namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    /// <summary>PawnIO is a Windows driver, so it is never present on this machine.</summary>
    public static bool IsInstalled => false;
}
