/*
 * Holds one key in memory: Save overwrites what Load returns.
 */
namespace Telbevan.Core;

public sealed class MemoryKeyStore(string? key = null) : IKeyStore
{
  string? key = key;
  public string? Load() => key;
  public void Save(string k) => key = k;
}
