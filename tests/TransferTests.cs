/*
 * Tests the transfer layer. It covers signed multipart manifests and their assembler, signed
 * transport policies that bind blobs to mirror packages on a share host, the share-page resolver
 * and provider rules. It also covers how Downloader chooses among origin, mirror and fallback, and
 * the telemetry sink. Every network call goes to an Origin handler, one for the update origin O
 * and one for the provider hosts. Signing uses Kit's key, so verification against Pem passes
 * unless a test signs with Other. Each area checks the accepted path and then the refusals, mostly
 * InvalidDataException for bad content and HttpRequestException for missing addresses.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Downloads;
using Drarivik.Update;
using Xunit;

namespace Program.Tests;

using static Kit;

public class TransferTests
{
    /// <summary>
    /// O is the update origin, Share a share page, Api the share host's download endpoint, and
    /// FileAt the file host that resolved URLs must point into.
    /// </summary>
    const string O = "https://origin.example/u/", Share = "https://pan.baidu.com/s/abcdefgh12", Api = "https://pan.baidu.com/api/download?file=", FileAt = "https://files.share.example/file/", Suffix = ".drarivik0718";
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// A second key; anything it signs must fail verification against Pem.
    /// </summary>
    static readonly RSA Other = RSA.Create(2048);
    /// <summary>
    /// The mirror that the share-page tests resolve, with an extraction code set per test.
    /// </summary>
    static readonly TransportMirror Shared = new(new string('A', 64), 1, new string('B', 64), 1, "update" + Suffix, Share);

    /// <summary>
    /// Binds a blob's hash and size to a package's hash and size, with the package entry named
    /// after the blob file.
    /// </summary>
    static TransportMirror Mirror(byte[] blob, byte[] package) => new(Hash(blob), blob.Length, Hash(package), package.Length, Hash(blob) + Suffix, Share);
    /// <summary>
    /// A stable, sequence-1 policy in "normal" mode, valid from an hour ago until a day from now.
    /// </summary>
    static TransportPolicy Policy(params TransportMirror[] mirrors) => new(ReleaseCodec.TransportSchema, 1, ReleaseCodec.Stable, Now.AddHours(-1), Now.AddDays(1), "normal", mirrors);
    /// <summary>
    /// Mirror metadata JSON with a hash, a file URL and an expiry the given number of minutes
    /// ahead.
    /// </summary>
    static byte[] Meta(string sha, string url, int minutes) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["sha256"] = sha, ["url"] = url, ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(minutes).ToString("O") });
    static Downloader Loader(Origin origin, Origin? provider = null, IMirrorResolver? mirrors = null, bool fallback = false) => new(new Uri(O), origin, fallback, provider ?? new Origin(), mirrors);
    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, and then asserts the condition.
    /// </summary>
    static async Task Until(Func<bool> done) { for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50); Assert.True(done()); }

    /// <summary>
    /// A resolver that returns the same URL, or null, for every mirror.
    /// </summary>
    sealed class Fixed(Uri? url) : IMirrorResolver { public Task<Uri?> Resolve(TransportMirror mirror, CancellationToken ct) => Task.FromResult(url); public void Dispose() { } }

    // Multipart

    static (byte[] Blob, MultipartManifest Manifest) Parts()
    {
        var blob = Bytes(192, 1);
        // Three 64-byte parts at offsets 0, 64 and 128, each with the hash of its own slice.
        var parts = Enumerable.Range(0, 3).Select(i => new BlobPart(i * 64, 64, Hash(blob[(i * 64)..(i * 64 + 64)]))).ToArray();
        return (blob, new("kcu-multipart-v1", ReleaseCodec.Stable, Hash(blob), blob.Length, parts, []));
    }

    /// <summary>Serves each part from the given bytes as a file in the cache and notes its offset.</summary>
    static Func<BlobPart, IProgress<(long, long)>?, CancellationToken, Task<string>> Serve(string cache, byte[] blob, List<long> fetched) => (part, _, _) =>
    {
        fetched.Add(part.Offset);
        var source = Path.Combine(cache, "part" + part.Offset);
        File.WriteAllBytes(source, blob[(int)part.Offset..(int)(part.Offset + part.Bytes)]);
        return Task.FromResult(source);
    };

    [Fact]
    public async Task MultipartManifestVerifiesAndAssemblesTheBlob()
    {
        var (blob, manifest) = Parts();
        // Verification checks the signature against Pem, the channel, and the blob of the release
        // file the manifest claims to build.
        var verified = MultipartCodec.Verify(MultipartCodec.Sign(manifest, Key), Pem, ReleaseCodec.Stable, Whole("a.bin", blob));
        var cache = TempDir(); var fetched = new List<long>();
        Assert.Equal(blob, File.ReadAllBytes(await MultipartAssembler.Assemble(verified, cache, Serve(cache, blob, fetched), null, None)));
        Assert.Equal(new long[] { 0, 64, 128 }, fetched);
    }

    [Fact]
    public async Task AssemblerReusesGoodPartsRefetchesABadOneAndRefusesAWrongPart()
    {
        var (blob, manifest) = Parts();
        var cache = TempDir(); var fetched = new List<long>(); var staging = Path.Combine(cache, manifest.BlobSha256 + ".multipart");
        // Flips one bit at byte 70, inside the second part (64 to 127), of a staging file left
        // from an earlier attempt.
        var staged = blob.ToArray(); staged[70] ^= 1;
        File.WriteAllBytes(staging, staged);
        var path = await MultipartAssembler.Assemble(manifest, cache, Serve(cache, blob, fetched), null, None);
        Assert.Equal(blob, File.ReadAllBytes(path));
        // The first part is kept from staging, while the part holding byte 70 and the one after it
        // are fetched.
        Assert.Equal(new long[] { 64, 128 }, fetched);
        File.Delete(path);
        var wrong = blob.ToArray(); wrong[0] ^= 1;
        // A fetched part whose bytes do not match its hash is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => MultipartAssembler.Assemble(manifest, cache, Serve(cache, wrong, fetched), null, None));
        File.WriteAllBytes(staging, Bytes(193, 2));
        // A 193-byte staging file, longer than the 192-byte blob, is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => MultipartAssembler.Assemble(manifest, cache, Serve(cache, blob, fetched), null, None));
    }

    [Fact]
    public void MultipartRefusesOtherTargetsChannelsKeysGapsAndUnboundMirrors()
    {
        var (blob, manifest) = Parts();
        var signed = MultipartCodec.Sign(manifest, Key); var file = Whole("a.bin", blob);
        Assert.Throws<InvalidDataException>(() => MultipartCodec.Verify(signed, Pem, ReleaseCodec.Stable, Whole("a.bin", Bytes(192, 3))));
        Assert.Throws<InvalidDataException>(() => MultipartCodec.Verify(signed, Pem, ReleaseCodec.Beta, file));
        Assert.Throws<InvalidDataException>(() => MultipartCodec.Verify(MultipartCodec.Sign(manifest, Other), Pem, ReleaseCodec.Stable, file));
        // Dropping the middle part leaves a gap between offsets 64 and 128, so even signing
        // refuses it; a manifest listing a mirror is refused at signing too.
        Assert.Throws<InvalidDataException>(() => MultipartCodec.Sign(manifest with { Parts = [manifest.Parts[0], manifest.Parts[2]] }, Key));
        Assert.Throws<InvalidDataException>(() => MultipartCodec.Sign(manifest with { Mirrors = [Mirror(blob, blob)] }, Key));
    }

    // Transport policy

    [Fact]
    public async Task TransportPolicyVerifiesAndMirrorClientResolvesAFileUrl()
    {
        var blob = Bytes(100, 4); var mirror = Mirror(blob, Package(Hash(blob) + Suffix, blob));
        var signed = TransportCodec.Sign(Policy(mirror), Key);
        Assert.Equal(mirror, Assert.Single(TransportCodec.Verify(signed, Pem, ReleaseCodec.Stable).Mirrors));
        Assert.Equal(new Uri(FileAt + "x"), TransportCodec.FileUrl(FileAt + "x"));
        Assert.Throws<InvalidDataException>(() => TransportCodec.FileUrl("https://evil.example/file/x"));
        // The origin serves a sequence-2 policy and the mirror's metadata under mirrors/ plus the
        // package hash.
        var origin = new Origin { Files = { [O + "transport.json"] = TransportCodec.Sign(Policy(mirror) with { Sequence = 2 }, Key), [O + "mirrors/" + mirror.PackageSha256] = Meta(mirror.PackageSha256, FileAt + "x", 5) } };
        var client = new MirrorClient(new Uri(O), ReleaseCodec.Stable, ReleaseCodec.CurrentTransportFile, Pem, new HttpClient(origin));
        Assert.Equal(mirror, Assert.Single((await client.LoadPolicy(None)).Mirrors));
        Assert.Equal(new Uri(FileAt + "x"), await client.ResolveFileUrl(mirror, None));
        // Once the six-hour cache has lapsed, an older policy than the one held is refused.
        origin.Files[O + "transport.json"] = signed;
        // Sets the private loadedAt field through reflection; renaming that field makes GetField
        // return null and breaks this test.
        typeof(MirrorClient).GetField("loadedAt", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, DateTimeOffset.UtcNow.AddHours(-7));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.LoadPolicy(None));
    }

    [Fact]
    public async Task TransportRefusesForeignKeysChannelsLapsedPoliciesBadMirrorsFileHostsAndMetadata()
    {
        var blob = Bytes(100, 5); var mirror = Mirror(blob, Package(Hash(blob) + Suffix, blob));
        var signed = TransportCodec.Sign(Policy(mirror), Key);
        Assert.Throws<InvalidDataException>(() => TransportCodec.Verify(TransportCodec.Sign(Policy(mirror), Other), Pem, ReleaseCodec.Stable));
        Assert.Throws<InvalidDataException>(() => TransportCodec.Verify(signed, Pem, ReleaseCodec.Beta));
        // The clock argument moves verification two days ahead, past the policy's one-day window.
        Assert.Throws<InvalidDataException>(() => TransportCodec.Verify(signed, Pem, ReleaseCodec.Stable, clock: Now.AddDays(2)));
        // Refused at signing: mode "release", a share URL too short, an extraction code containing
        // a space, an entry not named after the blob, and the same mirror listed twice.
        foreach (var bad in new[] { Policy(mirror) with { Mode = "release" }, Policy(mirror with { ShareUrl = "https://pan.baidu.com/s/short" }),
            Policy(mirror with { ExtractionCode = "no way" }), Policy(mirror with { Entry = "other" }), Policy(mirror, mirror) })
            Assert.Throws<InvalidDataException>(() => TransportCodec.Sign(bad, Key));
        // One subdomain under the file host is accepted; plain http and a deeper subdomain are
        // refused.
        TransportCodec.FileUrl("https://cdn.files.share.example/file/x");
        foreach (var url in new[] { "http://files.share.example/file/x", "https://a.b.files.share.example/file/x" })
            Assert.Throws<InvalidDataException>(() => TransportCodec.FileUrl(url));
        var origin = new Origin();
        var client = new MirrorClient(new Uri(O), ReleaseCodec.Stable, ReleaseCodec.CurrentTransportFile, Pem, new HttpClient(origin));
        // With no transport.json on the origin, loading the policy gives InvalidDataException,
        // while missing metadata surfaces as HttpRequestException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.LoadPolicy(None));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ResolveFileUrl(mirror, None));
        // Refused: metadata carrying the blob's hash instead of the package's, and metadata
        // expiring 20 minutes ahead where 5 is accepted.
        foreach (var meta in new[] { Meta(Hash(blob), FileAt + "x", 5), Meta(mirror.PackageSha256, FileAt + "x", 20) })
        {
            origin.Files[O + "mirrors/" + mirror.PackageSha256] = meta;
            await Assert.ThrowsAsync<InvalidDataException>(() => client.ResolveFileUrl(mirror, None));
        }
    }

    // Share links

    const string Script = "var v='s1gn';var lanosso='';$.ajax({type:'post',url:'/api/download?file=1',data:{'action':'downprocess','sign':v,'kd':1},dataType:'json',success:function(d){show(d.dom+'/file/'+d.url+lanosso);}});";
    /// <summary>
    /// Fills the template's nonce and endpoint slots, giving a page that posts to the chosen
    /// endpoint.
    /// </summary>
    static string Password(string endpoint = "/api/download?file=123") => DownloadLinkExtractor.PasswordTemplate.Replace("'NONCE'", "'n0nce_Z9'").Replace("'ENDPOINT'", $"'{endpoint}'");

    /// <summary>Resolves a share page holding the script, the API answering with the given success value; returns the posts.</summary>
    static async Task<(Uri? Url, List<string> Posted)> Resolve(string script, string? code, string api, int zt)
    {
        var posted = new List<string>();
        // The page holds two scripts, the first unrelated, so the resolver must pick the one that
        // makes the request.
        var provider = new Origin { Files = { [Share] = Encoding.UTF8.GetBytes($"<html><script>var a=1;</script><script>{script}</script></html>"),
            [api] = Encoding.UTF8.GetBytes($"{{\"zt\":{zt},\"dom\":\"https://files.share.example\",\"url\":\"abc\"}}") } };
        // Logs each POST as its URL and form body, then returns null so the table answers.
        provider.Intercept = r => { if (r.Method == HttpMethod.Post) posted.Add(r.RequestUri!.AbsoluteUri + " " + r.Content!.ReadAsStringAsync().Result); return null; };
        using var resolver = new LanzouMirrorResolver(null, provider);
        return (await resolver.Resolve(Shared with { ExtractionCode = code }, None), posted);
    }

    [Fact]
    public async Task ShareResolverPostsThePageFieldsAndReturnsTheFileUrl()
    {
        var (url, posted) = await Resolve(Password(), "code1", Api + "123", 1);
        Assert.Equal(new Uri(FileAt + "abc"), url);
        // The form repeats the page's fields with the nonce as sign, and appends p with the
        // extraction code.
        Assert.Equal(Api + "123 action=downprocess&sign=n0nce_Z9&kd=1&p=code1", Assert.Single(posted));
        (url, posted) = await Resolve(Script, null, Api + "1", 1);
        Assert.Equal(new Uri(FileAt + "abc"), url);
        // Without an extraction code no p field is sent.
        Assert.Equal(Api + "1 action=downprocess&sign=s1gn&kd=1", Assert.Single(posted));
    }

    [Fact]
    public async Task ShareResolverGivesNoUrlForFailedAnswersOrPagesOffTheirForm()
    {
        // A zt of 0 is a failed answer and yields no URL rather than an exception.
        Assert.Null((await Resolve(Script, null, Api + "1", 0)).Url);
        // Refused: a changed kd field, an endpoint on another host, another API path, a non-empty
        // suffix variable, a sign drawn from another variable, and the script appearing twice.
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(Password().Replace("'kd':kdns", "'kd':2"), "code1", Api + "123", 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(Password("https://evil.example/api/download?file=1"), "code1", Api + "1", 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(Password("/api/other?file=1"), "code1", Api + "1", 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(Script.Replace("lanosso=''", "lanosso='x'"), null, Api + "1", 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(Script.Replace("'sign':v", "'sign':w"), null, Api + "1", 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => Resolve(Script + "</script><script>" + Script, null, Api + "1", 1));
    }

    [Fact]
    public void ProviderRulesRefuseBadSetsAndFieldRefusesConflicts()
    {
        var rules = ProviderResolver.Defaults; var route = rules.Apis[0];
        // Validate refuses an empty route list, a duplicate route, duplicate success fields and
        // the GatewayPath "file".
        foreach (var bad in new[] { rules with { Apis = [] }, rules with { Apis = [route, route] }, rules with { SuccessFields = ["zt", "zt"] }, rules with { GatewayPath = "file" } })
            Assert.Throws<InvalidDataException>(() => ProviderResolver.Validate(bad));
        using var json = JsonDocument.Parse("""{"zt":1,"data":{"zt":1,"dom":"a"},"dom":"b","twice":1,"twice":2,"obj":{}}""");
        // "zt" and "data.zt" both hold 1, so the agreeing candidates give "1".
        Assert.Equal("1", ProviderResolver.Field(json.RootElement, ["zt", "data.zt"]));
        // Refused: candidates that disagree ("b" against "a"), a key repeated in the object, an
        // object value and a field found nowhere.
        foreach (var bad in new string[][] { ["dom", "data.dom"], ["twice"], ["obj"], ["none"] })
            Assert.Throws<InvalidDataException>(() => ProviderResolver.Field(json.RootElement, bad));
    }

    // Downloads

    [Fact]
    public async Task ManifestComesFromTheOriginAndFailsWhenMissing()
    {
        using var loader = Loader(new Origin { Files = { [O + "release.json"] = [1, 2, 3] } });
        // Manifest names are resolved against O and returned as raw bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, await loader.Manifest(None, "release.json"));
        await Assert.ThrowsAsync<HttpRequestException>(() => loader.Manifest(None, "other.json"));
    }

    [Fact]
    public async Task BlobComesFromTheOriginAndResumesAPartialFile()
    {
        var blob = Bytes(5000, 6); var resumed = Bytes(5000, 7); var cache = TempDir();
        var origin = new Origin { Files = { [O + Hash(blob) + Suffix] = blob, [O + Hash(resumed) + Suffix] = resumed } };
        using var loader = Loader(origin);
        Assert.Equal(blob, File.ReadAllBytes(await loader.Blob(Whole("a.bin", blob), cache, Pem, null, None)));
        // A 2000-byte partial file makes the next fetch ask for bytes=2000- and append the rest.
        File.WriteAllBytes(Path.Combine(cache, Hash(resumed) + Downloader.PartialSuffix), resumed[..2000]);
        Assert.Equal(resumed, File.ReadAllBytes(await loader.Blob(Whole("b.bin", resumed), cache, Pem, null, None)));
        Assert.Contains(origin.Requests, r => r.Headers.Range?.Ranges.Single().From == 2000);
    }

    [Fact]
    public async Task BlobComesThroughTheMirrorPackageTheSignedPolicyLists()
    {
        var blob = Bytes(3000, 8); var package = Package(Hash(blob) + Suffix, blob); var mirror = Mirror(blob, package);
        foreach (var resolver in new IMirrorResolver?[] { new Fixed(new Uri(FileAt + "pkg")), null })
        {
            var origin = new Origin { Files = { [O + "transport.json"] = TransportCodec.Sign(Policy(mirror), Key), [O + "mirrors/" + mirror.PackageSha256] = Meta(mirror.PackageSha256, FileAt + "pkg", 5) } };
            var provider = new Origin { Files = { [FileAt + "pkg"] = package } };
            using var loader = Loader(origin, provider, resolver);
            // Exactly one provider request fetches the package.
            Assert.Equal(blob, File.ReadAllBytes(await loader.Blob(Whole("a.bin", blob), TempDir(), Pem, null, None)));
            Assert.Single(provider.Requests);
            // With a fixed resolver the mirrors/ metadata is never requested; without one it is
            // read from the origin.
            Assert.Equal(resolver is null, origin.Requests.Any(r => r.RequestUri!.AbsoluteUri.Contains("/mirrors/")));
        }
    }

    [Fact]
    public async Task BlobRefusesBadBytesRestartsIgnoredRangesAndFallsBackOnlyWhenAllowed()
    {
        var blob = Bytes(3000, 9); var file = Whole("a.bin", blob); var url = O + file.BlobSha256 + Suffix; var cache = TempDir();
        using (var loader = Loader(new Origin { Files = { [url] = Bytes(3000, 10) } }))
            await Assert.ThrowsAsync<InvalidDataException>(() => loader.Blob(file, cache, Pem, null, None));
        // Bytes that miss the blob's hash are refused, and no file, partial or finished, is left
        // in the cache.
        Assert.Empty(Directory.GetFiles(cache));
        File.WriteAllBytes(Path.Combine(cache, file.BlobSha256 + Downloader.PartialSuffix), Bytes(1000, 11));
        var whole = new Origin { Intercept = r => r.RequestUri!.AbsoluteUri == url ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(blob) } : null };
        // This origin ignores the Range asked for by the 1000-byte stale partial and answers 200
        // with the whole blob; the loader starts over and gets the right bytes.
        using (var loader = Loader(whole)) Assert.Equal(blob, File.ReadAllBytes(await loader.Blob(file, cache, Pem, null, None)));
        var idle = new Origin();
        using (var loader = Loader(idle)) await loader.Blob(file, cache, Pem, null, None);
        // With the finished blob cached, the next call sends no request.
        Assert.Empty(idle.Requests);
        var mirror = Mirror(blob, Package(file.BlobSha256 + Suffix, blob));
        async Task<string> Through(Uri? address, bool fallback)
        {
            // The origin also holds the blob itself, while the provider's package names its entry
            // "other" instead of the blob file.
            var origin = new Origin { Files = { [O + "transport.json"] = TransportCodec.Sign(Policy(mirror), Key), [url] = blob } };
            using var loader = Loader(origin, new Origin { Files = { [FileAt + "pkg"] = Package("other", blob) } }, new Fixed(address), fallback);
            return await loader.Blob(file, TempDir(), Pem, null, None);
        }
        // A wrong package without fallback fails as bad data.
        await Assert.ThrowsAsync<InvalidDataException>(() => Through(new Uri(FileAt + "pkg"), false));
        // No resolved URL and no fallback fails as an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() => Through(null, false));
        // With fallback allowed, the bad package is passed over and the blob comes from the
        // origin.
        Assert.Equal(blob, File.ReadAllBytes(await Through(new Uri(FileAt + "pkg"), true)));
    }

    // Telemetry

    static DownloadObservation Sample() => new("stable", "transfer", "succeeded", "succeeded", 10, 5, 1);

    [Fact]
    public async Task TelemetryPostsARecordedObservationAndDropsItAfterA201()
    {
        string? body = null;
        // Captures the posted body and answers 201, which drops the record from the queue.
        var origin = new Origin { Intercept = r => { body = r.Content!.ReadAsStringAsync().Result; return new HttpResponseMessage(HttpStatusCode.Created); } };
        using var sink = new DownloadTelemetrySink("1.2.3", origin, TimeSpan.FromMilliseconds(100));
        sink.Record(Sample());
        // Waits until the batch has been posted and nothing remains pending.
        await Until(() => body != null && sink.Pending == 0);
        var batch = JsonSerializer.Deserialize<DownloadMetricBatch>(body!)!;
        Assert.Equal(Sample().Source, Assert.Single(batch.Events).Source);
        Assert.Equal("1.2.3", batch.Events[0].Version);
        Assert.Equal(AppInfo.ReleaseTelemetrySubmitUrl, origin.Requests[0].RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task TelemetryKeepsUnacceptedItemsDropsInvalidSamplesAndCountsOverflow()
    {
        var origin = new Origin();
        using var sink = new DownloadTelemetrySink("1.2.3", origin, TimeSpan.FromMilliseconds(100));
        // An unknown source and a negative byte count are dropped without being queued.
        foreach (var bad in new[] { Sample() with { Source = "nightly" }, Sample() with { Bytes = -1 } }) sink.Record(bad);
        Assert.Equal(0, sink.Pending);
        for (var i = 0; i < 130; i++) sink.Record(Sample() with { Source = i % 2 == 0 ? "exact-target" : "byte-repair" });
        // Of 130 valid records, 128 are kept and the 2 beyond that are counted as dropped.
        Assert.Equal((128, 2L), (sink.Pending, sink.Dropped));
        // This origin has no table entry, so each post gets a 404; after two attempts all 128
        // records are still pending.
        await Until(() => origin.Requests.Count >= 2);
        Assert.Equal(128, sink.Pending);
    }
}
