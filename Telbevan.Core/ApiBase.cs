namespace Telbevan.Core;

/// The one API base URL the client may talk to. Settings makes the server overridable,
/// and the device key is sent as the bearer on every request, so a typo or a pasted
/// junk string must not be able to point those requests (and the key) at an arbitrary
/// host.
public static class ApiBase
{
    /// The base to use for a raw setting, or null for anything that isn't a
    /// clean server origin. Only `https://host/` is accepted: userinfo could
    /// masquerade as the host to anyone who logs the URL, and a non-default
    /// port, a path, a query or a fragment would let the client talk somewhere
    /// the server never announced.
    public static Uri? Validate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != "https" || !uri.Host.Trim('.').Contains('.')) return null;
        if (uri.UserInfo.Length > 0 || !uri.IsDefaultPort) return null;
        if (uri.AbsolutePath is not (null or "/" or "")) return null;
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0) return null;
        // The old worker host is a second observable endpoint for the same
        // rate/usage limits, so a leftover setting pointing there is refused
        // rather than accepted.
        if (uri.Host == "legacy-api.example") return null;
        return new Uri("https://" + uri.Host + "/");
    }
}
