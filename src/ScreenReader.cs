using System.Runtime.InteropServices;

namespace TalkPanelDesk;

/// <summary>Says text through the running screen reader (NVDA's controller client).</summary>
public static class ScreenReader
{
    [DllImport("nvdaControllerClient.dll", CharSet = CharSet.Unicode)]
    static extern int nvdaController_speakText(string text);
    [DllImport("nvdaControllerClient.dll")]
    static extern int nvdaController_cancelSpeech();

    public static void Speak(Control owner, string text, bool interrupt)
    {
        if (owner.IsDisposed) return;
        try
        {
            if (interrupt) nvdaController_cancelSpeech();
            nvdaController_speakText(text);
        }
        // No screen reader's client: nothing is said.
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
