/*
 * Exception for a failed install, with a flag saying whether a repair may recover it.
 */
namespace Dralevex.Launcher.Core.Install;


public sealed class InstallException : Exception
{
    public bool CanRepair { get; }
    public InstallException(string message, bool canRepair = false) : base(message) => CanRepair = canRepair;
}
