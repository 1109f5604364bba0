/*
 * Collects a server, username and password, prefilled from Settings, and signs in before closing.
 * Sign In has no DialogResult of its own: its click runs SignInAsync, which sets OK only after the
 * panel accepts the credentials, so a caller seeing OK can read Panel, FirstPage and Server, all
 * set together. Cancel or Escape closes with Panel still null.
 */
namespace TalkPanelDesk;

/// <summary>Asks for the server, the username and the password, and signs in.</summary>
public class SignInDialog : Form
{
    readonly ComboBox _server = new() { Width = 320, AccessibleName = "Server" };
    readonly CheckBox _hostManager = new() { Text = "&Host manager (port 2087)", AutoSize = true };
    readonly TextBox _user = new() { Width = 320, AccessibleName = "Username" };
    readonly TextBox _password = new() { Width = 320, UseSystemPasswordChar = true, AccessibleName = "Password" };
    readonly CheckBox _remember = new() { Text = "&Remember my password", AutoSize = true };
    readonly Button _signIn = new() { Text = "&Sign In", AutoSize = true };

    /// <summary>
    /// Stays null until a sign-in succeeds.
    /// </summary>
    public Panel? Panel { get; private set; }
    public PanelPage FirstPage { get; private set; } = new();
    /// <summary>
    /// Holds the host the Panel reports rather than the typed text, so " LocalHost" comes back as
    /// "localhost".
    /// </summary>
    public string Server { get; private set; } = "";
    public bool HostManager => _hostManager.Checked;
    public string User => _user.Text.Trim();
    /// <summary>
    /// Unlike User, this is not trimmed, so surrounding spaces stay part of the password.
    /// </summary>
    public string Password => _password.Text;
    public bool Remember => _remember.Checked;

    public SignInDialog(Settings settings)
    {
        Text = "Sign In - List Desk";
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _server.Items.AddRange(settings.Servers.Cast<object>().ToArray());
        _server.Text = settings.LastServer;
        _hostManager.Checked = settings.LastHostManager;
        _user.Text = settings.LastUser;
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _signIn, cancel });
        var col = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12),
        };
        col.Controls.AddRange(new Control[]
        {
            new Label { Text = "S&erver:", AutoSize = true }, _server, _hostManager,
            new Label { Text = "&Username:", AutoSize = true }, _user,
            new Label { Text = "&Password:", AutoSize = true }, _password, _remember, buttons,
        });
        Controls.Add(col);
        AcceptButton = _signIn;
        CancelButton = cancel;
        _signIn.Click += async (_, _) => await SignInAsync();
        // Focus goes to the first empty box in the order server, username, password; with
        // everything remembered it lands in the password box.
        Shown += (_, _) => (_server.Text.Length == 0 ? _server : _user.Text.Length == 0 ? _user : (Control)_password).Focus();
    }

    async Task SignInAsync()
    {
        var server = _server.Text.Trim();
        // Checked in the same order, so the first blank field gets the focus after the message.
        var missing = server.Length == 0 ? (Control)_server : User.Length == 0 ? _user : Password.Length == 0 ? _password : null;
        if (missing != null)
        {
            MessageBox.Show(this, "Please fill in the server, your username and your password.", Text);
            missing.Focus();
            return;
        }
        // Disabling the button stops a second sign-in from starting while this one awaits; finally
        // turns it back on whether the sign-in succeeded or failed.
        _signIn.Enabled = false;
        UseWaitCursor = true;
        try
        {
            var panel = new Panel(server, HostManager);
            FirstPage = await panel.SignInAsync(User, Password);
            Panel = panel;
            Server = panel.Host;
            DialogResult = DialogResult.OK;
        }
        catch (PanelException ex)
        {
            // A refused sign-in keeps the dialog open and moves to the password box for another
            // try; only PanelException is caught here.
            Sounds.Play(Sound.Problem);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _password.Focus();
        }
        finally
        {
            _signIn.Enabled = true;
            UseWaitCursor = false;
        }
    }
}
