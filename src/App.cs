using System.ComponentModel;
using System.Diagnostics;

namespace TalkPanelDesk;

/// <summary>What List Desk is: its folder, its pages of the panel, and its Go menu.</summary>
public static class App
{
    /// <summary>The folder under the user's application data, and the prefix of saved sign-ins.</summary>
    public const string Folder = "ListDesk";

    static readonly string[] Pages = { "home", "login", "lists", "list", "newlist", "me" };

    /// <summary>The panel's pages that List Desk shows; every other page belongs to the web.</summary>
    public static bool Allowed(string page) => Pages.Contains(page);

    /// <summary>The Go menu's pages, after the fixed commands.</summary>
    public static readonly (string Label, string Page)[] Menu = { ("Make a &New List", "newlist") };

    /// <summary>Opens an address in the default web browser.</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        // Mono's shell finds no program for an address: the desktop's opener is asked instead.
        catch (Win32Exception) { Process.Start("xdg-open", "\"" + url + "\"")?.Dispose(); }
    }
}
