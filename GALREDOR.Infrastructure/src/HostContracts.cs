/*
 * Declares host abstractions: autostart command and preference storage, a session variant that
 * also reads the preference back, a disposable game guard, and Windows installation registry
 * reading and synchronization.
 */
namespace GALREDOR.Infrastructure;

public interface IAutostartStore { string ReadCommand(); void WriteCommand(string value); void WritePreference(bool enabled); }
public interface ISessionAutostartStore : IAutostartStore { bool? ReadPreference(); }
public interface IGameGuard { IDisposable Acquire(); }
public interface IWindowsInstallationRegistry { WindowsInstallationValues Read(); void Synchronize(WindowsInstallationValues expected, string installationId, Version activeVersion); }
