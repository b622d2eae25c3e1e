// Stand-in for the hidden-string decoder of Alrenex.Launcher (Localization.StringDecoder). The shipped
// decoder hides the part's own strings; nothing here is decoded or recovered. An entry that is only shown
// to a person returns its own name; COM member names, file suffixes and JSON keys that the code needs
// return working values (see README, "Stand-ins").
using Alrenex.Launcher;
using Drarivik.Update;

namespace Localization;

internal static class StringDecoder
{
    public static string GetText00() => LauncherHome.Filename;
    public static string GetText01() => nameof(GetText01);
    public static string GetText02() => LauncherHome.Filename;
    public static string GetText03() => GetText11() + GetText12();
    public static string GetText04() => "Alrenex";
    public static string GetText05() => "desktop-shortcut";
    public static string GetText06() => ".json";
    public static string GetText07() => ".lock";
    public static string GetText08() => nameof(GetText08);
    public static string GetText09() => "shortcut";
    public static string GetText10() => "";
    public static string GetText11() => nameof(GetText11);
    public static string GetText12() => ".lnk";
    public static string GetText13() => "-";
    public static string GetText14() => "version";
    public static string GetText15() => "state";
    public static string GetText16() => "created";
    public static string GetText17() => "skipped";
    public static string GetText18() => "WScript.Shell";
    public static string GetText19() => nameof(GetText19);
    public static string GetText20() => nameof(GetText20);
    public static string GetText21() => "CreateShortcut";
    public static string GetText22() => "TargetPath";
    public static string GetText23() => "WorkingDirectory";
    public static string GetText24() => "Arguments";
    public static string GetText25() => "Description";
    public static string GetText26() => LauncherDesktop.Marker;
    public static string GetText27() => "IconLocation";
    public static string GetText28() => ",0";
    public static string GetText29() => "WindowStyle";
    public static string GetText30() => "Save";
    public static string GetText31() => nameof(GetText31);
}
