using Microsoft.Win32;

namespace TalkPanelDesk;

/// <summary>Keeps a window in step with the system's accessibility settings.</summary>
public static class A11y
{
    public static void Watch(Form form)
    {
        UserPreferenceChangedEventHandler changed = (_, _) =>
        {
            if (!form.IsDisposed) form.Font = SystemFonts.MessageBoxFont ?? form.Font;
        };
        SystemEvents.UserPreferenceChanged += changed;
        form.FormClosed += (_, _) => SystemEvents.UserPreferenceChanged -= changed;
    }
}
