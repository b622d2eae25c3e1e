// Stand-in for the hidden-string table of Drarivik.Setup (App.Text.StringTable). The shipped table
// hides the part's own strings; nothing here is decoded or recovered. An entry that is only shown to a
// person returns its own name; an entry the code's logic needs returns the plainest value its callers
// and the other parts force (see README, "Stand-ins").
using Drarivik.Setup;
using Drarivik.Update;

namespace App.Text;

/// <summary>
/// Returns a fixed string for each numbered entry. Some give literal file names, folder names and
/// suffixes that other code builds paths from, some pass through constants of other types, and the
/// rest return their own method name.
/// </summary>
internal static class StringTable
{
    public static string LoadString1() => ".update-state";
    public static string LoadString7() => ReleaseCodec.Stable;
    public static string LoadString14() => ".drarivik0718";
    public static string LoadString30() => ReleaseCodec.LauncherPurpose;
    public static string LoadString40() => nameof(LoadString40);
    public static string LoadString41() => nameof(LoadString41);
    public static string LoadString42() => nameof(LoadString42);
    public static string LoadString43() => LoadString52() + ".setup";
    public static string LoadString44() => nameof(LoadString44);
    public static string LoadString45() => nameof(LoadString45);
    public static string LoadString46() => nameof(LoadString46);
    public static string LoadString52() => StateSafety.StateFolder;
    public static string LoadString53() => nameof(LoadString53);
    public static string LoadString54() => nameof(LoadString54);
    public static string LoadString55() => nameof(LoadString55);
    public static string LoadString56() => nameof(LoadString56);
    public static string LoadString57() => nameof(LoadString57);
    public static string LoadString59() => nameof(LoadString59);
    public static string LoadString61() => nameof(LoadString61);
    public static string LoadString62() => nameof(LoadString62);
    public static string LoadString63() => "Games";
    public static string LoadString64() => SetupPaths.DefaultFolderName;
    public static string LoadString65() => nameof(LoadString65);
    public static string LoadString66() => nameof(LoadString66);
    public static string LoadString67() => SetupPaths.DefaultFolderName + " ";
    public static string LoadString68() => nameof(LoadString68);
    public static string LoadString69() => nameof(LoadString69);
    public static string LoadString70() => nameof(LoadString70);
    public static string LoadString71() => "Drarivik";
    public static string LoadString72() => "setup-preference.json";
    public static string LoadString73() => nameof(LoadString73);
    public static string LoadString74() => "version";
    public static string LoadString75() => nameof(LoadString75);
    public static string LoadString76() => "root";
    public static string LoadString77() => "setup-preference.lock";
    public static string LoadString78() => ReleaseCodec.Beta;
    public static string LoadString79() => nameof(LoadString79);
    public static string LoadString80() => "https://downloads.example/client-updates/production/";
    public static string LoadString81() => "https://downloads.example/launcher-updates/production/";
    public static string LoadString82() => nameof(LoadString82);
    public static string LoadString83() => Downloader.PartialSuffix;
    public static string LoadString84() => nameof(LoadString84);
    public static string LoadString85() => nameof(LoadString85);
    public static string LoadString86() => LoadString52() + LoadString88();
    public static string LoadString87() => nameof(LoadString87);
    public static string LoadString88() => "setup.json";
    public static string LoadString89() => "owner";
    public static string LoadString90() => "setup";
    public static string LoadString91() => nameof(LoadString91);
    public static string LoadString92() => LauncherHome.Filename;
    public static string LoadString93() => nameof(LoadString93);
    public static string LoadString94() => nameof(LoadString94);
    public static string LoadString95() => "install.lock";
    public static string LoadString100() => "install.json";
    public static string LoadString101() => "launcher.json";
    public static string LoadString102() => nameof(LoadString102);
}
