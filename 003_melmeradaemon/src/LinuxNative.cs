/*
 * Declares the libc geteuid call, which returns the effective user id.
 */
using System.Runtime.InteropServices;

internal static class LinuxNative
{
    [DllImport("libc")]
    internal static extern uint geteuid();
}
