namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Extracts the machine-data-root setup option before the .NET Host configures
/// its builder. WindowsService() sets its content root before host-builder
/// callbacks run, so the machine-data profile must already be installed by the
/// pre-Host Machine composition. Runtime components still receive the complete
/// argument array to preserve their existing argument contracts.
/// </summary>
internal sealed record MachineDataRootArgument(MachineDataPaths Paths, string[] RemainingArguments)
{
    internal const string OptionName = "--data-root";

    internal static MachineDataRootArgument Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Only the first case-insensitive match is treated as the option; a second occurrence is
        // rejected below.
        var optionIndex = Array.FindIndex(
            args,
            argument => string.Equals(argument, OptionName, StringComparison.OrdinalIgnoreCase));
        if (optionIndex < 0)
        {
            // Without the option, the default paths apply and the arguments pass through
            // unchanged.
            return new MachineDataRootArgument(
                MachineDataPaths.CreateDefault(),
                args);
        }

        // Rejects the option when it is the last argument or appears more than once, including
        // when its value is itself the option name.
        if (optionIndex + 1 >= args.Length ||
            Array.FindIndex(
                args,
                optionIndex + 1,
                argument => string.Equals(argument, OptionName, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            throw new ArgumentException("edge.dataRoot.invalidCommandLine", nameof(args));
        }

        var paths = MachineDataPaths.Create(args[optionIndex + 1]);
        // Drops both the option and its value, so the remaining array is two shorter than the
        // input.
        var remainingArguments = args
            .Where((_, index) => index != optionIndex && index != optionIndex + 1)
            .ToArray();
        return new MachineDataRootArgument(paths, remainingArguments);
    }
}
