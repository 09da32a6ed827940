using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using static VelteTix.Updates.PackageVerificationPhase;

namespace VelteTix.Updates;

/// <summary>
/// An installer is trusted only when it has the signed feed's exact length and SHA-256, a trusted
/// Authenticode signature that Windows Installer confirms, and win-x64 MSI metadata of its role and version.
/// </summary>
internal static class PackageTrust
{
    /// <summary>
    /// Optional arguments let each step report only what it has; every trace also carries the
    /// package role and the milliseconds since Verify began.
    /// </summary>
    delegate void Reporter(PackageVerificationPhase phase, int? result = null, bool? ok = null, PackageMetadataProperty? property = null);

    internal static void Verify(string path, UpdatePackage package, Action<PackageVerificationTrace> trace)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // The native thread id is read only on Windows, where the kernel32 import exists;
        // elsewhere it is reported as 0.
        Reporter report = (phase, result, ok, property) => trace(new(package.Role, phase, clock.ElapsedMilliseconds,
            Environment.CurrentManagedThreadId, OperatingSystem.IsWindows() ? GetCurrentThreadId() : 0,
            Thread.CurrentThread.GetApartmentState(), result, ok, property));
        // Stays false on any throw, so the VerifyExit trace shows whether every check passed.
        bool verified = false;
        report(VerifyEnter);
        try
        {
            // Held without write or delete sharing: the bytes hashed are the bytes Windows checks next.
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            report(HashEnter);
            // The length check short-circuits, so a file of the wrong size is never hashed. The
            // stream was just opened, so hashing starts at byte 0. Hex case is ignored against the
            // feed value.
            bool matches = file.Length == package.Bytes
                && Convert.ToHexString(SHA256.HashData(file)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase);
            report(HashExit, ok: matches);
            if (!matches) throw new InvalidDataException("The installer does not match the signed length and SHA-256.");
            // The hash check runs before the platform check, so a mismatch is reported the same
            // way on any OS.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Authenticode and MSI checks need Windows.");
            // Identity, then signature, then MSI contents. All three run while the stream above
            // stays open, so the path keeps naming the hashed bytes.
            FileIdentity(file, path, report);
            Authenticode(file, path, report);
            Metadata(path, package, report);
            verified = true;
        }
        finally { report(VerifyExit, ok: verified); }
    }

    /// <summary>The path still names the held file: same volume and index, one link, no reparse point.</summary>
    static void FileIdentity(FileStream file, string path, Reporter report)
    {
        report(FileIdentityEnter);
        using FileStream named = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A second open of the same path, allowed by the read sharing above. The same volume
        // serial and 64-bit file index prove both handles reach one file. Exactly one link means
        // no other name reaches these bytes, and 0x400 is the reparse-point attribute.
        bool same = GetFileInformationByHandle(file.SafeFileHandle, out FileInformation a)
            && GetFileInformationByHandle(named.SafeFileHandle, out FileInformation b)
            && a.Volume == b.Volume && a.IndexHigh == b.IndexHigh && a.IndexLow == b.IndexLow
            && a.Links == 1 && (a.Attributes & 0x400) == 0;
        report(FileIdentityExit, ok: same);
        if (!same) throw new InvalidDataException("The installer path does not name the verified file.");
    }

    /// <summary>WinVerifyTrust on the held handle, a code-signing signer, and msi.dll naming the same signer.</summary>
    static void Authenticode(FileStream file, string path, Reporter report)
    {
        // Both native buffers must outlive the close call in finally, which still reaches them
        // through data.File.
        IntPtr text = Marshal.StringToHGlobalUni(path), info = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), Path = text, File = file.SafeFileHandle.DangerousGetHandle() }, info, false);
        // UI none, whole-chain revocation, file choice, verify with state, chain-excluding-root revocation, no MD2/MD4.
        WinTrustData data = new() { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1, File = info, StateAction = 1, ProvFlags = 0x80 | 0x2000 };
        // The close call below passes this same action value.
        Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        bool opened = false;
        try
        {
            report(WinTrustEnter);
            // A window of -1 asks for verification with no user interaction.
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // Set as soon as the verify call returns, even with a failing result, so the state it
            // opened is always closed with StateAction 2.
            opened = true;
            report(WinTrustExit, result, result == 0);
            if (result != 0) throw new CryptographicException($"The installer's Authenticode signature is not trusted (0x{result:X8}).");

            report(TrustedSignerEnter);
            using X509Certificate2 signer = Signer(data.StateData);
            bool codeSigning = signer.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                .Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "1.3.6.1.5.5.7.3.3"));
            report(TrustedSignerExit, ok: codeSigning);
            if (!codeSigning) throw new CryptographicException("The installer's signer is not a code-signing certificate.");

            report(MsiSignerEnter);
            // Any nonzero result leaves same false, which fails the check below.
            int hr = MsiGetFileSignatureInformation(path, 1, out IntPtr context, IntPtr.Zero, IntPtr.Zero);
            bool same = false;
            if (hr == 0)
            {
                using X509Certificate2 msiSigner = new(context);
                // Released here; from now on only the managed certificate is used.
                CertFreeCertificateContext(context);
                // Byte-for-byte DER equality: msi.dll must report the very certificate
                // WinVerifyTrust trusted.
                same = msiSigner.RawData.AsSpan().SequenceEqual(signer.RawData);
            }
            report(MsiSignerExit, hr, same);
            if (!same) throw new CryptographicException("Windows Installer does not confirm the installer's signer.");
        }
        finally
        {
            if (opened)
            {
                report(WinTrustCloseEnter);
                data.StateAction = 2;
                int closed = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                report(WinTrustCloseExit, closed, closed == 0);
            }
            // Freed only after the close call, never before, since that call still uses them.
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(text);
        }
    }

    static X509Certificate2 Signer(IntPtr state)
    {
        IntPtr provider = WTHelperProvDataFromStateData(state);
        // First signer, then its first certificate; a missing link at any step ends in the same
        // exception.
        IntPtr signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        IntPtr certificate = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
        if (certificate == IntPtr.Zero) throw new CryptographicException("The installer has no Authenticode signer.");
        // pCert follows a 4-byte cbStruct padded to pointer size, so it sits at offset 8 in a
        // 64-bit process.
        return new X509Certificate2(Marshal.ReadIntPtr(certificate, IntPtr.Size)); // CRYPT_PROVIDER_CERT.pCert
    }

    /// <summary>Read-only MSI database: x64 template, then each property; version and upgrade code must be the package's.</summary>
    static void Metadata(string path, UpdatePackage package, Reporter report)
    {
        uint database = 0, summary = 0;
        try
        {
            report(MsiMetadataOpenEnter);
            uint result = MsiOpenDatabase(path, IntPtr.Zero, out database);
            report(MsiMetadataOpenExit, (int)result, result == 0);
            if (result != 0) throw new InvalidDataException($"The installer database did not open ({result}).");

            report(MsiTemplateEnter);
            result = MsiGetSummaryInformation(database, null, 0, out summary);
            // Templates longer than 255 characters return a nonzero result and fail the x64 check.
            uint length = 256;
            StringBuilder template = new((int)length);
            if (result == 0) result = MsiSummaryInfoGetProperty(summary, 7, out _, out _, out _, template, ref length);
            // The platform is the part before the first semicolon: "x64;1033" passes, "Intel;1033"
            // fails.
            bool x64 = result == 0 && template.ToString().Split(';')[0] == "x64";
            report(MsiTemplateExit, (int)result, x64);
            if (!x64) throw new InvalidDataException("The installer is not a win-x64 package.");

            // Braces are added because MSI stores the upgrade code in braced GUID form; case is
            // ignored.
            string upgrade = "{" + UpdatePolicy.RoleUpgradeCode(package.Role) + "}";
            foreach (PackageMetadataProperty property in Enum.GetValues<PackageMetadataProperty>())
            {
                report(MsiPropertyEnter, property: property);
                string? value = Property(database, property.ToString(), out result);
                // ProductCode only needs the braced GUID shape; any property not named here just
                // has to be non-blank.
                bool ok = property switch
                {
                    PackageMetadataProperty.ProductVersion => value == package.Version,
                    PackageMetadataProperty.UpgradeCode => string.Equals(value, upgrade, StringComparison.OrdinalIgnoreCase),
                    PackageMetadataProperty.ProductCode => Guid.TryParseExact(value, "B", out _),
                    _ => !string.IsNullOrWhiteSpace(value),
                };
                report(MsiPropertyExit, (int)result, ok, property);
                if (!ok) throw new InvalidDataException($"The installer's {property} does not belong to {package.Role} {package.Version}.");
            }
        }
        finally
        {
            report(MsiMetadataCloseEnter);
            // Both closes run even if one fails; OR-ing the codes gives nonzero if either failed.
            // The summary handle is closed before its database.
            uint closed = (summary == 0 ? 0 : MsiCloseHandle(summary)) | (database == 0 ? 0 : MsiCloseHandle(database));
            report(MsiMetadataCloseExit, (int)closed, closed == 0);
        }
    }

    static string? Property(uint database, string name, out uint result)
    {
        uint view = 0, record = 0;
        try
        {
            // The name is always an enum member's name here, so it cannot hold a quote.
            result = MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = '" + name + "'", out view);
            if (result == 0) result = MsiViewExecute(view, 0);
            if (result == 0) result = MsiViewFetch(view, out record);
            // A missing row or failed query gives null with that code, and null fails every
            // property rule.
            if (result != 0) return null;
            // Values of 1024 characters or more return a nonzero result and count as absent.
            uint length = 1024;
            StringBuilder value = new((int)length);
            result = MsiRecordGetString(record, 1, value, ref length);
            return result == 0 ? value.ToString() : null;
        }
        finally
        {
            // The record is closed before the view it came from.
            if (record != 0) MsiCloseHandle(record);
            if (view != 0) MsiCloseHandle(view);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustFileInfo { public int Size; public IntPtr Path, File, KnownSubject; }
    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData
    {
        public int Size; public IntPtr PolicyCallbackData, SipClientData; public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File; public int StateAction; public IntPtr StateData, UrlReference; public int ProvFlags, UiContext; public IntPtr SignatureSettings;
    }
    /// <summary>
    /// Pack=4 keeps the FILETIME fields 4-byte aligned: Created at offset 4, not 8, for 52 bytes in
    /// all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct FileInformation { public uint Attributes; public long Created, Accessed, Written; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }

    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInformation information);
    [DllImport("wintrust.dll")] static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);
    [DllImport("wintrust.dll")] static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll")] static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, bool counterSigner, uint counterSignerIndex);
    [DllImport("wintrust.dll")] static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificate);
    [DllImport("crypt32.dll")] static extern bool CertFreeCertificateContext(IntPtr context);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern int MsiGetFileSignatureInformation(string path, uint flags, out IntPtr certificate, IntPtr hash, IntPtr hashLength);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiOpenDatabase(string path, IntPtr persist, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiGetSummaryInformation(uint database, string? path, uint updateCount, out uint summary);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiSummaryInfoGetProperty(uint summary, uint property, out uint type, out int number, out long time, StringBuilder value, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [DllImport("msi.dll")] static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")] static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")] static extern uint MsiCloseHandle(uint handle);
}
