/*
 * Checks what is kept between runs: saved passwords, settings.xml in the settings folder, and the
 * update feed. Each test starts with Home() before touching them.
 */
using static TalkPanelDesk.Tests.Stand;

namespace TalkPanelDesk.Tests;

public class StoreTests
{
    [Fact]
    public void A_sign_in_is_remembered_read_back_and_forgotten()
    {
        Home();
        // The target joins App.Folder, host, port and user, so each account on each server has its
        // own entry.
        var target = App.Folder + ":store.example:2087:" + User;
        Assert.Null(CredentialStore.Read(target));
        CredentialStore.Save(target, User, "first");
        // Saving again overwrites the first password, and non-ASCII text must read back unchanged.
        CredentialStore.Save(target, User, "pässwörd");
        Assert.Equal("pässwörd", CredentialStore.Read(target));
        Assert.True(CredentialStore.Delete(target));
        Assert.Null(CredentialStore.Read(target));
        // Delete reports false once nothing is stored under the target.
        Assert.False(CredentialStore.Delete(target));
    }

    [Fact]
    public void Settings_are_saved_and_loaded_and_a_broken_file_gives_the_defaults()
    {
        Home();
        var s = new Settings { LastServer = "panel.example", LastHostManager = true, SoundsOn = false, Volume = 35 };
        s.Servers.Add("panel.example");
        s.Save();
        var loaded = Settings.Load();
        Assert.Equal(("panel.example", true, false, 35), (loaded.LastServer, loaded.LastHostManager, loaded.SoundsOn, loaded.Volume));
        Assert.Equal(new[] { "panel.example" }, loaded.Servers);

        // A truncated XML file makes Load return defaults, where sounds are on, instead of
        // throwing.
        File.WriteAllText(Path.Combine(Settings.FolderPath, "settings.xml"), "<Settings");
        Assert.True(Settings.Load().SoundsOn);
    }

    [Fact]
    public async Task An_update_is_found_only_when_the_feed_is_newer()
    {
        Home();
        var feed = Path.GetTempFileName();
        new Settings { UpdateFeed = new Uri(feed).AbsoluteUri }.Save();

        // The feed is read as lines: version, download URL, then notes; 1.2.0 must be newer than
        // the running build.
        File.WriteAllText(feed, "1.2.0\nhttps://updates.example/ListDesk-1.2.0.zip\nWhat's new:\nFaster pages.\n");
        var u = await Updater.CheckAsync();
        Assert.NotNull(u);
        Assert.Equal("1.2.0", u.Value.Version);
        Assert.Equal("https://updates.example/ListDesk-1.2.0.zip", u.Value.Url);
        Assert.Equal("What's new:", u.Value.Lines[0]);

        File.WriteAllText(feed, Updater.CurrentDisplay + "\nhttps://updates.example/same.zip\n");
        Assert.Null(await Updater.CheckAsync());
    }
}
