// Stand-in for the current Windows account (System.Security.Principal), compiled into the Core
// only on non-Windows builds: the current Unix user, with the SID S-1-22-1-<uid> and
// administrator rights when the uid is 0. Only the members the Core calls.
using System.Runtime.InteropServices;

namespace System.Security.Principal;

internal sealed class WindowsIdentity : IDisposable
{
    public SecurityIdentifier? User { get; } = new("S-1-22-1-" + NativeUser.getuid());

    public string Name { get; } = Environment.UserDomainName + "\\" + Environment.UserName;

    public static WindowsIdentity GetCurrent() => new();

    public void Dispose()
    {
    }
}

internal sealed class SecurityIdentifier(string value)
{
    public string Value { get; } = value;
}

internal sealed class WindowsPrincipal
{
    /// <summary>
    /// The stand-in knows one account, the current user, which every identity names.
    /// </summary>
    public WindowsPrincipal(WindowsIdentity identity)
    {
    }

    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && NativeUser.getuid() == 0;
}

internal static class NativeUser
{
    [DllImport("libc")]
    internal static extern uint getuid();
}
