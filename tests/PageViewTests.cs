/*
 * Builds a PageView from real panel pages or from hand-written HTML and checks which controls
 * appear, what values a form would send and what a double-click submits. Build returns the view
 * together with the column that holds its controls.
 */
using System.Reflection;
using static TalkPanelDesk.Tests.Stand;

namespace TalkPanelDesk.Tests;

public class PageViewTests
{
    [Fact]
    public void Pages_show_as_lists_fields_and_choices_leaving_out_pages_that_arent_List_Desks() => OnUi(async () =>
    {
        var p = await SignedInAsync();

        var (_, home) = Build(p, await PageAsync(p, "?p=home"));
        var tools = home.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList();
        Assert.Equal(new[] { "Mailing Lists", "Make a New List", "Help" }, tools);

        var (_, lists) = Build(p, await PageAsync(p, "?p=lists"));
        var rows = lists.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList();
        // Each list row reads as the list's name, then ", Members: " and more.
        Assert.Contains(rows, r => r.StartsWith(List + ", Members: "));

        var (_, list) = Build(p, await PageAsync(p, "?p=list&list=" + List));
        var join = Control<ComboBox>(list, "Who may join");
        Assert.Equal(3, join.Items.Count);
        Assert.Contains(list.Controls.OfType<CheckBox>(), c => c.Text == "Keep an archive");
        Assert.Contains(list.Controls.OfType<TextBox>(), t => t.Multiline && !t.ReadOnly);
        // The page's Sign out button is not turned into a control.
        Assert.DoesNotContain(list.Controls.OfType<Button>(), b => b.Text == "Sign out");
    });

    [Fact]
    public void A_form_sends_what_its_controls_hold() => OnUi(async () =>
    {
        var p = await SignedInAsync();
        var page = await PageAsync(p, "?p=list&list=" + List);
        var (view, col) = Build(p, page);
        Control<TextBox>(col, "Description").Text = "Changed by a test";
        col.Controls.OfType<CheckBox>().Single(c => c.Text == "Keep an archive").Checked = false;
        var (settings, save) = Button(page, "settings");

        // Values reads the controls rather than the HTML, so the edited description and the
        // unchecked box are reflected.
        var values = view.Values(settings, save);
        Assert.Contains(new KeyValuePair<string, string>("description", "Changed by a test"), values);
        // As in HTML form submission, an unchecked checkbox sends no pair at all rather than an
        // empty value.
        Assert.DoesNotContain(values, v => v.Key == "archive");

        var (policy, policySave) = Button(page, "policy");
        // The third option's value, invite, is what the join field then sends with the policy
        // button.
        Control<ComboBox>(col, "Who may join").SelectedIndex = 2;
        Assert.Equal(new[] { "invite" }, view.Values(policy, policySave)
            .Where(v => v.Key == "join").Select(v => v.Value));

        // Posting the collected values proves the server takes them: the reply shows the new
        // description and an unchecked archive box.
        var reply = Assert.IsType<PanelPage>(await p.PostAsync(p.Resolve("?p=list&list=" + List), values));
        Assert.Equal("Changed by a test", Node(reply, "//main//input[@name='description']").GetAttributeValue("value", ""));
        Assert.Null(Node(reply, "//main//input[@name='archive' and @checked]"));
    });

    [Fact]
    public void A_script_button_gets_no_control_and_a_row_form_with_a_field_is_one_action() => OnUi(() =>
    {
        var p = new Panel("localhost", false);
        var doc = new HtmlAgilityPack.HtmlDocument();
        doc.LoadHtml("<main><form method='post'><input type='password' name='password'>" +
            "<button type='button'>Show</button><button name='do' value='save'>Save</button></form>" +
            "<table><tr><th>Name</th><th>Actions</th></tr><tr><td>a</td><td><form method='post'>" +
            "<input name='name'><button name='do' value='rename'>Rename</button></form></td></tr></table></main>");
        // A type='button' button never submits a form, so Show gets no control; Save is the only
        // button, the row's Rename giving none of its own.
        var (view, col) = Build(p, new PanelPage { Doc = doc });
        Assert.Equal(new[] { "Save" }, col.Controls.OfType<Button>().Select(b => b.Text));

        var sent = doc.DocumentNode;
        // sent starts as a non-null node, so null afterwards proves the handler ran and was given
        // no button.
        view.Submit += (_, button, _) => { sent = button; return Task.CompletedTask; };
        // OnDoubleClick is protected, so it is invoked by reflection to raise DoubleClick on the
        // list.
        typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(col.Controls.OfType<ListBox>().Single(), new object[] { EventArgs.Empty });
        Assert.Null(sent);
        return Task.CompletedTask;
    });
}
