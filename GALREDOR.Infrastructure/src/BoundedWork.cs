/*
 * Runs an async action over a sequence with one to four concurrent workers that share one
 * enumerator under a lock. The first worker whose action throws cancels a linked token, so the
 * other workers stop before taking their next item.
 */
namespace GALREDOR.Infrastructure;

public static class BoundedWork
{
  public static async Task RunAsync<T>(
    IEnumerable<T> items,
    int workers,
    Func<T, CancellationToken, Task> action,
    CancellationToken ct)
  {
    if (workers < 1 || workers > 4) throw new ArgumentOutOfRangeException(nameof(workers));
    using var stopped = CancellationTokenSource.CreateLinkedTokenSource(ct);
    using var iterator = items.GetEnumerator();
    var gate = new object();
    await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(async () =>
    {
      try
      {
        while (true)
        {
          T item;
          lock (gate)
          {
            // The check sits inside the lock so that after a failure no worker advances the shared
            // enumerator again.
            stopped.Token.ThrowIfCancellationRequested();
            if (!iterator.MoveNext()) return;
            item = iterator.Current;
          }
          await action(item, stopped.Token).ConfigureAwait(false);
        }
      }
      catch
      {
        stopped.Cancel();
        throw;
      }
    }))).ConfigureAwait(false);
  }
}
