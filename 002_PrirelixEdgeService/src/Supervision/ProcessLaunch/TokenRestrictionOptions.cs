/*
 * Bit flags for token restriction. None is zero, so the default value requests no option.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    [Flags]
    internal enum TokenRestrictionOptions : uint
    {
        None = 0x0,
        DisableMaximumPrivileges = 0x1,
    }
}
