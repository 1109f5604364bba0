/*
 * Drives a signed-in DeskForm through panel pages by reaching its private members with reflection,
 * then checks the title, the rebuilt controls and the page that comes back. Each test polls with
 * Until before asserting.
 */
using System.Reflection;
using static TalkPanelDesk.Tests.Stand;

namespace TalkPanelDesk.Tests;

public class DeskFormTests
{
    /// <summary>
    /// OpenAsync is private, so it is found by name and invoked with the resolved URL and true; the
    /// returned Task lets the test wait for the page.
    /// </summary>
    static Task Open(DeskForm f, string query) => (Task)typeof(DeskForm)
        .GetMethod("OpenAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(f, new object[] { Field<Panel>(f, "_panel")!.Resolve(query), true });

    static PanelPage Page(DeskForm f) => Field<PanelPage>(f, "_page")!;

    static FlowLayoutPanel Col(DeskForm f) => Field<FlowLayoutPanel>(f, "_col")!;

    static IEnumerable<Control> Shown(DeskForm f) => Col(f).Controls.Cast<Control>();

    [Fact]
    public void A_remembered_sign_in_opens_Mailing_Lists_and_a_GET_form_goes_as_a_query()
    {
        Desk(f =>
        {
            Assert.Equal("Mailing Lists - List Desk - localhost", f.Text);
            var shown = Shown(f).ToList();

            var task = Open(f, "?p=home");
            Until(() => task.IsCompleted);
            // Opening a page rebuilds the column, so every control from the previous page must be
            // disposed.
            Assert.All(shown, c => Assert.True(c.IsDisposed));
            Control<TextBox>(Col(f), "Find a tool").Text = "back";
            Shown(f).OfType<Button>().Single(b => b.Text == "Search").PerformClick();
            Until(() => Page(f).Url.Query.Contains("q="));

            // The GET form's fields become the query of the page's URL, so "back" in Find a tool
            // gives ?p=home&q=back.
            Assert.Equal("?p=home&q=back", Page(f).Url.Query);
            Assert.Equal(new[] { "Backup" }, Page(f).Doc.DocumentNode.SelectNodes("//main//li").Select(Panel.Text));
        });
    }

    [Fact]
    public void A_form_with_an_empty_action_is_sent_to_its_own_page()
    {
        Desk(f =>
        {
            var task = Open(f, "?p=list&list=" + List);
            Until(() => task.IsCompleted);
            var shown = Page(f);
            // Blanking the action attribute in the loaded document makes the form post back to its
            // own page.
            Button(shown, "settings").Form.SetAttributeValue("action", "");
            Control<TextBox>(Col(f), "Description").Text = "Sent to its own page";
            Shown(f).OfType<Button>().Last(b => b.Text == "Save").PerformClick();
            Until(() => Page(f) != shown);

            Assert.Equal(List, Page(f).Title);
            Assert.Equal("Sent to its own page", Node(Page(f), "//main//input[@name='description']").GetAttributeValue("value", ""));
        });
    }

    [Fact]
    public void A_page_opens_after_the_sign_in_ran_out()
    {
        Desk(f =>
        {
            // Ends the server session under the form; opening a page afterwards must still not
            // give the login page.
            var ended = EndSessionAsync(Field<Panel>(f, "_panel")!, Page(f));
            Until(() => ended.IsCompleted);

            var task = Open(f, "?p=newlist");
            Until(() => task.IsCompleted);
            Assert.Equal("Make a New List", Page(f).Title);
            Assert.False(Page(f).IsLogin);
        });
    }
}
