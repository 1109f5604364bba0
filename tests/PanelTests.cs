/*
 * Exercises Panel against the local panel: sign-in and its refusal, signing in again after a
 * session ends, downloads that come back as files and uploads sent as multipart form data. Form
 * values are built with PageView.FormValues.
 */
using System.Text;
using static TalkPanelDesk.Tests.Stand;

namespace TalkPanelDesk.Tests;

public class PanelTests
{
    [Fact]
    public async Task SignIn_opens_the_panel_and_a_wrong_password_is_refused_with_the_pages_message()
    {
        var p = new Panel(" LocalHost", false);
        var first = await p.SignInAsync(User, Password);
        Assert.False(first.IsLogin);
        // The given host is trimmed and lower-cased, so " LocalHost" becomes "localhost".
        Assert.Equal("localhost", p.Host);
        Assert.Equal(User, p.User);

        var ex = await Assert.ThrowsAsync<PanelException>(() => new Panel("localhost", false).SignInAsync(User, "wrong"));
        // The refusal's message comes from the page.
        Assert.Contains("not right", ex.Message);
    }

    [Fact]
    public async Task SignInAgain_after_the_session_ended_and_not_once_forgotten()
    {
        var p = await SignedInAsync();
        var lists = await PageAsync(p, "?p=lists");
        await EndSessionAsync(p, lists);
        Assert.True((await PageAsync(p, "?p=lists")).IsLogin);

        // SignInAgainAsync reuses the first sign-in's credentials; after Forget it has none and
        // returns false.
        Assert.True(await p.SignInAgainAsync());
        Assert.Equal("Mailing Lists", (await PageAsync(p, "?p=lists")).Title);

        p.Forget();
        Assert.False(await p.SignInAgainAsync());
    }

    [Fact]
    public async Task A_download_comes_as_a_file_with_the_panels_name()
    {
        var p = await SignedInAsync();
        var page = await PageAsync(p, "?p=list&list=" + List);
        var (form, button) = Button(page, "download");

        // A reply that is a file rather than a page comes back as PanelFile, named after the list
        // with .mbox and starting "From ".
        var file = Assert.IsType<PanelFile>(await p.PostAsync(p.Resolve(form.GetAttributeValue("action", "")),
            PageView.FormValues(form, button, null)));
        Assert.Equal(List + ".mbox", file.FileName);
        Assert.StartsWith("From ", Encoding.UTF8.GetString(file.Data));
    }

    [Fact]
    public async Task A_file_goes_as_multipart_with_the_forms_fields()
    {
        var p = await SignedInAsync();
        var page = await PageAsync(p, "?p=list&list=" + List);
        var (form, button) = Button(page, "add");
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "from.a.file@example.net\n");

        var reply = Assert.IsType<PanelPage>(await p.PostAsync(p.Resolve(form.GetAttributeValue("action", "")),
            PageView.FormValues(form, button, null), new[] { ("file", path) }));
        Assert.DoesNotContain(reply.Messages, m => m.Error);
        Assert.Contains("from.a.file@example.net", reply.Doc.DocumentNode.SelectSingleNode("//main//table[.//button[@value='remove']]").InnerText);
    }
}
