using System.Runtime.CompilerServices;
using DalsaVio.Core;

namespace DalsaVio.Launcher.Services;

/// <summary>
/// Routes the shared library's swallowed exceptions into the launcher log, so
/// real failures stop vanishing from diagnostics.
/// </summary>
internal static class CoreLogging
{
    /// <summary>
    /// Runs when the module loads, before any BestEffort call in this assembly, so no failure is
    /// raised before the handler is attached.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => BestEffort.Failed += (message, e) => AppLog.Warn(message, e);
}
