using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using HtmlAgilityPack;

namespace TalkPanelDesk;

/// <summary>
/// Renders a parsed page into controls: headings, information, links, tables and forms.
/// Panel notices and CSRF fields are not shown.
/// </summary>
public class PageView
{
    private readonly Panel _panel;
    private readonly Func<string, bool> _allowed;
    private readonly FlowLayoutPanel _col;
    private readonly Control _owner;
    private readonly Dictionary<HtmlNode, Control> _bound = new();
    private readonly Dictionary<HtmlNode, string> _files = new();
    private readonly List<string> _text = new();
    private readonly List<(string text, Uri url)> _textLinks = new();
    private string _heading = "";

    public int Width { get; set; } = 900;

    public PageView(Panel panel, FlowLayoutPanel col, Control owner, Func<string, bool> allowedPage)
    {
        _panel = panel;
        _col = col;
        _owner = owner;
        _allowed = allowedPage;
    }

    /// <summary>Asked to go somewhere: a link, or a form result the panel sends you to.</summary>
    public event Func<Uri, Task>? Navigate;
    /// <summary>Asked to send a form. Uploaded files accompany it.</summary>
    public event Func<HtmlNode, HtmlNode?, PageView, Task>? Submit;
    public Control? First { get; private set; }

    public void Build(PanelPage page)
    {
        // Only <main> is rendered when the page has one; otherwise the whole document is.
        var root = page.Doc.DocumentNode.SelectSingleNode("//main") ?? page.Doc.DocumentNode;
        foreach (var child in root.ChildNodes) Walk(child);
        FlushText();
    }

    /// <summary>
    /// The class list is padded with spaces so only a whole class name matches. "msg" does not
    /// match "msgbox".
    /// </summary>
    static bool Is(HtmlNode n, string cls) =>
        (" " + n.GetAttributeValue("class", "") + " ").Contains(" " + cls + " ");

    void Walk(HtmlNode n)
    {
        if (n.NodeType == HtmlNodeType.Text)
        {
            var t = Clean(n.InnerText);
            if (t.Length > 0) _text.Add(t);
            return;
        }
        if (n.NodeType != HtmlNodeType.Element) return;
        // Hidden markup is absent, not present but empty.
        if (n.GetAttributeValue("hidden", null) != null ||
            n.GetAttributeValue("aria-hidden", "") == "true") return;
        switch (n.Name)
        {
            case "script": case "style": case "progress": case "noscript": return;
            // h1 is skipped; only h2 to h5 become headings.
            case "h1": return;
            case "h2": case "h3": case "h4": case "h5":
                FlushText();
                _heading = Panel.Text(n);
                // The heading is stored upper-cased. DropLoneHeading compares against that same
                // form.
                _text.Add(_heading.ToUpperInvariant());
                return;
            case "p":
                if (Is(n, "msg")) return;            // panel notices
                if (n.Id == "tp-progress") return;
                break;
            case "form": FlushText(); BuildForm(n); return;
            case "table": DropLoneHeading(); FlushText(); BuildTable(n, null); return;
            case "ul": case "ol":
                if (LinkList(n)) return;
                foreach (var li in n.Elements("li")) FlushInline(li, "- ");
                return;
            case "header": case "footer": case "figure": case "aside": case "fieldset": case "div": case "nav": case "section": case "article": case "details":
                foreach (var c in n.ChildNodes) Walk(c);
                return;
            case "legend": case "summary": case "caption": _text.Add(Panel.Text(n)); return;
            case "a": AddInlineLink(n); return;
            case "code": case "pre":
                // Keep line breaks.
                _text.Add(WebUtility.HtmlDecode(n.InnerText).TrimEnd().Replace("\r\n", "\n").Replace("\n", "\r\n"));
                return;
            case "dl":
                // A term is joined to the definition that follows it.
                string? pendingTerm = null;
                foreach (var c in n.ChildNodes.Where(c => c.Name is "dt" or "dd" or "div"))
                {
                    if (c.Name == "div")
                    {
                        // A <div> inside a list is a row of a two-column view.
                        var k = c.Element("dt");
                        var v = c.Element("dd");
                        if (k != null) _text.Add(Panel.Text(k) + (v != null ? ": " + Panel.Text(v) : ""));
                    }
                    else if (c.Name == "dt") { if (pendingTerm != null) _text.Add(pendingTerm); pendingTerm = Panel.Text(c); }
                    else { _text.Add(pendingTerm != null ? pendingTerm + ": " + Panel.Text(c) : Panel.Text(c)); pendingTerm = null; }
                }
                if (pendingTerm != null) _text.Add(pendingTerm);
                return;
            case "br": return;
        }
        FlushInline(n, "");
    }

    /// <summary>A paragraph or list item, whose links get controls of their own.</summary>
    void FlushInline(HtmlNode n, string prefix)
    {
        if (n.SelectSingleNode(".//form|.//table|.//select|.//input|.//textarea") != null)
        {
            // Not really inline: it holds a form of its own. Give it the attention a form gets.
            foreach (var c in n.ChildNodes) Walk(c);
            return;
        }
        var text = Panel.Text(n);
        if (text.Length > 0) _text.Add(prefix + text);
        foreach (var a in n.SelectNodes(".//a[@href]") ?? Enumerable.Empty<HtmlNode>())
            AddInlineLink(a, false);
    }

    void AddInlineLink(HtmlNode a, bool addText = true)
    {
        var text = Panel.Text(a);
        if (text.Length == 0) return;
        if (addText) _text.Add(text);
        var href = a.GetAttributeValue("href", "");
        if (href.StartsWith('#') || href.Length == 0) return;
        _textLinks.Add((text, _panel.Resolve(href)));
    }

    static string Clean(string s) => Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ").Trim();

    private void DropLoneHeading()
    {
        // The only pending text is the upper-cased heading. The list or table about to be built
        // takes that heading as its name, so a text box holding just the heading would say it
        // twice.
        if (_text.Count == 1 && _heading.Length > 0 && _text[0] == _heading.ToUpperInvariant())
            _text.Clear();
    }

    /// <summary>
    /// Information that no control carried, as the stretch of text a sighted reader sees
    /// on a page. Links that stand alone become buttons again, since the label alone does
    /// not say they go somewhere.
    /// </summary>
    void FlushText()
    {
        if (_text.Count > 0)
        {
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = SystemColors.Window, Width = Width, WordWrap = true,
                Text = string.Join("\r\n", _text),
                Height = Math.Max(1, _text.Sum(l => 1 + l.Length / 110)) * 18 + 10,
                AccessibleName = _heading.Length > 0 ? _heading : "Information",
            };
            box.Height = Math.Clamp(box.Height, 30, 220);
            Add(box);
            _text.Clear();
        }
        // Keep them in page order.
        foreach (var (text, url) in _textLinks)
        {
            if (!Show(url)) continue;
            var b = new Button
            {
                Text = text.Replace("&", "&&"), AutoSize = true,
                AccessibleName = text, AccessibleDescription = "Link",
            };
            b.Click += async (_, _) => await Go(url);
            Add(b);
        }
        _textLinks.Clear();
    }

    bool Show(Uri url)
    {
        // Links off the panel are always shown. Go opens them outside the app.
        if (!_panel.IsOurs(url)) return true;
        // A link with no "p" in its query is the home page. Logout is never offered; every other
        // page must pass _allowed.
        var q = HttpUtility.ParseQueryString(url.Query)["p"] ?? "home";
        return q != "logout" && _allowed(q);
    }

    private async Task Go(Uri url)
    {
        if (!_panel.IsOurs(url)) { App.OpenUrl(url.ToString()); return; }
        if (Navigate != null) await Navigate(url);
    }

    void Add(Control c)
    {
        c.Margin = new Padding(0, 4, 0, 4);
        _col.Controls.Add(c);
        // First becomes the first added control that is a tab stop. Until one arrives it stays
        // null, so a later control can still take it.
        First ??= c.TabStop ? c : null;
    }

    /// <summary>
    /// Labels bypass Add, so they never become First and keep their own top margin.
    /// </summary>
    void AddLabel(string text) => _col.Controls.Add(new Label
    {
        Text = text.Replace("&", "&&"), AutoSize = true, MaximumSize = new Size(Width, 0),
        Margin = new Padding(0, 8, 0, 0),
    });

    /// <summary>
    /// A list of links is a list of choices, so it is one. Each
    /// entry opens its page, which is what following the link does.
    /// </summary>
    bool LinkList(HtmlNode ul)
    {
        var items = ul.Elements("li").ToList();
        if (items.Count < 2) return false;
        var links = items.Select(li => li.SelectSingleNode(".//a[@href]")).ToList();
        // At least 60% of the items must hold a link. For example, 5 items need 3 links; 4 items
        // also need 3, because 2 is below 2.4.
        if (links.Count(a => a != null) < items.Count * .6) return false;
        var rows = new List<(string text, Uri? url)>();
        foreach (var (li, a) in items.Zip(links))
        {
            var url = a != null ? _panel.Resolve(a.GetAttributeValue("href", "")) : null;
            // Items with no link stay as plain rows. Opening one of them does nothing.
            if (url != null && !Show(url)) continue;
            rows.Add((Panel.Text(li), url));
        }
        // True even when every link was filtered out, so the list is not shown again as bullet
        // text.
        if (rows.Count == 0) return true;
        DropLoneHeading();
        FlushText();
        var what = _heading.Length > 0 ? _heading : "Links";
        AddLabel(what + " (Enter opens one):");
        var list = new ListBox
        {
            Width = Width, Height = Math.Clamp(rows.Count * 17 + 8, 40, 300),
            IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = what,
        };
        foreach (var r in rows) list.Items.Add(r.text);
        list.SelectedIndex = 0;
        var openSelected = async () =>
        {
            var url = list.SelectedIndex >= 0 ? rows[list.SelectedIndex].url : null;
            if (url != null) await Go(url);
        };
        list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps Enter from also reaching the list box as a key press.
                e.SuppressKeyPress = true;
                await openSelected();
            }
        };
        list.DoubleClick += async (_, _) => await openSelected();
        Add(list);
        return true;
    }

    void BuildTable(HtmlNode table, HtmlNode? inForm)
    {
        // Headers come from thead, or from th cells in the first row.
        var heads = (table.SelectNodes("./thead/tr/th|./tr[1]/th") ?? Enumerable.Empty<HtmlNode>())
            .Select(Panel.Text).ToList();
        var caption = table.SelectSingleNode("./caption");
        var cap = caption != null ? Panel.Text(caption)
            : _heading.Length > 0 ? _heading : "Table";
        var rows = (table.SelectNodes("./tbody/tr|./tr") ?? Enumerable.Empty<HtmlNode>())
            .Where(r => r.SelectSingleNode("./td") != null || r.SelectSingleNode("./th[@scope='row']") != null)
            .ToList();
        var hasFields = table.SelectSingleNode(".//td//input[not(@type='hidden') and not(@type='submit')]|.//td//select|.//td//textarea") != null;

        // Editable cells with no form inside the table: each row becomes its own question. The
        // fields bind to inForm or their enclosing form; a field with neither gets no control.
        if (hasFields && table.SelectSingleNode(".//form") == null)
        {
            // Settings: each row is its own question, with its fields below it.
            AddLabel(cap + ":");
            foreach (var r in rows)
            {
                var who = Panel.Text(r.SelectSingleNode("./th") ?? r.SelectSingleNode("./td"));
                _text.Add(RowText(r, heads));
                FlushText();
                foreach (var el in r.SelectNodes(".//input|.//select|.//textarea|.//button") ?? Enumerable.Empty<HtmlNode>())
                    BuildField(el, inForm ?? Ancestor(el, "form"), who);
            }
            return;
        }

        // Data. One entry per row, and the actions under Enter.
        var items = rows.Select(r => (text: RowText(r, heads), actions: RowActions(r))).ToList();
        // A count is added only when the caption does not already hold "(".
        AddLabel(cap + (cap.Contains('(') ? "" : $" ({items.Count})") +
            (items.Any(i => i.actions.Count > 0) ? ", Enter for the actions on a row" : "") + ":");
        var list = new ListBox
        {
            Width = Width, Height = Math.Clamp(items.Count * 17 + 8, 40, 320),
            IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = cap,
        };
        foreach (var i in items) list.Items.Add(i.text);
        // A placeholder keeps the list from being empty. act ignores any index at or past
        // items.Count, so choosing the placeholder does nothing.
        if (items.Count == 0) list.Items.Add("Nothing here.");
        list.SelectedIndex = 0;
        var act = async () =>
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= items.Count) return;
            var actions = items[list.SelectedIndex].actions;
            if (actions.Count == 0) { ScreenReader.Speak(_owner, "Nothing to do on this row.", true); return; }
            // A single action runs without asking. A negative pick means the dialog was cancelled.
            var pick = actions.Count == 1 ? 0 : ChoiceDialog.Pick(_owner, "Actions",
                "&What do you want to do?", actions.Select(a => a.Text), "&Do it");
            if (pick < 0) return;
            var a = actions[pick];
            if (a.Url != null) await Go(a.Url);
            else if (a.Form != null && Submit != null) await Submit(a.Form, a.Button, this);
        };
        list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await act(); }
        };
        list.DoubleClick += async (_, _) => await act();
        Add(list);
    }

    /// <summary>The row as one line: cells in order, headers as their labels.</summary>
    static string RowText(HtmlNode r, List<string> heads)
    {
        // th and td are collected separately, so they are sorted back into document order. For
        // example, a row <td>, <th>, <td> keeps that order and does not become th, td, td.
        var cells = r.Elements("th").Concat(r.Elements("td")).OrderBy(c => c.StreamPosition).ToList();
        var parts = new List<string>();
        for (int i = 0; i < cells.Count; i++)
        {
            // Buttons and forms are not data.
            var c = cells[i].CloneNode(true);
            foreach (var junk in c.SelectNodes(".//form|.//button|.//input|.//select") ?? Enumerable.Empty<HtmlNode>())
                junk.Remove();
            var v = Panel.Text(c);
            if (v.Length == 0) continue;
            // i counts every cell, including skipped empty ones, so each value stays matched to
            // its own column's header.
            var head = i < heads.Count ? heads[i] : "";
            // The first column names the row; the rest are labelled.
            parts.Add(i == 0 || head.Length == 0 || head.Equals("Actions", StringComparison.OrdinalIgnoreCase)
                ? v : head + ": " + v);
        }
        return string.Join(", ", parts);
    }

    /// <summary>What to do on a row, in the order a sighted reader finds it.</summary>
    List<RowAction> RowActions(HtmlNode r)
    {
        var list = new List<RowAction>();
        foreach (var el in r.SelectNodes(".//a[@href]|.//form") ?? Enumerable.Empty<HtmlNode>())
        {
            if (el.Name == "a")
            {
                var href = el.GetAttributeValue("href", "");
                // Fragment links are skipped. An empty href still resolves and is offered.
                if (href.StartsWith('#')) continue;
                var u = _panel.Resolve(href);
                if (Show(u)) list.Add(new RowAction(Panel.Text(el), u, null, null));
            }
            else
            {
                var buttons = el.SelectNodes(".//button[not(@type='button')]|.//input[@type='submit']")?.ToList() ?? new();
                // Only text (typed or not), password, email and number inputs, selects and textareas
                // count as fields here. A form of checkboxes and buttons gives one action per button.
                var fields = el.SelectSingleNode(".//input[not(@type) or @type='text' or @type='password' or @type='email' or @type='number']|.//select|.//textarea") != null;
                if (fields)
                    // A form with fields is one action.
                    list.Add(new RowAction("Open the form: " + (buttons.Count > 0 ? ButtonText(buttons[0]) : "Send"), null, el, null));
                else foreach (var b in buttons)
                    list.Add(new RowAction(ButtonText(b), null, el, b));
            }
        }
        return list;
    }

    static string ButtonText(HtmlNode b) => b.Name == "input"
        ? WebUtility.HtmlDecode(b.GetAttributeValue("value", "Send"))
        : Panel.Text(b) is { Length: > 0 } t ? t : WebUtility.HtmlDecode(b.GetAttributeValue("aria-label", "Send"));

    static HtmlNode? Ancestor(HtmlNode n, string name)
    {
        for (var p = n.ParentNode; p != null; p = p.ParentNode)
            if (p.Name == name) return p;
        return null;
    }

    record RowAction(string Text, Uri? Url, HtmlNode? Form, HtmlNode? Button);

    // ---------------------------------------------------------------- forms
    // A form is the editing surface: every control it holds is built, labelled from its
    // label element, and used when it is sent. Nothing shows people the markup.

    void BuildForm(HtmlNode form)
    {
        var fields = (form.SelectNodes(".//input[not(@type='hidden')]|.//select|.//textarea|.//button")
            ?? Enumerable.Empty<HtmlNode>()).ToList();
        // A form made only of buttons becomes its text and a button for each.
        if (fields.All(v => v.Name == "button" || v.GetAttributeValue("type", "") == "submit"))
        {
            foreach (var c in form.ChildNodes)
                if (c.Name is "p" or "div" && c.SelectSingleNode(".//button|.//input") == null)
                    FlushInline(c, "");
            FlushText();
            var action = _panel.Resolve(form.GetAttributeValue("action", ""));
            // The buttons are left out when the form's target page is not allowed, but its text
            // has already been shown.
            if (!Show(action)) return;
            foreach (var v in fields) AddSubmit(form, v);
            return;
        }
        foreach (var c in form.ChildNodes) WalkForm(c, form);
        FlushText();
    }

    void WalkForm(HtmlNode n, HtmlNode form)
    {
        if (n.NodeType == HtmlNodeType.Text)
        {
            var t = Clean(n.InnerText);
            if (t.Length > 0) _text.Add(t);
            return;
        }
        if (n.NodeType != HtmlNodeType.Element) return;
        if (n.GetAttributeValue("hidden", null) != null && n.Name != "input") return;
        switch (n.Name)
        {
            case "input": case "select": case "button": case "textarea":
                BuildField(n, form, ""); return;
            case "label": return;                         // used by its control
            case "p": if (Is(n, "help")) return; break;   // under its control
            case "fieldset":
                // A fieldset of radio buttons reads as one question whose answer is a choice.
                var radios = n.SelectNodes(".//input[@type='radio']");
                // Radios become one choice only when they all share one name.
                if (radios != null && radios.Count > 0
                    && radios.Select(r => r.GetAttributeValue("name", "")).Distinct().Count() == 1)
                {
                    FlushText();
                    BuildRadios(n, radios.ToList(), form);
                    return;
                }
                break;
            case "table": FlushText(); BuildTable(n, form); return;
            case "h2": case "h3": case "h4":
                FlushText();
                _heading = Panel.Text(n);
                _text.Add(_heading.ToUpperInvariant());
                return;
            case "style": case "script": return;
        }
        if (n.SelectSingleNode(".//input|.//select|.//textarea|.//button|.//fieldset|.//table") != null)
            foreach (var c in n.ChildNodes) WalkForm(c, form);
        else FlushInline(n, "");
    }

    private record Opt(string Value, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>The label for a field, from its label element or the attributes that stand in for one.</summary>
    string LabelFor(HtmlNode el, HtmlNode form)
    {
        var id = el.Id;
        // A label tied by "for" is looked for in the whole document, then the enclosing label.
        // Without one, aria-label, then placeholder, then name stand in.
        var label = (id.Length > 0 ? form.OwnerDocument.DocumentNode.SelectSingleNode("//label[@for='" + id + "']") : null) ?? Ancestor(el, "label");
        return label == null
            ? WebUtility.HtmlDecode(el.GetAttributeValue("aria-label", el.GetAttributeValue("placeholder", el.GetAttributeValue("name", ""))))
            : Panel.Text(label);
    }

    /// <summary>The help text a field points at.</summary>
    string HelpFor(HtmlNode el) =>
        string.Join(" ", el.GetAttributeValue("aria-describedby", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(i => el.OwnerDocument.GetElementbyId(i))
            .Where(n => n != null && n.GetAttributeValue("data-password-strength", null) == null)
            .Select(n => Panel.Text(n!)));

    void BuildField(HtmlNode el, HtmlNode? form, string rowName)
    {
        if (form == null) return;
        var type = el.Name == "input" ? el.GetAttributeValue("type", "text").ToLowerInvariant() : el.Name;
        // Hidden inputs get no control but are still sent by FormValues.
        if (type == "hidden") return;                   // the CSRF token stays in the form
        if (type == "radio") return;                    // grouped by BuildRadios
        if (el.Name == "button" || type is "submit" or "image") { FlushText(); AddSubmit(form, el); return; }
        if (type == "reset") return;
        var label = LabelFor(el, form);
        // The row name is prefixed unless the label already contains it.
        if (rowName.Length > 0 && !label.Contains(rowName))
            label = rowName + (label.Length > 0 ? ": " + label : "");   // Settings: who the row is about
        var help = HelpFor(el);
        var disabled = el.GetAttributeValue("disabled", null) != null;
        // Pending text is written first so it appears above the field.
        FlushText();

        Control control;
        switch (type)
        {
            case "checkbox":
                control = new CheckBox { Text = label.Replace("&", "&&"), Checked = el.GetAttributeValue("checked", null) != null, AutoSize = true, MaximumSize = new Size(Width, 0) };
                break;
            case "select":
                var opts = (el.SelectNodes(".//option") ?? Enumerable.Empty<HtmlNode>()).ToList();
                if (el.GetAttributeValue("multiple", null) != null)
                {
                    // Tick the set you want, and move on.
                    var cb = new CheckedListBox
                    {
                        CheckOnClick = true, Width = Width,
                        Height = Math.Clamp(opts.Count * 18 + 8, 40, 200), IntegralHeight = false,
                    };
                    foreach (var o in opts) cb.Items.Add(new Opt(OptValue(o), Panel.Text(o)), o.GetAttributeValue("selected", null) != null);
                    control = cb;
                    break;
                }
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = Math.Min(Width, 600),
                };
                foreach (var o in opts) combo.Items.Add(new Opt(OptValue(o), Panel.Text(o)));
                var sel = opts.FindIndex(o => o.GetAttributeValue("selected", null) != null);
                // With nothing marked selected, the first option is shown, matching what
                // FormValues sends for an unbound select.
                if (combo.Items.Count > 0) combo.SelectedIndex = Math.Max(0, sel);
                control = combo;
                break;
            case "textarea":
                control = new TextBox
                {
                    Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Both, WordWrap = true,
                    Width = Width,
                    Height = Math.Clamp(el.GetAttributeValue("rows", 4) * 18 + 8, 50, 360),
                    Text = WebUtility.HtmlDecode(el.InnerHtml).Replace("\r\n", "\n").Replace("\n", "\r\n"),
                };
                break;
            case "file":
                var path = new TextBox { Width = Math.Min(Width, 600), ReadOnly = true };
                AddLabel(label + ":");
                path.AccessibleName = label + " (choose with the button after it)";
                path.AccessibleDescription = help;
                Add(path);
                var browse = new Button { Text = "Choose &files for: " + label.Replace("&", "&&"), AutoSize = true };
                browse.Click += (_, _) =>
                {
                    using var d = new OpenFileDialog { Multiselect = el.GetAttributeValue("multiple", null) != null, Title = label };
                    if (d.ShowDialog(_owner) != DialogResult.OK) return;
                    path.Text = string.Join("; ", d.FileNames);
                    // Several files are joined with "\n". FilesFor splits on the same character,
                    // giving one (name, path) pair per file.
                    _files[el] = string.Join("\n", d.FileNames);
                    ScreenReader.Speak(_owner, $"{d.FileNames.Length} chosen.", true);
                };
                Add(browse);
                // The path box is bound only to keep the field known. FormValues skips file
                // inputs, and the paths go through FilesFor.
                _bound[el] = path;
                return;
            default:
                var t = new TextBox
                {
                    Width = type is "number" or "date" or "time" ? 200 : Math.Min(Width, 600),
                    Text = WebUtility.HtmlDecode(el.GetAttributeValue("value", "")),
                    UseSystemPasswordChar = type == "password",
                };
                control = t;
                break;
        }

        if (control is not CheckBox) AddLabel(label + ":");     // a checkbox is its own label
        control.AccessibleName = label + (el.GetAttributeValue("required", null) != null ? " (required)" : "");
        if (help.Length > 0) control.AccessibleDescription = help;
        control.Enabled = !disabled;
        Add(control);
        // Only single-line, editable text boxes send the form on Enter. In a multiline box Enter
        // stays a new line.
        if (control is TextBox tb && !tb.Multiline && !tb.ReadOnly)
            tb.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitDefault(form); }
            };
        _bound[el] = control;
    }

    /// <summary>Radio buttons are one field: a choice. The question is the legend, or the
    /// first button's label when there is none.</summary>
    void BuildRadios(HtmlNode fieldset, List<HtmlNode> radios, HtmlNode form)
    {
        var legend = fieldset.SelectSingleNode("./legend");
        var what = legend != null ? Panel.Text(legend) : LabelFor(radios[0], form);
        AddLabel(what + ":");
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Math.Min(Width, 760), AccessibleName = what,
        };
        foreach (var r in radios)
        {
            var text = LabelFor(r, form);
            var help = HelpFor(r);
            // A radio without a value counts as "on", the same default FormValues compares
            // against.
            combo.Items.Add(new Opt(WebUtility.HtmlDecode(r.GetAttributeValue("value", "on")), help.Length > 0 ? text + ": " + help : text));
        }
        var sel = radios.FindIndex(r => r.GetAttributeValue("checked", null) != null);
        // When no radio is checked, the first is selected. A bound group therefore always sends a
        // value, even though the markup alone would send none.
        combo.SelectedIndex = Math.Max(0, sel);
        Add(combo);
        // Every radio in the group maps to the same combo box. FormValues compares the combo's
        // chosen value with each radio's own value, so only one radio of the name is sent.
        foreach (var r in radios) _bound[r] = combo;
        // Anything else in the group (a field under one option) is built too.
        foreach (var el in fieldset.SelectNodes(".//input[not(@type='radio') and not(@type='hidden')]|.//select|.//textarea") ?? Enumerable.Empty<HtmlNode>())
            BuildField(el, form, "");
    }

    private void AddSubmit(HtmlNode form, HtmlNode button)
    {
        // A button of type "button" only runs the page's script, so it gets no control.
        if (button.GetAttributeValue("type", "") == "button") return;
        var text = ButtonText(button);
        var b = new Button { Text = text.Replace("&", "&&"), AutoSize = true, AccessibleName = text,
            Enabled = button.GetAttributeValue("disabled", null) == null };
        b.Click += async (_, _) => { if (Submit != null) await Submit(form, button, this); };
        Add(b);
    }

    /// <summary>Enter in a text box sends the form, as it does in a browser.</summary>
    async Task SubmitDefault(HtmlNode form)
    {
        // The default submitter is the first button whose type is not "button", or a submit input.
        // It may be null, and then no button value is sent.
        var b = form.SelectSingleNode(".//button[not(@type='button')]|.//input[@type='submit']");
        if (Submit != null) await Submit(form, b, this);
    }

    /// <summary>
    /// An option with no value attribute sends its text. One with value="" sends the empty string.
    /// </summary>
    static string OptValue(HtmlNode o) => o.Attributes["value"] == null
        ? Panel.Text(o) : WebUtility.HtmlDecode(o.GetAttributeValue("value", ""));

    /// <summary>Files chosen in this form, for the multipart body.</summary>
    public IEnumerable<(string field, string path)> FilesFor(HtmlNode form) =>
        _files.Where(f => Ancestor(f.Key, "form") == form)
              .SelectMany(f => f.Value.Split('\n').Select(p => (f.Key.GetAttributeValue("name", "file"), p)));

    /// <summary>
    /// The fields to send, in page order. A field that is on screen carries what it holds
    /// now, so turning a switch or picking a value is not thrown away by sending.
    /// </summary>
    public List<KeyValuePair<string, string>> Values(HtmlNode form, HtmlNode submitter)
        => FormValues(form, submitter, null,
            control: el => _bound.TryGetValue(el, out var c) ? c : null);

    /// <summary>
    /// The fields of a form, in page order, as name/value pairs: hidden fields carry their
    /// value, checkboxes the ones that were on, selects their chosen option, and the button
    /// that was pressed travels with its value.
    /// Fields without a control carry the state the form was shown with;
    /// values given by name in byName take the place of what a field holds.
    /// </summary>
    public static List<KeyValuePair<string, string>> FormValues(HtmlNode form, HtmlNode? submitter,
        Dictionary<string, string>? byName, Func<HtmlNode, Control?>? control = null)
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (var el in form.SelectNodes(".//input|.//select|.//textarea|.//button") ?? Enumerable.Empty<HtmlNode>())
        {
            var name = el.GetAttributeValue("name", "");
            // Unnamed and disabled fields are never sent. Names are HTML-decoded before use.
            if (name.Length == 0 || el.GetAttributeValue("disabled", null) != null) continue;
            name = WebUtility.HtmlDecode(name);
            var type = el.Name == "input" ? el.GetAttributeValue("type", "text").ToLowerInvariant() : el.Name;
            var c = control != null ? control(el) : null;
            // A value given by name wins over the field's own.
            if (byName != null && byName.TryGetValue(name, out var given)
                && type is not ("checkbox" or "radio" or "submit" or "button"))
            { list.Add(new KeyValuePair<string, string>(name, given)); continue; }
            switch (type)
            {
                case "reset": continue;
                case "file": continue;    // chosen separately, as a multipart part
                case "submit" or "button" or "image":
                    // Only the button that was pressed belongs to the form.
                    if (el != submitter) continue;
                    list.Add(new KeyValuePair<string, string>(name,
                        WebUtility.HtmlDecode(el.GetAttributeValue("value", ""))));
                    continue;
                case "checkbox":
                    // A checkbox drawn in the panel knows its own state; markup does not.
                    if (!(c is CheckBox cb ? cb.Checked : el.GetAttributeValue("checked", null) != null)) continue;
                    list.Add(new KeyValuePair<string, string>(name,
                        WebUtility.HtmlDecode(el.GetAttributeValue("value", "on"))));
                    continue;
                case "radio":
                    var v = WebUtility.HtmlDecode(el.GetAttributeValue("value", "on"));
                    // A drawn choice knows what it holds; its markup twin does not.
                    if (!(c is ComboBox rc ? (rc.SelectedItem as Opt)?.Value == v
                        : el.GetAttributeValue("checked", null) != null)) continue;
                    list.Add(new KeyValuePair<string, string>(name, v));
                    continue;
                case "select":
                    if (c is ComboBox cmb)
                    {
                        // A drawn choice: exactly what is selected, and nothing if
                        // there are no options to choose from.
                        if (cmb.SelectedItem is not Opt so) continue;
                        list.Add(new KeyValuePair<string, string>(name, so.Value));
                        continue;
                    }
                    if (c is CheckedListBox clb)
                    {
                        foreach (Opt picked in clb.CheckedItems)
                            list.Add(new KeyValuePair<string, string>(name, picked.Value));
                        continue;
                    }
                    var options = (el.SelectNodes(".//option") ?? Enumerable.Empty<HtmlNode>()).ToList();
                    var chosen = options.Where(o => o.GetAttributeValue("selected", null) != null).ToList();
                    // A single select always has one answer; the browser shows the first.
                    if (chosen.Count == 0 && options.Count > 0 && el.GetAttributeValue("multiple", null) == null)
                        chosen.Add(options[0]);
                    foreach (var o in chosen)
                        list.Add(new KeyValuePair<string, string>(name, OptValue(o)));
                    continue;
                case "textarea":
                    list.Add(new KeyValuePair<string, string>(name,
                        c is TextBox tbt ? tbt.Text.Replace("\r\n", "\n") : WebUtility.HtmlDecode(el.InnerHtml)));
                    continue;
                default:
                    list.Add(new KeyValuePair<string, string>(name,
                        c is TextBox tb ? tb.Text : WebUtility.HtmlDecode(el.GetAttributeValue("value", ""))));
                    continue;
            }
        }
        return list;
    }
}
