using System.Text;

namespace Telbevan.Core;

/// The key envelope in a file under the user's settings folder. The protect step is
/// injected (Windows: DPAPI with per-user scope, a different user or machine cannot read
/// it) so this stays platform-neutral and testable with a reversible stand-in.
public sealed class FileKeyStore : IKeyStore
{
    private readonly string path;
    private readonly Func<byte[], byte[]> protect, unprotect;

    /// <param name="path">The envelope file; its directory must already exist.</param>
    /// <param name="protect">Wraps key bytes (Windows: DPAPI CurrentUser).</param>
    /// <param name="unprotect">Unwraps; throws for an unprotectable file.</param>
    public FileKeyStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        this.path = path;
        this.protect = protect;
        this.unprotect = unprotect;
    }

    public string? Load()
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        return Encoding.UTF8.GetString(unprotect(bytes));
    }

    public void Save(string key)
    {
        // Write-then-move so a crash mid-write never leaves a truncated envelope.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, protect(Encoding.UTF8.GetBytes(key)));
        File.Move(tmp, path, overwrite: true);
    }
}
