/*
 * Runs the main window: it signs in, shows each panel page as Windows controls, and keeps a back
 * and forward history. On first show it tries the remembered sign-in and falls back to the sign-in
 * dialog. Links and form sends go through OpenAsync or SendAsync into LoadAsync. LoadAsync fetches
 * the page, recovers once from an expired sign-in, saves file downloads, records history, and
 * hands pages to Show. Show rebuilds the controls with a new PageView. The _busy flag is shared by
 * every navigation path, so only one load runs at a time, and back and forward leave history alone
 * while it is set.
 */
using System.Web;
using HtmlAgilityPack;

namespace TalkPanelDesk;

/// <summary>The program's one window: the page it is showing, as controls, with a menu above it.</summary>
public class DeskForm : Form
{
    readonly Settings _settings;
    readonly FlowLayoutPanel _col;
    readonly StatusStrip _statusStrip;
    readonly ToolStripStatusLabel _status;
    /// <summary>
    /// History stacks of page URLs: the last item of each list is the next one to visit.
    /// </summary>
    readonly List<Uri> _back = new(), _forward = new();
    private Panel? _panel;
    private PanelPage? _page;
    /// <summary>
    /// True while LoadAsync runs; OpenAsync, SendAsync, GoBack and GoForward do nothing while it is
    /// set.
    /// </summary>
    bool _busy;
    /// <summary>
    /// The current page's messages joined with spaces, kept for the F6 command and the status line.
    /// </summary>
    string _lastMessages;

    public DeskForm()
    {
        _settings = Settings.Load();
        _col = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12),
        };
        _statusStrip = new StatusStrip();
        _status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _lastMessages = "";

        Text = "List Desk";
        Size = new Size(1040, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont ?? Font;
        KeyPreview = true;
        Sounds.On = _settings.SoundsOn;
        Sounds.Volume = _settings.Volume;

        _statusStrip.Items.Add(_status);
        var menu = BuildMenu();
        // Controls added later are docked first, so the menu takes the top and the status strip
        // the bottom before the fill column takes what is left.
        Controls.Add(_col);
        Controls.Add(_statusStrip);
        Controls.Add(menu);
        MainMenuStrip = menu;
        Load += (_, _) => A11y.Watch(this);

        // Keep the page's controls as wide as the window.
        Resize += (_, _) =>
        {
            // Only the controls built at the page's width (multiline boxes and lists) are stretched.
            // Single-line boxes keep their size.
            foreach (Control c in _col.Controls)
                if (c is TextBox { Multiline: true } or ListBox)
                    c.Width = Math.Max(600, _col.ClientSize.Width - 40);
        };
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The remembered sign-in is tried first; the dialog only appears when that fails, and
        // cancelling it closes the window.
        if (!await AutoSignInAsync() && !await SignInAsync()) { Close(); return; }
        // Not awaited: the quiet check runs in the background and handles its own errors.
        _ = CheckUpdateAsync(quiet: true);
    }

    // ---------- Credentials ----------

    /// <summary>Where the sign-in is remembered: one entry per (program, server, port, user).</summary>
    private string CredTarget(string host, bool hostManager, string user)
        => App.Folder + ":" + host + ":" + (hostManager ? "2087" : "2083") + ":" + user;

    /// <summary>Opens straight away if a server is remembered and its saved sign-in still works.</summary>
    private async Task<bool> AutoSignInAsync()
    {
        // No remembered user means there is nothing to look up.
        if (_settings.LastUser.Length == 0) return false;
        var secret = CredentialStore.Read(CredTarget(_settings.LastServer, _settings.LastHostManager, _settings.LastUser));
        // Both a missing entry (null) and an empty secret fall back to the sign-in dialog.
        if (string.IsNullOrEmpty(secret)) return false;
        SetStatus("Signing in to " + _settings.LastServer + "...");
        try
        {
            // A PanelException from signing in goes to the status line and returns false, so
            // OnShown then shows the dialog.
            var p = new Panel(_settings.LastServer, _settings.LastHostManager);
            var first = await p.SignInAsync(_settings.LastUser, secret);
            await SignedInAsync(p, first);
            return true;
        }
        catch (PanelException ex) { SetStatus(ex.Message); return false; }
    }

    /// <summary>Asks for the server and sign-in until it works. False if the person gives up.</summary>
    private async Task<bool> SignInAsync()
    {
        using var d = new SignInDialog(_settings);
        // A dialog without a Panel counts the same as cancelling.
        if (d.ShowDialog(this) != DialogResult.OK || d.Panel is null) return false;
        _settings.LastServer = d.Server;
        _settings.LastHostManager = d.HostManager;
        _settings.LastUser = d.User;
        // A new server goes to the front of the list of servers.
        if (!_settings.Servers.Contains(d.Server)) _settings.Servers.Insert(0, d.Server);
        _settings.Save();
        var target = CredTarget(d.Server, d.HostManager, d.User);
        // Without Remember, any password saved earlier for the same server, port and user is
        // removed, so the next start will not sign in by itself.
        if (d.Remember) CredentialStore.Save(target, d.User, d.Password);
        else CredentialStore.Delete(target);
        await SignedInAsync(d.Panel, d.FirstPage);
        return true;
    }

    private async Task SignedInAsync(Panel p, PanelPage first)
    {
        _panel = p;
        // The history belongs to the previous sign-in, so it is emptied.
        _back.Clear();
        _forward.Clear();
        Sounds.Play(Sound.SignIn);
        // A first page that is still a sign-in page is shown as it is; otherwise the mailing lists
        // page opens, with no history entry.
        if (first.IsLogin) Show(first);
        else await OpenAsync(p.Resolve("?p=lists"), addHistory: false);
        // Spoken after loading, so it can include the new page's title; _page may still be null if
        // the load failed.
        ScreenReader.Speak(this, $"Signed in to {p.Host} as {p.User}. {_page?.Title}", false);
    }

    /// <summary>Signs out, forgets the password, and goes back to the sign-in form.</summary>
    private async Task SignOutAsync()
    {
        if (_panel is null) return;
        if (MessageBox.Show(this, "Sign out?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes) return;

        // The page's own sign-out form in its header, if there is one, is sent so the server ends
        // the session too.
        var logout = _page?.Doc.DocumentNode.SelectSingleNode("//header//form[contains(@action,'p=logout')]");
        try
        {
            if (logout != null)
                await _panel.PostAsync(_panel.Resolve("?p=logout"), PageView.FormValues(logout, null, null));
        }
        catch (Exception ex) { Log.Error(ex, nameof(SignOutAsync)); }

        // Done before _panel is cleared, because the target is built from its host, port choice
        // and user.
        CredentialStore.Delete(CredTarget(_panel.Host, _panel.HostManager, _panel.User));
        _panel = null;
        _page = null;
        _col.Controls.Clear();
        Sounds.Play(Sound.SignOut);
        Text = "List Desk";
        // Cancelling the sign-in dialog after signing out closes the window.
        if (!await SignInAsync()) Close();
    }

    // ---------- Navigation ----------

    private async Task OpenAsync(Uri url, bool addHistory = true)
    {
        if (_panel is null || _busy) return;
        // The page name is the "p" query value, or "home" when there is none: "?p=lists&x=1" gives
        // "lists".
        var page = HttpUtility.ParseQueryString(url.Query)["p"] ?? "home";
        if (!App.Allowed(page))
        {
            ScreenReader.Speak(this, "That page isn't part of List Desk. Open TalkPanel Desk or the web page for it.", true);
            return;
        }
        // Passing true lets a GET be fetched again after signing in again, since repeating it
        // changes nothing.
        await LoadAsync(() => _panel.GetAsync(url), url, addHistory, retryGet: true);
    }

    /// <summary>Sends a form the way the web page would: GETs as the query string, POSTs with form data.</summary>
    private async Task SendAsync(HtmlNode form, HtmlNode? button, PageView view)
    {
        if (_panel is null || _busy) return;

        // With no action attribute the form goes to the current page's path and query.
        var actionAttr = form.GetAttributeValue("action", _page?.Url.PathAndQuery ?? "");
        var action = _panel.Resolve(actionAttr);
        // An empty action attribute means the same page.
        if (_page != null && form.GetAttributeValue("action", null) == "")
            action = _page.Url;

        var values = view.Values(form, button);
        var method = form.GetAttributeValue("method", "get");
        if (method.Equals("get", StringComparison.OrdinalIgnoreCase))
        {
            // GET values are escaped into a query string: a field q with value "a b" becomes
            // "q=a%20b".
            var qs = string.Join("&", values.Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value)));
            // The action's own query is dropped and replaced by the form's values; OpenAsync then
            // checks the page is allowed and adds history.
            var path = action.GetLeftPart(UriPartial.Path);
            await OpenAsync(new Uri(path + "?" + qs));
            return;
        }

        var files = view.FilesFor(form).ToList();
        // A POST is never sent twice, so retryGet is false, and no URL is given because the result
        // page comes from the response.
        await LoadAsync(() => _panel.PostAsync(action, values, files), null, addHistory: true, retryGet: false);
    }

    /// <summary>Fetches a page, recovering once from a sign-in that has run out.</summary>
    private async Task LoadAsync(Func<Task<object>> fetch, Uri? url, bool addHistory, bool retryGet)
    {
        _busy = true;
        UseWaitCursor = true;
        SetStatus("Working...");
        try
        {
            var result = await fetch();
            // Treated as an expired sign-in only when a sign-in page with a password box comes
            // back while another page was already showing.
            if (result is PanelPage p && p.IsLogin &&
                p.Doc.DocumentNode.SelectSingleNode("//main//input[@type='password']") != null &&
                _page != null)
            {
                // The page this was on was for a different (now expired) sign-in.
                if (await _panel!.SignInAgainAsync())
                {
                    // A GET is fetched again; a POST is not repeated, and the current page is
                    // reloaded instead.
                    if (retryGet) result = await fetch();
                    else
                    {
                        Sounds.Play(Sound.Problem);
                        MessageBox.Show(this, "Your sign-in had run out, so that wasn't sent. You are signed in " +
                            "again: please do it once more.", Text);
                        result = await _panel.GetAsync(_page.Url);
                    }
                }
            }

            // A download does not change the page or history; the finally block still clears
            // _busy.
            if (result is PanelFile f) { SaveFile(f); return; }
            // Anything other than a file must be a page; any other result fails the cast and is
            // reported by the general catch below.
            var page = (PanelPage)result;
            // History grows only when the URL changes, so a reload or a form that returns to the
            // same URL adds nothing. Any new step clears the forward list.
            if (addHistory && _page != null && _page.Url != page.Url)
            {
                _back.Add(_page.Url);
                _forward.Clear();
            }
            Show(page);
        }
        catch (PanelException ex)
        {
            // Panel errors are shown as they are, without logging; any other error is logged
            // first.
            Sounds.Play(Sound.Problem);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, nameof(LoadAsync));
            Sounds.Play(Sound.Problem);
            MessageBox.Show(this, "Something went wrong: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _busy = false;
            UseWaitCursor = false;
        }
    }

    /// <summary>Puts a page on the screen and says what is needed next.</summary>
    private void Show(PanelPage page)
    {
        _page = page;
        _col.SuspendLayout();
        // Clear alone would not dispose the old controls, so each one is disposed first.
        foreach (Control c in _col.Controls.Cast<Control>().ToList()) c.Dispose();
        _col.Controls.Clear();

        // A new PageView is made for every page, at the same width the Resize handler uses, and
        // its link and form events go back into OpenAsync and SendAsync.
        var view = new PageView(_panel!, _col, this, App.Allowed)
        {
            Width = Math.Max(600, _col.ClientSize.Width - 40),
        };
        view.Navigate += u => OpenAsync(u);
        view.Submit += SendAsync;
        view.Build(page);
        _col.ResumeLayout();

        Text = $"{page.Title} - List Desk - {_panel!.Host}";
        var messages = page.Messages;
        _lastMessages = string.Join(" ", messages.Select(m => m.Text));
        // Any error message plays Problem, otherwise any message plays Page, and a page with no
        // messages plays Quiet.
        Sounds.Play(messages.Any(m => m.Error) ? Sound.Problem : messages.Count > 0 ? Sound.Page : Sound.Quiet);
        SetStatus(_lastMessages.Length > 0 ? _lastMessages : page.Title);
        (view.First ?? _col).Focus();

        // Messages are always spoken, ahead of the title; the title alone is spoken only when
        // SpeakPages is on.
        if (_settings.SpeakPages || messages.Count > 0)
            ScreenReader.Speak(this, (messages.Count > 0 ? _lastMessages + " " : "") + page.Title, true);
    }

    private void SaveFile(PanelFile f)
    {
        using var sd = new SaveFileDialog
        {
            FileName = f.FileName,
            Title = "Save " + f.FileName,
        };
        if (sd.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllBytes(sd.FileName, f.Data);
        Sounds.Play(Sound.Download);
        // The size is shown in megabytes with at most one decimal: 1,572,864 bytes reads as 1.5
        // MB.
        ScreenReader.Speak(this, $"Saved {Path.GetFileName(sd.FileName)}, {f.Data.Length / 1024.0 / 1024:0.#} MB.", true);
    }

    private async Task GoBack()
    {
        // While a page is loading, OpenAsync would open nothing, so the history stays as it is.
        if (_busy) return;
        if (_back.Count == 0) { ScreenReader.Speak(this, "Nothing to go back to.", true); return; }
        // With back holding A and B and page C showing, B opens, back keeps A, and forward gets C;
        // addHistory is false so LoadAsync adds nothing more.
        var u = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        if (_page != null) _forward.Add(_page.Url);
        await OpenAsync(u, addHistory: false);
    }

    private async Task GoForward()
    {
        if (_busy) return;
        if (_forward.Count == 0) { ScreenReader.Speak(this, "Nothing to go forward to.", true); return; }
        var u = _forward[^1];
        _forward.RemoveAt(_forward.Count - 1);
        if (_page != null) _back.Add(_page.Url);
        await OpenAsync(u, addHistory: false);
    }

    private async Task FindTool()
    {
        var q = AskDialog.Ask(this, "Find a tool", "&Find a tool (like email, backup, PHP):", "");
        if (string.IsNullOrWhiteSpace(q) || _panel == null) return;
        // The trimmed, escaped text is passed as q to the home page.
        await OpenAsync(_panel.Resolve("?p=home&q=" + Uri.EscapeDataString(q.Trim())));
    }

    private void SetStatus(string s)
    {
        // Text over 300 characters is cut, and nothing is set once the window is disposed, for
        // example after a late async result.
        if (!IsDisposed) _status.Text = s.Length > 300 ? s[..300] : s;
    }

    // ---------- Menus ----------

    private MenuStrip BuildMenu()
    {
        var go = Sub("&Go",
            Cmd("&Back", Keys.Alt | Keys.Left, GoBack), Cmd("&Forward", Keys.Alt | Keys.Right, GoForward),
            LinkTo("&Mailing Lists", "lists", Keys.Alt | Keys.Home),
            Cmd("&Reload", Keys.F5, () => _page == null || _panel == null ? Task.CompletedTask : OpenAsync(_page.Url, false)),
            new ToolStripSeparator(),
            Cmd("&Find a Tool...", Keys.None, FindTool));
        // Links from App.Menu are appended after the fixed Go commands.
        foreach (var (label, pg) in App.Menu) go.DropDownItems.Add(LinkTo(label, pg));
        go.DropDownItems.Add(new ToolStripSeparator());
        go.DropDownItems.Add(LinkTo("&My Password and Contact Information", "me"));
        go.DropDownItems.Add(Cmd("Open This Page in the &Web Browser", Keys.Control | Keys.Shift | Keys.B,
            () =>
            {
                if (_page != null) App.OpenUrl(_page.Url.ToString());
                return Task.CompletedTask;
            }));

        var menu = new MenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            Sub("&File",
                Cmd("Sign In to Another &Server...", Keys.None,
                    async () => { if (!await SignInAsync() && _panel == null) Close(); }),
                Cmd("&Options...", Keys.None, () => { Options(); return Task.CompletedTask; }),
                Cmd("Sign &Out...", Keys.None, SignOutAsync),
                new ToolStripSeparator(),
                Cmd("E&xit", Keys.None, () => { Close(); return Task.CompletedTask; })),
            go,
            Sub("&Help",
                Cmd("Say the Page's &Messages Again", Keys.F6,
                    () => { ScreenReader.Speak(this, _lastMessages.Length > 0 ? _lastMessages : "No messages on this page.", true); return Task.CompletedTask; }),
                Cmd("&Keys", Keys.F1, () =>
                {
                    MessageBox.Show(this,
                        "List Desk opens on Mailing Lists: every list you look after. Arrow to a list and press Enter to open it.\r\n" +
                        "A list's page has, in order: messages waiting for a moderator (approve or reject each one), how people join and post, Members (add several at once, or remove), Settings, Past messages, and Remove this list.\r\n" +
                        "To make a new list, choose Go, Make a New List, open the domain, and use \"Add a mailing list\".\r\n" +
                        "Each page appears as Windows controls, in the page's order. Tab moves through them. Lists of choices are combo boxes: arrow up and down. Check boxes are checked with Space. Buttons send their form, exactly as the web page does. Tables are lists: arrow to a row and press Enter for what can be done with it.\r\n" +
                        "Alt+Left goes back, Alt+Home to Mailing Lists, F5 reloads, F6 says the page's messages again. Email addresses have their own program, Mail Desk.",
                        "Keys - List Desk");
                    return Task.CompletedTask;
                }),
                Cmd("Check for &Updates", Keys.None, () => CheckUpdateAsync(false)),
                Cmd("&About List Desk", Keys.None, () =>
                {
                    MessageBox.Show(this, $"List Desk {Updater.CurrentDisplay}\r\n" +
                        "The mailing lists of TalkPanel, Sam Rivera's hosting control panel, as a standard Windows program: make lists, add and remove members, approve or reject messages waiting for a moderator, change settings and read past messages." +
                        "\r\nCopyright 2026 Sam Rivera.", "About");
                    return Task.CompletedTask;
                })),
        });
        return menu;
    }

    /// <summary>Sounds, saying page titles, and installing updates by themselves.</summary>
    private void Options()
    {
        var sounds = MessageBox.Show(this, "Play sounds? (Yes for on, No for off)",
            "Options - List Desk", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancelling the first question keeps all old settings; the later questions only offer Yes
        // or No.
        if (sounds == DialogResult.Cancel) return;
        _settings.SoundsOn = sounds == DialogResult.Yes;

        var speakPages = MessageBox.Show(this, "Say each page's title aloud when it opens? (Messages like Saved are always said.)",
            "Options - List Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        _settings.SpeakPages = speakPages == DialogResult.Yes;

        var autoUpdate = MessageBox.Show(this, "Install updates by themselves?",
            "Options - List Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        _settings.AutoUpdate = autoUpdate == DialogResult.Yes;

        _settings.Save();
        // Only the sound switch is applied again; the volume is left as it was.
        Sounds.On = _settings.SoundsOn;
    }

    // ---------- Program updates ----------

    private bool _checking;

    /// <summary>Looks online for a newer version. Quiet does it in the background when the program opens.</summary>
    private async Task CheckUpdateAsync(bool quiet)
    {
        // Prevents two checks running at once, such as the start-up check and the menu command.
        if (_checking) return;
        _checking = true;
        try
        {
            var u = await Updater.CheckAsync();
            if (u == null)
            {
                if (!quiet) MessageBox.Show(this, "You have the newest version, " + Updater.CurrentDisplay + ".", Text);
                return;
            }
            var (version, readme, url, lines) = u.Value;
            // A quiet check without automatic updates only notes the version in the status line; a
            // quiet check with them installs without asking.
            if (quiet && !_settings.AutoUpdate)
            {
                SetStatus($"List Desk {version} is available. Help, Check for Updates installs it.");
                return;
            }
            if (!quiet &&
                MessageBox.Show(this, $"List Desk {version} is available.\r\n\r\n" +
                    string.Join("\r\n", lines) + "\r\n\r\nInstall it now?", Text,
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            ScreenReader.Speak(this, $"Installing List Desk {version}. It will open again in a moment.", true);
            await Updater.InstallAsync(version, readme, url);
            // The window closes once the install has started.
            Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, nameof(CheckUpdateAsync));
            if (!quiet) MessageBox.Show(this, "Couldn't check for updates: " + ex.Message, Text);
        }
        finally { _checking = false; }
    }

    private ToolStripMenuItem Cmd(string text, Keys keys, Func<Task> action)
    {
        var item = new ToolStripMenuItem(text);
        if (keys != Keys.None) item.ShortcutKeys = keys;
        // Click handlers cannot be awaited, so errors are caught here, logged and shown instead of
        // being lost.
        item.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(BuildMenu));
                MessageBox.Show(this, ex.Message, Text);
            }
        };
        return item;
    }

    /// <summary>A menu command that goes to a page of the panel, by its name.</summary>
    private ToolStripMenuItem LinkTo(string text, string page, Keys keys = Keys.None)
        => Cmd(text, keys, () => _panel == null ? Task.CompletedTask : OpenAsync(_panel.Resolve("?p=" + page)));

    /// <summary>
    /// Builds a top-level menu item holding the given items in order.
    /// </summary>
    internal static ToolStripMenuItem Sub(string text, params ToolStripItem[] items)
    {
        var m = new ToolStripMenuItem(text);
        m.DropDownItems.AddRange(items);
        return m;
    }
}
