using System.Xml.Serialization;

namespace TalkPanelDesk;

/// <summary>What List Desk remembers between runs, as settings.xml in its folder.</summary>
public class Settings
{
    public string LastServer { get; set; } = "";
    public bool LastHostManager { get; set; }
    public string LastUser { get; set; } = "";
    public List<string> Servers { get; set; } = new();
    public bool SoundsOn { get; set; } = true;
    /// <summary>In percent.</summary>
    public int Volume { get; set; } = 80;
    public bool SpeakPages { get; set; }
    public bool AutoUpdate { get; set; }
    /// <summary>Where Updater reads the newest version.</summary>
    public string UpdateFeed { get; set; } = "https://listdesk.samrivera.net/update.txt";

    public static string FolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.Folder);

    static string FilePath => Path.Combine(FolderPath, "settings.xml");

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try
        {
            using var f = File.OpenRead(FilePath);
            return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(f);
        }
        catch (Exception) { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(FolderPath);
        using var f = File.Create(FilePath);
        new XmlSerializer(typeof(Settings)).Serialize(f, this);
    }
}
