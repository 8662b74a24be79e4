namespace AdSwitchCleaner.Core.Services
{
    /// <summary>
    /// Runtime/license gate consulted to decide whether write, uninstall, or proof
    /// operations are allowed.
    /// </summary>
    public interface ILicenseGate
    {
        /// <summary>
        /// Returns true when the current principal holds a license permitting
        /// write/uninstall/proof operations.
        /// </summary>
        bool IsActivated { get; }
    }
}
