/*
 * Reads and writes signed release envelopes under root, at a path made from LoadString52 and the
 * signed relative name. SaveEnvelope runs CheckNotRollback first and only then re-serializes the
 * envelope through FlushJson. CheckNotRollback verifies the new envelope, and if a stored one
 * exists, re-verifies that one too. It then requires the same purpose and a sequence that is not
 * lower, plus an identical payload when the sequences are equal.
 */
using App.Text;
using System.Text.Json;
namespace Installer;

internal static class ReleaseStore
{
    internal static byte[] ReadFileBytes(string root, string signedRelative)
    {
        using var stream = new FileStream(Drarivik.Update.Guard.Inside(root, StringTable.LoadString52() + signedRelative),
                                          FileMode.Open, FileAccess.Read, FileShare.Read);
        // Stored envelopes are capped at 1,048,576 bytes, so the int cast below cannot overflow
        // and the read stays bounded.
        Drarivik.Update.Guard.Require(stream.Length <= 1024 * 1024, StringTable.LoadString53());
        var value = new byte[(int)stream.Length];
        stream.ReadExactly(value);
        return value;
    }

    internal static void SaveEnvelope(string root, string signedRelative, byte[] envelope, Drarivik.Setup.SetupTrust trust)
    {
        CheckNotRollback(root, signedRelative, envelope, trust);
        Drarivik.Update.Guard.FlushJson(Drarivik.Update.Guard.Inside(root, StringTable.LoadString52() + signedRelative),
                  JsonSerializer.Deserialize<Drarivik.Update.Envelope>(envelope, Drarivik.Update.ReleaseCodec.Json)!);
    }

    internal static void CheckNotRollback(string root, string signedRelative, byte[] envelope, Drarivik.Setup.SetupTrust trust)
    {
        var candidate = Drarivik.Update.ReleaseCodec.Verify(envelope, trust.PublicKey, trust.Channel);
        var path = Drarivik.Update.Guard.Inside(root, StringTable.LoadString52() + signedRelative);
        if (File.Exists(path))
        {
            var oldRaw = ReadFileBytes(root, signedRelative);
            var oldEnvelope = JsonSerializer.Deserialize<Drarivik.Update.Envelope>(oldRaw, Drarivik.Update.ReleaseCodec.Json)!;
            // The stored payload is decoded here without verification only to read PublishedAt,
            // which is passed into the Verify call below.
            var old = JsonSerializer.Deserialize<Drarivik.Update.Release>(
                          Convert.FromBase64String(oldEnvelope.Payload), Drarivik.Update.ReleaseCodec.Json)!;
            var current = Drarivik.Update.ReleaseCodec.Verify(oldRaw, trust.PublicKey, trust.Channel, 0, old.PublishedAt);
            Drarivik.Update.Guard.Require(candidate.Purpose == current.Purpose &&
                                 candidate.Sequence >= current.Sequence, StringTable.LoadString54());
            // Example: stored sequence 5 accepts candidate 6 as is, and accepts candidate 5 only
            // with an identical base64 payload. Candidate 4 already failed the check above.
            Drarivik.Update.Guard.Require(candidate.Sequence != current.Sequence ||
                                 oldEnvelope.Payload == JsonSerializer.Deserialize<Drarivik.Update.Envelope>(envelope,
                                     Drarivik.Update.ReleaseCodec.Json)!.Payload, StringTable.LoadString55());
        }
    }
}
