using System;
using System.Diagnostics;
using System.IO;

namespace DalsaVio.Core;

/// <summary>
/// Runs clean-up work whose failure must not stop the caller. Nothing is thrown on; every failure
/// is reported through <see cref="Failed"/> so the host can log it.
/// </summary>
public static class BestEffort
{
    /// <summary>
    /// Raised with a message such as "Could not close the hero pack" and the exception that was
    /// swallowed.
    /// </summary>
    public static event Action<string, Exception>? Failed;

    /// <param name="what">What the action does, phrased to follow "Could not", e.g. "close the hero pack".</param>
    public static void Run(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Report(what, ex);
        }
    }

    /// <summary>Deletes a folder and everything in it.</summary>
    public static void DeleteDirectory(string path)
        => Run(() => Directory.Delete(path, recursive: true), $"delete the folder {path}");

    /// <summary>
    /// Kills the process together with its child processes. A process that has already exited is
    /// not a failure.
    /// </summary>
    public static void KillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            // It may have exited between the check and the kill.
            if (!HasExited(process))
            {
                Report("stop a process and its children", ex);
            }
        }
    }

    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static void Report(string what, Exception ex) => Failed?.Invoke("Could not " + what, ex);
}
