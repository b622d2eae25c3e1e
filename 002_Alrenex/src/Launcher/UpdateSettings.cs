/*
 * Gathers the fixed update settings (a channel name, game and launcher download origins, and a PEM
 * public key) and passes them together into one SetupTrust object.
 */
using System;
using Drarivik.Setup;

namespace Launcher;

public static class UpdateSettings
{
    internal const string Channel = "stable";
    /// <summary>
    /// Both origins end with a slash, so relative paths resolved against them as base Uris land
    /// inside this folder instead of replacing its last segment.
    /// </summary>
    internal const string GameOrigin =
        "https://downloads.example/client-updates/production/";
    internal const string LauncherOrigin =
        "https://downloads.example/launcher-updates/production/";
    /// <summary>
    /// PEM text with each line ending in "\n", passed as the first SetupTrust argument.
    /// </summary>
    internal const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\n"
        + "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtRatzZERbtZMgVcbhydN\n"
        + "DWRITGhptbcfFIfpUcpR3JTHq1gOMwI4hxUD1R/FqvlrZpcEBiX6s3/8LJkhHqNB\n"
        + "d8Oa9CILE5Wj/oQtBDGDvWWMfpQ4ID9S7RSNi226acySXJgkkxu5EAB2NC8CwuxH\n"
        + "Dg9pRvoc7yMtBhEWxSzeZv/XW7xUffM3PeWmZl1ibRjTsYHUD6SdCm8qRIrfkuLK\n"
        + "VkYaXRF8ydcPqrLteNCb0QiCBZON0Xw5zkqTeEHQg2Wrc/URumusZBHPPe5byN+T\n"
        + "Fa38hlnQWbJitY9rQCN+WK8h2lTOMG1tqSVT9gw5J3yIJQwrYdpMJR4XN8WfciKD\n"
        + "WaW4uqdhytG3+rO6QUuv7cHOtMfdkZjcDFfYj/iaCHUMxdtzTpfeVOPjdT/oxtdw\n"
        + "QlCHqtrQaAH9Q0P3xUnlJ2v2gEsmwVjb3R8X4QPWPIdWkhAlJO/tkNQnKBjZUKuV\n"
        + "SXHzV2S/FvhoK3FrjBDSnm8paKAKPzkCmV0l5DzIY5G9AgMBAAE=\n"
        + "-----END PUBLIC KEY-----";

    /// <summary>
    /// Builds a new SetupTrust on each call, parsing both origins into Uri objects first.
    /// </summary>
    public static SetupTrust CreateSetupTrust() =>
        new(
            UpdateSettings.PublicKey,
            UpdateSettings.Channel,
            new Uri(UpdateSettings.GameOrigin),
            new Uri(UpdateSettings.LauncherOrigin)
        );
}
