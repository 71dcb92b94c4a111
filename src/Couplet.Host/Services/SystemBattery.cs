using Couplet.Core;
using WinForms = System.Windows.Forms;

namespace Couplet.Host.Services;

/// <summary>This PC's battery, as Windows reports it; null on a PC without one.</summary>
public sealed class SystemBattery : IBatterySource
{
    public BatteryInfo? Read()
    {
        var s = WinForms.SystemInformation.PowerStatus;
        if (s.BatteryChargeStatus.HasFlag(WinForms.BatteryChargeStatus.NoSystemBattery) || s.BatteryLifePercent > 1) return null;
        return new BatteryInfo
        {
            Pct = (int)Math.Round(s.BatteryLifePercent * 100),
            Charging = s.PowerLineStatus == WinForms.PowerLineStatus.Online,
        };
    }
}
