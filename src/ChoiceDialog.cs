/*
 * Shows a modal list of choices and returns the position of the one picked. Pick fills a ListBox
 * and hands it to Dialog, which lays out the prompt, that control and the two buttons in one
 * auto-sized column and returns the form undisposed, so the caller must dispose it, as Pick does
 * with using.
 */
namespace TalkPanelDesk;

/// <summary>Asks for one of several choices.</summary>
public static class ChoiceDialog
{
    /// <returns>The index chosen, or -1 on Cancel.</returns>
    public static int Pick(IWin32Window owner, string title, string prompt, IEnumerable<string> choices, string okText)
    {
        var list = new ListBox { Width = 360, Height = 160 };
        list.Items.AddRange(choices.Cast<object>().ToArray());
        // With no choices SelectedIndex stays -1, so even OK returns -1, the same as Cancel.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        using var f = Dialog(title, prompt, list, okText);
        // Setting DialogResult on a modal form closes it, so a double-click acts as OK on the
        // selected row.
        list.DoubleClick += (_, _) => { f.DialogResult = DialogResult.OK; };
        return f.ShowDialog(owner) == DialogResult.OK ? list.SelectedIndex : -1;
    }

    /// <summary>A small modal form: the prompt, its control, then okText and Cancel.</summary>
    internal static Form Dialog(string title, string prompt, Control field, string okText)
    {
        var ok = new Button { Text = okText, DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        var col = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(12),
        };
        col.Controls.AddRange(new Control[] { new Label { Text = prompt, AutoSize = true }, field, buttons });
        // A prompt such as "&Name:" gives the screen-reader name "Name": every ampersand is
        // removed and trailing colons are cut.
        field.AccessibleName = prompt.Replace("&", "").TrimEnd(':');
        var f = new Form
        {
            Text = title, AcceptButton = ok, CancelButton = cancel, Font = SystemFonts.MessageBoxFont,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        f.Controls.Add(col);
        col.AutoSize = true;
        return f;
    }
}
