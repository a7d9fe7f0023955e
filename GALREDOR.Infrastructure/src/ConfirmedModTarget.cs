/*
 * Accepts a requested path only when exactly one registered target matches it, ignoring case, and
 * that target is an installation or Saved Games folder that is still available. The ancestor pins
 * are held until Dispose. The directory identity is read through a short-lived pin.
 */
using System.Text.Json;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;

internal sealed class ConfirmedModTarget : IDisposable
{
  public string Path { get; }
  public DcsPathKind Kind { get; }
  public string Identity { get; }
  private readonly IDisposable pins;
  public ConfirmedModTarget(StateStore registry, string requestedPath)
  {
    Path = ModOverlayTransactions.NormalizeRoot(requestedPath);
    var proof = registry.GetTargets(true).SingleOrDefault(t => ModOverlayTransactions.NormalizeRoot(t.Path).Equals(Path, StringComparison.OrdinalIgnoreCase))
      ?? throw new IOException("Mod target is not explicitly managed");
    Kind = proof.Kind;
    if (Kind != DcsPathKind.Installation && Kind != DcsPathKind.SavedGames) throw new IOException("Unknown mod target kind");
    // The pins are taken before the availability check, so the catch below must release them on
    // every failure.
    pins = NativeFiles.PinAncestors(Path, false);
    try
    {
      if (!proof.IsAvailable) throw new IOException("Confirmed mod target is no longer plausible");
      using var pin = new DirectoryPin(Path, false, false);
      Identity = pin.Identity;
    }
    catch { pins.Dispose(); throw; }
  }
  public void Dispose() => pins.Dispose();
}
