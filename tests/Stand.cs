using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HtmlAgilityPack;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalkPanelDesk.Tests;

/// <summary>The TalkPanel stand-in that .ci/run starts on this machine, and a home of the
/// tests' own for settings and remembered sign-ins.</summary>
static class Stand
{
    public const string User = "demo", Password = "demo-pass", List = "news@example.com";

    static Stand()
    {
        var home = Path.Combine(Path.GetTempPath(), "listdesk-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    static readonly BlockingCollection<Action> Work = new();

    /// <summary>Runs the body on the one thread that owns the windows, as the program's own
    /// thread does, pumping its messages until the body ends.</summary>
    public static void OnUi(Func<Task> body)
    {
        ExceptionDispatchInfo? failed = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                var task = body();
                Until(() => task.IsCompleted);
                task.GetAwaiter().GetResult();
            }
            catch (Exception e) { failed = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(90)), "The window hung (a message box?)");
        failed?.Throw();
    }

    /// <summary>Settings are read from the tests' own home from here on.</summary>
    public static void Home() { }

    public static async Task<Panel> SignedInAsync()
    {
        var p = new Panel("localhost", false);
        await p.SignInAsync(User, Password);
        return p;
    }

    /// <summary>Ends the session on the panel with the page's own sign-out form.</summary>
    public static Task<object> EndSessionAsync(Panel p, PanelPage page) =>
        p.PostAsync(p.Resolve("?p=logout"), PageView.FormValues(Node(page, "//header//form"), null, null));

    public static async Task<PanelPage> PageAsync(Panel p, string query) =>
        Assert.IsType<PanelPage>(await p.GetAsync(p.Resolve(query)));

    /// <summary>The page as DeskForm shows it.</summary>
    public static (PageView View, FlowLayoutPanel Col) Build(Panel p, PanelPage page)
    {
        var col = new FlowLayoutPanel();
        var view = new PageView(p, col, col, App.Allowed);
        view.Build(page);
        return (view, col);
    }

    public static T Control<T>(FlowLayoutPanel col, string name) where T : Control =>
        col.Controls.OfType<T>().First(c => c.AccessibleName == name);

    public static HtmlNode Node(PanelPage page, string xpath) => page.Doc.DocumentNode.SelectSingleNode(xpath);

    /// <summary>The form of the button that sends the given "do".</summary>
    public static (HtmlNode Form, HtmlNode Button) Button(PanelPage page, string value)
    {
        var button = Node(page, $"//main//button[@value='{value}']");
        return (button.Ancestors("form").First(), button);
    }

    /// <summary>A DeskForm that signs in by itself with the remembered sign-in.</summary>
    public static void Desk(Action<DeskForm> body)
    {
        Home();
        new Settings { LastServer = "localhost", LastUser = User, UpdateFeed = "file:///nonexistent/feed.txt" }.Save();
        CredentialStore.Save(App.Folder + ":localhost:2083:" + User, User, Password);
        OnUi(() =>
        {
            using var f = new DeskForm();
            f.Show();
            Until(() => Field<PanelPage>(f, "_page") != null);
            body(f);
            f.Close();
            return Task.CompletedTask;
        });
    }

    public static T? Field<T>(DeskForm f, string name) where T : class =>
        (T?)typeof(DeskForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);

    /// <summary>Pumps the window's messages until the condition holds.</summary>
    public static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
