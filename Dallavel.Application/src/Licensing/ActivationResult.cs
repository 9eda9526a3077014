/*
 * Immutable result of an activation attempt, with optional message and device-transfer details.
 */
namespace Dallavel.Application.Licensing;

public sealed record ActivationResult(
    bool Activated, string? Message = null,
    bool TransferRequired = false, string? CurrentDevice = null);
