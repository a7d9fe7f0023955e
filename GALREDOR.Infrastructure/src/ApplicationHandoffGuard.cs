/*
 * Acquire checks for running processes with the listed application name and throws
 * ApplicationProcessRunningException if any is found. Otherwise it returns an empty handle group,
 * so disposing the result releases nothing.
 */
using System.Diagnostics;
using GALREDOR.Core;

namespace GALREDOR.Infrastructure;

public sealed class ApplicationHandoffGuard : IGameGuard
{
    public IDisposable Acquire()
    {
        foreach (string applicationId in new[] { "FightAnalysis" })
        {
            Process[] running = Process.GetProcessesByName(applicationId);
            try
            {
                if (running.Length > 0)
                {
                    throw new ApplicationProcessRunningException(applicationId);
                }
            }
            finally
            {
                // The Process objects are disposed even when the exception is thrown.
                foreach (Process process in running)
                {
                    process.Dispose();
                }
            }
        }

        return new HandleGroup(new List<IDisposable>());
    }
}
