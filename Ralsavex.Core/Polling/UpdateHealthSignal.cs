/*
 * Immutable marker that pairs a generation fingerprint with optional update and rollback versions.
 */
namespace Ralsavex.Core.Polling;

public sealed record UpdateHealthSignal(Guid Generation, string? UpdatedFrom = null, string? RolledBackFrom = null)
{
    public bool IsEmpty => UpdatedFrom is null && RolledBackFrom is null;
}
