using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telbevan.Core;

/// <summary>
/// Stored keys are fixed by JsonPropertyName, so renaming a property here does not change what
/// older settings files are read as.
/// </summary>
public sealed class AppSettings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    [JsonPropertyName("end_marks")] public bool EndMarks { get; set; }
    [JsonPropertyName("start_at_login")] public bool StartAtLogin { get; set; }
    [JsonPropertyName("trigger_vk")]
    public int TriggerVk { get; set; } = TriggerSpec.RightCtrl.Vk;

    // How the trigger is triggered. A string, not a bool, so a future third
    // mode is an addition and never the reinterpretation of a stored value.
    [JsonPropertyName("trigger_mode")]
    public string TriggerModeRaw { get; set; } = "tap";

    // Words the fixer must leave alone, matched whole word, ignoring case. The
    // user adds names, jargon and deliberate shortenings here, because a
    // general spelling model cannot be trusted not to "fix" any of them. A
    // missing list is taken as empty.
    [JsonPropertyName("keep_words")]
    public List<string> KeepWords { get; set; } = new();

    [JsonPropertyName("show_status")] public bool ShowStatus { get; set; } = true;
    [JsonPropertyName("onboarding_step")] public string OnboardingStep { get; set; }
    [JsonPropertyName("onboarded")] public bool Onboarded { get; set; }
    [JsonPropertyName("paused")] public bool Paused { get; set; }

    // What actually fires. A value this build does not know, whichever mode it
    // carries, falls back to Right CTRL, which always works.
    [JsonIgnore]
    public TriggerSpec Trigger
    {
        get
        {
            // Only the exact, case-sensitive string "press" selects Press. Null, "Press" or any
            // unknown mode reads as Tap.
            var mode = TriggerModeRaw == "press" ? TriggerMode.Press : TriggerMode.Tap;
            // Tap needs a modifier key and Press needs a key the recorder accepts. For example, a
            // letter key stored with "tap" yields Right CTRL, not the letter.
            return (mode == TriggerMode.Tap ? Vk.IsModifier(TriggerVk) : TriggerRecorder.IsPressKey(TriggerVk))
                ? new TriggerSpec(TriggerVk, mode)
                : TriggerSpec.RightCtrl;
        }
        // Both fields are stored as given. An invalid pair set here still reads back as Right CTRL
        // through the getter.
        set { TriggerVk = value.Vk; TriggerModeRaw = value.Mode == TriggerMode.Press ? "press" : "tap"; }
    }

    public static AppSettings Load(string path) => Load(path, out _);

    // Reads the settings, tolerating their absence: a missing file is first run.
    // Anything the file cannot be turned into is corrupt, and is set aside under a
    // unique name so the next save starts from defaults rather than failing on a
    // move onto a name that already exists. A file we could not move aside is
    // never counted on to be overwritten.
    public static AppSettings Load(string path, out string notice)
    {
        notice = null;
        string text;
        try { text = File.ReadAllText(path); }
        catch (FileNotFoundException) { return new AppSettings(); }
        catch (DirectoryNotFoundException) { return new AppSettings(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { text = null; }

        try
        {
            // A file holding the JSON literal null deserializes to null and also goes to
            // quarantine.
            var loaded = text == null ? null : JsonSerializer.Deserialize<AppSettings>(text);
            if (loaded != null)
            {
                // An explicit "keep_words": null overrides the initializer, so it is replaced here
                // for callers that enumerate the list.
                loaded.KeepWords ??= new List<string>();
                return loaded; // a bad trigger name already falls back to the default
            }
        }
        catch (JsonException)
        {
            // Fall through to quarantine: a bad file must not survive to be
            // indistinguishable from this session's own settings.
        }

        // A unique name per corruption, so a second corruption's File.Move
        // cannot collide with the first one's copy.
        var aside = Path.Combine(Path.GetDirectoryName(path)!, $"settings.corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
        try
        {
            // File.Move without overwrite throws if the target exists, which the unique name rules
            // out.
            File.Move(path, aside);
            notice = "Telbevan's settings could not be read. Kept as " + Path.GetFileName(aside) + ", using defaults.";
            return new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Could not be set aside, so it would drive the next session again.
            // Start from defaults, and never write over it.
            notice = "Telbevan's settings could not be read or set aside. Using defaults, nothing will be saved.";
            // init-only, so nothing later in the session can lift the block.
            return new AppSettings { SaveBlocked = true };
        }
    }

    // Defaults held because the saved copy could not be read. They have never been
    // written anywhere this run, so they must not be written now: a later save
    // would turn one bad read into one wrong reading forever.
    [JsonIgnore]
    public bool SaveBlocked { get; init; }

    // Written to a temporary file first, then moved over the old one.
    public void Save(string path)
    {
        // Silently a no-op, so callers cannot tell a blocked save from a written one.
        if (SaveBlocked) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // A failure while writing the temporary file leaves the previous settings file untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
