using System.Threading;

namespace VelteTix.Updates;

/// <summary>
/// One bounded diagnostic sample for a package verification path.
/// </summary>
public sealed record PackageVerificationTrace(
    string Role,
    PackageVerificationPhase Phase,
    long ElapsedMilliseconds,
    int ManagedThreadId,
    uint NativeThreadId,
    ApartmentState Apartment,
    int? NativeResult = null,
    bool? Succeeded = null,
    PackageMetadataProperty? MetadataProperty = null);
