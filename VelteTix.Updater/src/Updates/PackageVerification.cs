/*
 * Declares shared types for package checks: an enum of paired enter/exit phases, a class holding
 * one base64 string constant, and an enum naming five package metadata properties, with no logic
 * of their own.
 */
using System.Buffers;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelteTix.Updates;

/// <summary>
/// Members come in Enter/Exit pairs, so each phase has both a start marker and an end marker.
/// </summary>
public enum PackageVerificationPhase
{
    VerifyEnter,
    VerifyExit,
    HashEnter,
    HashExit,
    FileIdentityEnter,
    FileIdentityExit,
    WinTrustEnter,
    WinTrustExit,
    TrustedSignerEnter,
    TrustedSignerExit,
    MsiSignerEnter,
    MsiSignerExit,
    WinTrustCloseEnter,
    WinTrustCloseExit,
    MsiMetadataOpenEnter,
    MsiMetadataOpenExit,
    MsiTemplateEnter,
    MsiTemplateExit,
    MsiPropertyEnter,
    MsiPropertyExit,
    MsiMetadataCloseEnter,
    MsiMetadataCloseExit
}

public static class UpdateReleaseKey
{
    /// <summary>
    /// As a const, this base64 text is fixed at compile time and inlined into every assembly that
    /// references it.
    /// </summary>
    public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdoPcT/uSsiZAJXufdWNn9AJnjnguGVOBA1QUr2Ew2gntZEI7Tt8K2cIoT6BWwMI/dSFdQQ40TbVd7tbivdd4Jg==";
}

/// <summary>
/// No member sets a value, so they take 0 through 4 in declaration order.
/// </summary>
public enum PackageMetadataProperty
{
    ProductName,
    Manufacturer,
    ProductVersion,
    UpgradeCode,
    ProductCode
}
