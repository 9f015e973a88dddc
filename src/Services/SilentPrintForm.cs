using System.Windows.Forms;

namespace MobileDeviceManager.Services;

/// <summary>Прозорец, който не се активира и не взима фокуса при показване (за печат).</summary>
internal sealed class SilentPrintForm : Form
{
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // NoActivate stops the window from stealing focus. ToolWindow keeps it off the taskbar
            // and out of Alt+Tab.
            cp.ExStyle |= WsExNoActivate | WsExToolWindow;
            return cp;
        }
    }
}
