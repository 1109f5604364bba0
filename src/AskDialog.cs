namespace TalkPanelDesk;

/// <summary>Asks for one line of text.</summary>
public static class AskDialog
{
    /// <returns>The text typed, or null on Cancel.</returns>
    public static string? Ask(IWin32Window owner, string title, string prompt, string initial)
    {
        var box = new TextBox { Text = initial, Width = 360 };
        using var f = ChoiceDialog.Dialog(title, prompt, box, "OK");
        return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
