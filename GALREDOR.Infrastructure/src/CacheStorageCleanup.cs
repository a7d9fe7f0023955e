/*
 * Counters for the files removed, bytes freed and files kept by a cleanup.
 */
namespace GALREDOR.Infrastructure;

public sealed class CacheStorageCleanup
{
  public int RemovedFiles { get; set; }
  public long RemovedBytes { get; set; }
  public int PreservedFiles { get; set; }
}
