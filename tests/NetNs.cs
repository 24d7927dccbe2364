/*
 * Runs a test body on a new thread that first calls unshare with CLONE_NEWNET, so only that thread
 * enters a new network namespace and the caller's thread is untouched.
 */
using System.Runtime.InteropServices;

namespace Melmera.Tests;

/// <summary>Runs a test body on a thread moved into a fresh network namespace of its own.</summary>
internal static class NetNs
{
    private const int CLONE_NEWNET = 0x40000000;

    [DllImport("libc", SetLastError = true)]
    private static extern int unshare(int flags);

    public static void Run(Action body)
    {
        // Any failure, including unshare itself, is captured and rethrown on the caller as an
        // XunitException holding the full exception text.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                if (unshare(CLONE_NEWNET) != 0)
                {
                    throw new InvalidOperationException($"unshare(CLONE_NEWNET) failed: errno {Marshal.GetLastWin32Error()}");
                }

                body();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            throw new Xunit.Sdk.XunitException("Failed inside the test namespace: " + failure);
        }
    }
}
