/*
 * Tests that AppSettings survives a trip through a JSON file and falls back to its defaults when
 * the file is missing, corrupt or partly invalid. Each test works inside its own TempDir, which
 * the using declaration disposes when the test ends. Load is called with and without the out
 * notice, and the notice carries text only when something needed the user's attention.
 */
using Telbevan.Core;

namespace Telbevan.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void A_missing_file_gives_defaults()
    {
        using var dir = new TempDir();
        // A missing file is a normal first run, so the notice stays null.
        var s = AppSettings.Load(dir.File("settings.json"), out var notice);

        Assert.Null(notice);
        Assert.Equal(TriggerSpec.RightCtrl, s.Trigger);
        Assert.True(s.ShowStatus);
        Assert.False(s.Onboarded);
        Assert.Empty(s.KeepWords);
    }

    [Fact]
    public void Save_then_load_keeps_keep_words_and_the_trigger()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        // The collection initializer without new calls Add on the list KeepWords already holds, so
        // a fresh AppSettings must start with a non-null list.
        var s = new AppSettings { KeepWords = { "Telbevan", "Selnomex" }, Onboarded = true };
        s.Trigger = new TriggerSpec(Vk.F13, TriggerMode.Press);
        s.Save(path);

        var back = AppSettings.Load(path);
        Assert.Equal(["Telbevan", "Selnomex"], back.KeepWords);
        Assert.Equal(new TriggerSpec(Vk.F13, TriggerMode.Press), back.Trigger);
        Assert.True(back.Onboarded);
        // Checks the raw file as well: the mode is written as a lowercase string under a
        // snake_case key.
        Assert.Contains("\"trigger_mode\": \"press\"", File.ReadAllText(path));
    }

    [Fact]
    public void A_corrupt_file_is_set_aside_with_a_notice()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        File.WriteAllText(path, "{ not json");

        var s = AppSettings.Load(path, out var notice);

        // The bad file has been moved out of the way, so later saves are not blocked.
        Assert.False(s.SaveBlocked);
        Assert.Equal(TriggerSpec.RightCtrl, s.Trigger);
        Assert.False(File.Exists(path));
        // Exactly one sibling named settings.corrupt-*.json holds the original bytes unchanged,
        // and the notice names that file.
        var aside = Assert.Single(Directory.GetFiles(dir.Path, "settings.corrupt-*.json"));
        Assert.Equal("{ not json", File.ReadAllText(aside));
        Assert.Contains(Path.GetFileName(aside), notice);
    }

    /// <summary>
    /// The third case differs from the saved form only in the capital letter of its mode, and in
    /// every case the whole trigger falls back rather than keeping either half.
    /// </summary>
    [Theory]
    [InlineData("""{"trigger_vk": 65, "trigger_mode": "tap"}""")]
    [InlineData("""{"trigger_vk": 164, "trigger_mode": "press"}""")]
    [InlineData("""{"trigger_vk": 124, "trigger_mode": "Press"}""")]
    public void An_unknown_trigger_reads_as_right_Ctrl(string json)
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        File.WriteAllText(path, json);

        Assert.Equal(TriggerSpec.RightCtrl, AppSettings.Load(path).Trigger);
    }

    [Fact]
    public void A_null_keep_list_reads_as_empty()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        // An explicit null list reads as empty, and the other field in the same file still
        // applies.
        File.WriteAllText(path, """{"keep_words": null, "show_status": false}""");

        var s = AppSettings.Load(path);
        Assert.Empty(s.KeepWords);
        Assert.False(s.ShowStatus);
    }
}
