/*
 * Checks a file's Authenticode signature through the Windows WinVerifyTrust API and reports the
 * outcome as a SignatureResult. Verify confirms the file exists, then calls WinVerifyTrust once to
 * verify and again to close its state. It maps the returned HRESULT to a status and a message, and
 * reads signer details from the embedded certificate only for Valid or Invalid outcomes.
 * VerifyIncludingCatalog runs Verify first and, when that gives no verdict, asks CatalogVerifier
 * whether a Windows security catalog vouches for the file. Verify reports failures as results
 * rather than throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Init-only outcome of one check. Certificate fields that could not be read keep the "-"
/// placeholder, and Detail holds the message shown to the user.
/// </summary>
public sealed class SignatureResult
{
    public SignatureStatus Status { get; init; } = SignatureStatus.Unknown;
    public string Publisher { get; init; } = "-";
    public string Subject { get; init; } = "-";
    public string Issuer { get; init; } = "-";
    public string Algorithm { get; init; } = "-";
    public DateTime? ValidFrom { get; init; }
    public DateTime? ValidTo { get; init; }
    public string Detail { get; init; } = "";
    public bool Blocked { get; init; }
    public bool CatalogSigned { get; init; }
}

public sealed class SignatureService
{
    public SignatureResult VerifyIncludingCatalog(string filePath)
    {
        var result = Verify(filePath);
        // Only Valid or Invalid from the embedded signature is final. Unsigned, Unknown and Error,
        // including a missing file, fall through to the catalog lookup.
        if (result.Status is SignatureStatus.Valid or SignatureStatus.Invalid) return result;

        // A blank path skips the catalog lookup and returns Verify's Unknown result.
        if (string.IsNullOrWhiteSpace(filePath)) return result;
        var cat = CatalogVerifier.Verify(filePath);
        if (cat.Ok)
        {
            // A catalog match replaces the result with one that carries only the signer name, so
            // issuer, algorithm and validity dates stay at their defaults.
            return new SignatureResult
            {
                Status = SignatureStatus.Valid,
                CatalogSigned = true,
                Publisher = cat.Signer,
                Subject = cat.Signer,
                Detail = $"Catalog signed (verified via Windows security catalog: {Path.GetFileName(cat.CatalogFile)})."
            };
        }

        // The catalog lookup failed, so the embedded-signature result is returned unchanged, with
        // its Detail.
        return result;
    }

    public SignatureResult Verify(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new SignatureResult { Status = SignatureStatus.Unknown, Detail = "No path available." };
        }

        try
        {
            // A missing file is reported as Error rather than Unsigned.
            if (!File.Exists(filePath))
            {
                return new SignatureResult { Status = SignatureStatus.Error, Detail = "File not found on disk." };
            }

            int hr = CallWinVerifyTrust(filePath);
            var status = MapResult(hr);
            // For Invalid results the certificate is still read, so a tampered or distrusted file
            // still shows who signed it. If the read fails, the fields fall back to "-".
            var cert = status is SignatureStatus.Valid or SignatureStatus.Invalid
                ? ExtractCertificate(filePath)
                : null;

            // Blocked marks the two codes MapResult names CRYPT_E_SECURITY_SETTINGS and
            // TRUST_E_EXPLICIT_DISTRUST, so callers can tell a policy block from a broken
            // signature even though both map to Invalid.
            return new SignatureResult
            {
                Status = status,
                Blocked = hr == unchecked((int)0x80092026) || hr == unchecked((int)0x800B0111), // security settings / explicitly distrusted
                Publisher = cert?.Publisher ?? "-",
                Subject = cert?.Subject ?? "-",
                Issuer = cert?.Issuer ?? "-",
                Algorithm = cert?.Algorithm ?? "-",
                ValidFrom = cert?.ValidFrom,
                ValidTo = cert?.ValidTo,
                Detail = DescribeResult(hr)
            };
        }
        catch (UnauthorizedAccessException)
        {
            return new SignatureResult { Status = SignatureStatus.Error, Detail = "Access denied reading the file." };
        }
        catch (Exception ex)
        {
            // Any other exception, such as one from the native call or marshalling, becomes an
            // Error whose Detail is the exception message.
            return new SignatureResult { Status = SignatureStatus.Error, Detail = ex.Message };
        }
    }

    /// <summary>
    /// Runs a verify and close pair of WinVerifyTrust calls for one file and returns the HRESULT of
    /// the verify call; the close call's result is ignored. The file-info struct is marshalled into
    /// unmanaged memory because WINTRUST_DATA refers to it by pointer.
    /// </summary>
    private static int CallWinVerifyTrust(string filePath)
    {
        var fileInfo = new NativeMethods.WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the buffer was just allocated and holds no earlier
            // structure to free.
            Marshal.StructureToPtr(fileInfo, pFile, fDeleteOld: false);

            var data = new NativeMethods.WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
                dwUIChoice = NativeMethods.WTD_UI_NONE,
                fdwRevocationChecks = 0,
                dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
                dwProvFlags = 0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL (avoid auto network)
            };

            Guid action = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // With WTD_UI_NONE set in data, the call returns a code instead of prompting the user.
            // Its result is kept before the close call reuses data.
            int result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // release the state data
            data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
            // The same data struct is passed back because the verify call stored its state in it,
            // and the close call needs that state to release it.
            NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result;
        }
        finally
        {
            // The buffer is freed only after the CLOSE call, since WinVerifyTrust reads it through
            // pFile until then; the path string StructureToPtr copied is released with it.
            Marshal.DestroyStructure<NativeMethods.WINTRUST_FILE_INFO>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    /// <summary>
    /// Sorts WinVerifyTrust codes into three groups. No usable signature gives Unsigned, and a
    /// signature failing policy, integrity or chain checks gives Invalid. Anything else gives
    /// Unknown, which lets VerifyIncludingCatalog try a catalog.
    /// </summary>
    private static SignatureStatus MapResult(int hr)
    {
        // 0 = success
        if (hr == 0) return SignatureStatus.Valid;

        // Codes that indicate "not signed"
        const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);

        // Codes that indicate a bad / untrusted signature
        const int CRYPT_E_SECURITY_SETTINGS = unchecked((int)0x80092026);
        const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
        const int TRUST_E_SUBJECT_NOT_TRUSTED = unchecked((int)0x800B0004);
        const int CERT_E_EXPIRED = unchecked((int)0x800B0101);
        const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        const int CERT_E_CHAINING = unchecked((int)0x800B010A);
        const int CERT_E_REVOKED = unchecked((int)0x800B010C);
        const int TRUST_E_EXPLICIT_DISTRUST = unchecked((int)0x800B0111);

        return hr switch
        {
            TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN => SignatureStatus.Unsigned,
            CRYPT_E_SECURITY_SETTINGS or TRUST_E_BAD_DIGEST or TRUST_E_SUBJECT_NOT_TRUSTED or CERT_E_EXPIRED or
                CERT_E_UNTRUSTEDROOT or CERT_E_CHAINING or CERT_E_REVOKED or TRUST_E_EXPLICIT_DISTRUST => SignatureStatus.Invalid,
            _ => SignatureStatus.Unknown
        };
    }

    /// <summary>
    /// Produces the Detail text for the same codes MapResult knows. Any other code is shown as
    /// eight hex digits in two's complement; for example, hr = -1 gives "WinVerifyTrust returned
    /// 0xFFFFFFFF."
    /// </summary>
    private static string DescribeResult(int hr)
    {
        const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
        const int CRYPT_E_SECURITY_SETTINGS = unchecked((int)0x80092026);
        const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
        const int TRUST_E_SUBJECT_NOT_TRUSTED = unchecked((int)0x800B0004);
        const int CERT_E_EXPIRED = unchecked((int)0x800B0101);
        const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        const int CERT_E_CHAINING = unchecked((int)0x800B010A);
        const int CERT_E_REVOKED = unchecked((int)0x800B010C);
        const int TRUST_E_EXPLICIT_DISTRUST = unchecked((int)0x800B0111);

        return hr switch
        {
            0 => "Signature verified successfully.",
            TRUST_E_NOSIGNATURE => "The file is not digitally signed.",
            TRUST_E_SUBJECT_FORM_UNKNOWN => "The file type cannot carry a signature.",
            TRUST_E_PROVIDER_UNKNOWN => "No trust provider recognized the file.",
            TRUST_E_BAD_DIGEST => "The file was modified after signing (bad digest).",
            CERT_E_EXPIRED => "The signing certificate has expired.",
            CERT_E_UNTRUSTEDROOT => "The certificate chain ends in an untrusted root.",
            CERT_E_CHAINING => "The certificate chain could not be built.",
            TRUST_E_EXPLICIT_DISTRUST => "The certificate was explicitly distrusted.",
            CERT_E_REVOKED => "The signing certificate was revoked.",
            TRUST_E_SUBJECT_NOT_TRUSTED => "The signature is present but not trusted.",
            CRYPT_E_SECURITY_SETTINGS => "Blocked by local security settings.",
            _ => $"WinVerifyTrust returned 0x{hr:X8}."
        };
    }

    private sealed record CertInfo(string Publisher, string Subject, string Issuer, string Algorithm,
        DateTime? ValidFrom, DateTime? ValidTo);

    /// <summary>
    /// Returns null on any failure, such as a file with no embedded signature, and Verify then
    /// shows "-" for every certificate field.
    /// </summary>
    private static CertInfo? ExtractCertificate(string filePath)
    {
        try
        {
            // CreateFromSignedFile reads the signer certificate without judging trust. Wrapping it
            // in X509Certificate2 gives access to name parsing, the algorithm and the validity
            // dates, and both objects are disposed on return.
            using var baseCert = X509Certificate.CreateFromSignedFile(filePath);
            using var cert = new X509Certificate2(baseCert);

            // Publisher prefers the subject's simple name and falls back to the full Subject
            // string when that is blank.
            var publisher = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return new CertInfo(
                string.IsNullOrWhiteSpace(publisher) ? cert.Subject : publisher,
                cert.Subject,
                cert.Issuer,
                cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value ?? "-",
                cert.NotBefore,
                cert.NotAfter);
        }
        catch
        {
            return null;
        }
    }
}
