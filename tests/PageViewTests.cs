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
        Assert.Contains(rows, r => r.StartsWith(List + ", Members: "));

        var (_, list) = Build(p, await PageAsync(p, "?p=list&list=" + List));
        var join = Control<ComboBox>(list, "Who may join");
        Assert.Equal(3, join.Items.Count);
        Assert.Contains(list.Controls.OfType<CheckBox>(), c => c.Text == "Keep an archive");
        Assert.Contains(list.Controls.OfType<TextBox>(), t => t.Multiline && !t.ReadOnly);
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

        var values = view.Values(settings, save);
        Assert.Contains(new KeyValuePair<string, string>("description", "Changed by a test"), values);
        Assert.DoesNotContain(values, v => v.Key == "archive");

        var (policy, policySave) = Button(page, "policy");
        Control<ComboBox>(col, "Who may join").SelectedIndex = 2;
        Assert.Equal(new[] { "invite" }, view.Values(policy, policySave)
            .Where(v => v.Key == "join").Select(v => v.Value));

        var reply = Assert.IsType<PanelPage>(await p.PostAsync(p.Resolve("?p=list&list=" + List), values));
        Assert.Equal("Changed by a test", Node(reply, "//main//input[@name='description']").GetAttributeValue("value", ""));
        Assert.Null(Node(reply, "//main//input[@name='archive' and @checked]"));
    });
}
