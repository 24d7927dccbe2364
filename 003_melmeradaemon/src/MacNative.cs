/*
 * Declares geteuid from libSystem, returning the effective user id on macOS.
 */
using System.Runtime.InteropServices;

internal static class MacNative
{
    [DllImport("libSystem")]
    internal static extern uint geteuid();
}
