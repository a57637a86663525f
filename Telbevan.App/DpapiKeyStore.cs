using System.IO;
using System.Security.Cryptography;
using Telbevan.Core;

namespace Telbevan.App;

/// <summary>
/// The device key's store: a FileKeyStore on Paths.Key whose protect step is DPAPI with
/// CurrentUser scope, so another user or another PC cannot read the key.
/// </summary>
internal static class DpapiKeyStore
{
    public static FileKeyStore Create()
    {
        // FileKeyStore wants its folder to exist already.
        Directory.CreateDirectory(Paths.Dir);
        return new FileKeyStore(Paths.Key,
            bytes => ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser),
            bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
    }
}
