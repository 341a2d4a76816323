/*
 * Bit flags for suspended process creation, combined with bitwise OR. For example, Suspended |
 * NoWindow is 0x4 | 0x08000000 = 0x08000004.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    [Flags]
    internal enum SuspendedProcessCreationOptions : uint
    {
        None = 0x0,
        Suspended = 0x4,
        NewProcessGroup = 0x200,
        UnicodeEnvironment = 0x400,
        ExtendedStartupInfoPresent = 0x80000,
        NoWindow = 0x08000000,
    }
}
