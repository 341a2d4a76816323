/*
 * Runs the build-release-payload command. It requires the command name plus exactly four
 * arguments, parses the fourth as a UTC timestamp, and passes the rest with the executing
 * assembly's build metadata to ReleasePayloadBuilder.Build. It returns 0 on success and 1 for
 * wrong arguments or any non-fatal exception.
 */
using System.Globalization;
using System.Reflection;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Service.Releases;

namespace Prirelix.Edge.Service.Hosting;

internal static class ReleasePayloadBuildCommand
{
    internal const string Name = "build-release-payload";

    internal static int Execute(string[] args)
    {
        if (args.Length != 5 || args[0] != Name)
        {
            return 1;
        }

        try
        {
            // Only whole seconds with a literal T and a trailing Z parse. Fractional seconds or an
            // explicit offset throw and end in exit code 1.
            var createdAt = DateTimeOffset.ParseExact(
                    args[4],
                    "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            ReleasePayloadBuilder.Build(
                args[1],
                args[2],
                BuildMetadataReader.Read(Assembly.GetExecutingAssembly()),
                args[3],
                createdAt);
            return 0;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and
            not StackOverflowException)
        {
            return 1;
        }
    }
}
