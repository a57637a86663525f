using System;

namespace Telbevan.Core;

// What the user may be told when their login preference does not take effect.
// The registry change is tried first; the setting is only saved once it worked.
public static class LoginChange
{
    public const string OnFailed = "Couldn't set Telbevan to start with Windows, so it stays off.";

    public const string OffFailed =
        "Couldn't turn off starting with Windows. You can remove Telbevan under Settings, Apps, Startup.";

    // Returns the message to show, or null when the change succeeded.
    public static string Apply(bool on, Action<bool> registry, AppSettings current, Action<AppSettings> save)
    {
        // Any exception from the registry call counts as failure, and the setting stays as it was.
        try { registry(on); }
        catch (Exception) { return on ? OnFailed : OffFailed; }

        // Set only after the registry change, so a saved value never claims an effect that did not
        // happen.
        current.StartAtLogin = on;
        save(current);        // only the success path saves what the control shows
        return null;
    }
}
