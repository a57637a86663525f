/*
 * Tests HttpFixClient against FakeApi. It covers device registration and use of the key store, how
 * HTTP statuses and error codes map to FixErrorKind, how transport failures are typed, and which
 * JSON fields BuildBody writes.
 */
using System.Text.Json.Nodes;
using Telbevan.Core;

namespace Telbevan.Core.Tests;

public class HttpFixClientTests
{
    readonly FakeApi api = new();

    /// <summary>
    /// Every client points at the same fake and always asks for the Light level. A test can shorten
    /// the timeout or capture the key-not-saved notice.
    /// </summary>
    HttpFixClient Client(IKeyStore keys, TimeSpan? timeout = null, Action<string>? onKeyNotSaved = null) =>
        new(new Uri("https://api.example.com/"), keys, () => FixLevel.Light, api, timeout, onKeyNotSaved: onKeyNotSaved);

    [Fact]
    public async Task It_registers_once_and_saves_the_key()
    {
        var keys = new MemoryKeyStore();
        var client = Client(keys);

        // Two fixes started together, plus a later one, must still cause only one registration, so
        // concurrent first requests share it.
        await Task.WhenAll(client.FixAsync("teh cat", []), client.FixAsync("teh dog", []));
        await client.FixAsync("teh bird", []);

        Assert.Equal(1, api.Count("/v1/devices"));
        Assert.Equal("dev-1", keys.Load());
        Assert.All(api.Calls.Where(c => c.Path == "/v1/fix"), c => Assert.Equal("Bearer dev-1", c.Auth));
    }

    [Fact]
    public async Task A_stored_key_is_used_as_it_is()
    {
        var result = await Client(new MemoryKeyStore("stored-key")).FixAsync("teh cat", []);

        Assert.Equal("the cat", result.Fixed);
        // Usage comes straight from the fake's answer: 3 of 100, plan free.
        Assert.Equal(new Usage(3, 100, "free"), result.Usage);
        Assert.Equal(0, api.Count("/v1/devices"));
        Assert.Equal("Bearer stored-key", api.Calls.Single().Auth);
    }

    [Fact]
    public async Task An_empty_or_unreadable_stored_key_is_KeyStoreUnreadable_and_never_re_registers()
    {
        var empty = await Assert.ThrowsAsync<FixException>(() => Client(new MemoryKeyStore("")).FixAsync("teh cat", []));
        Assert.Equal(FixErrorKind.KeyStoreUnreadable, empty.Kind);

        using var dir = new TempDir();
        File.WriteAllText(dir.File("device.key"), "garbled");
        // The second transform throws, so reading the stored file fails. As with an empty stored
        // value, this must stop before any request rather than register a new device.
        var broken = new FileKeyStore(dir.File("device.key"), b => b, _ => throw new InvalidDataException());
        var unreadable = await Assert.ThrowsAsync<FixException>(() => Client(broken).FixAsync("teh cat", []));
        Assert.Equal(FixErrorKind.KeyStoreUnreadable, unreadable.Kind);
        Assert.Empty(api.Calls);
    }

    [Fact]
    public async Task A_key_that_cannot_be_saved_still_works_and_the_user_is_told()
    {
        var told = new List<string>();
        // The key file sits in a folder that does not exist, so saving fails, while the fix still
        // goes through with the key it registered.
        var keys = new FileKeyStore(Path.Combine(Path.GetTempPath(), "no-such-dir-" + Guid.NewGuid(), "device.key"), b => b, b => b);

        var result = await Client(keys, onKeyNotSaved: told.Add).FixAsync("teh cat", []);

        Assert.Equal("the cat", result.Fixed);
        Assert.Contains("starts as a new device", Assert.Single(told));
    }

    /// <summary>
    /// 429 and 400 split on the error code. 413 counts as a bad request, and 503 becomes Capacity
    /// or Server depending on the code.
    /// </summary>
    [Theory]
    [InlineData(401, null, FixErrorKind.Unauthorized)]
    [InlineData(402, null, FixErrorKind.LimitReached)]
    [InlineData(429, "daily_cap", FixErrorKind.DailyCap)]
    [InlineData(429, null, FixErrorKind.RateLimited)]
    [InlineData(400, "too_long", FixErrorKind.TooLong)]
    [InlineData(400, "bad", FixErrorKind.BadRequest)]
    [InlineData(413, null, FixErrorKind.BadRequest)]
    [InlineData(502, null, FixErrorKind.Upstream)]
    [InlineData(503, "capacity", FixErrorKind.Capacity)]
    [InlineData(503, null, FixErrorKind.Server)]
    public void MapError_follows_the_error_contract(int status, string? code, FixErrorKind kind)
    {
        var e = HttpFixClient.MapError(status, code);
        Assert.Equal((kind, status, code), (e.Kind, e.Status, e.Code));
    }

    [Fact]
    public async Task Transport_failures_are_typed()
    {
        api.Fix = _ => throw new HttpRequestException("down");
        var network = await Assert.ThrowsAsync<FixException>(() => Client(new MemoryKeyStore("k")).FixAsync("a b", []));
        Assert.Equal(FixErrorKind.Network, network.Kind);

        // A Fix that never finishes is ended by the 50 ms timeout, which reaches the fake through
        // WaitAsync.
        api.Fix = async _ => { await Task.Delay(Timeout.Infinite); return null!; };
        var slow = await Assert.ThrowsAsync<FixException>(
            () => Client(new MemoryKeyStore("k"), TimeSpan.FromMilliseconds(50)).FixAsync("a b", []));
        Assert.Equal(FixErrorKind.Timeout, slow.Kind);

        // A 200 answer without a fixed field fails decoding.
        api.Fix = _ => Task.FromResult(FakeApi.Json(200, """{"lang":"en"}"""));
        var decoding = await Assert.ThrowsAsync<FixException>(() => Client(new MemoryKeyStore("k")).FixAsync("a b", []));
        Assert.Equal(FixErrorKind.Decoding, decoding.Kind);
    }

    [Fact]
    public void BuildBody_writes_the_fields_the_api_reads()
    {
        var full = JsonNode.Parse(HttpFixClient.BuildBody("teh", ["Telbevan"], FixLevel.More, endMarks: true, pass: 2))!;
        Assert.Equal("teh", (string)full["text"]!);
        Assert.Equal("auto", (string)full["lang"]!);
        Assert.Equal("Telbevan", (string)full["keep"]![0]!);
        Assert.Equal("more", (string)full["level"]!);
        Assert.Equal("keep", (string)full["style"]!);
        Assert.True((bool)full["endMarks"]!);
        Assert.Equal(2, (int)full["pass"]!);

        // With no keep words, the Medium level and pass 4, the keep, level and pass fields are all
        // left out. endMarks is written as false when not asked for.
        var lean = JsonNode.Parse(HttpFixClient.BuildBody("teh", [], FixLevel.Medium, pass: 4))!.AsObject();
        Assert.False(lean.ContainsKey("keep"));
        Assert.False(lean.ContainsKey("level"));
        Assert.False(lean.ContainsKey("pass"));
        Assert.False((bool)lean["endMarks"]!);
    }
}
