/*
 * Status provider whose answer never changes: always the string not_available.
 */
namespace Prirelix.Edge.Service.Updates;

internal sealed class NotAvailableUpdateStatusProvider : IUpdateStatusProvider
{
    public string GetCurrentState() => "not_available";
}
