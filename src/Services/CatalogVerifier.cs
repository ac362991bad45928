/*
 * Checks whether a file is listed in an installed, signed Windows catalog and reports that
 * catalog's path and signer. Verify tries SHA256 and then SHA1. For each, TryVerify opens a
 * catalog-admin context, hashes the open file, and looks the hash up in the catalog database. It
 * then passes the catalog path, a hex member tag, the file handle and an unmanaged copy of the
 * hash to VerifyCatalogTrust, which runs WinVerifyTrust in catalog mode. ReadCatalogSigner runs
 * only after trust succeeds, and every native handle and buffer is acquired and released within a
 * single TryVerify call.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Windows 驱动包使用 Catalog（.cat）对文件做哈希签名，Authenticode 的 WinVerifyTrust
/// 对这类驱动经常报 InvalidProvider/BadDigest。
///
/// WinVerifyTrust + WINTRUST_CATALOG_INFO 是另一条路径：
///   CryptCATAdminEnumCatalogFromHash(文件哈希) → 找到包住该文件的 Catalog；
///   WinVerifyTrust(catalog) → 用 Catalog 的签名链校验。
/// 与 DISM /Get-Drivers 报的 Catalog File / Signer 是同一条证据链。
/// </summary>
public static class CatalogVerifier
{
    /// <summary>
    /// 读取文件的 Catalog 成员校验结果（DISM /Get-Drivers 的 Catalog File 列）
    /// </summary>
    public sealed record CatalogResult(bool Ok, string CatalogFile, string Signer);

    /// <summary>
    /// WinTrust flag values: catalog union choice, no UI, no revocation check, a verify/close state
    /// pair, and cache-only retrieval so the check fetches nothing over the network.
    /// </summary>
    private const uint WTD_CHOICE_CATALOG = 0x2;
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    private static readonly Guid DriverActionVerify =
        new("F750E6C3-38EE-11d1-85E5-00C04FC295EE");

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(
        out IntPtr phCatAdmin,
        in Guid pgSubsystem,
        [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm,
        IntPtr pStrongHashPolicy,
        uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(
        IntPtr hCatAdmin,
        IntPtr hFile,
        ref uint pcbHash,
        byte[] pbHash,
        uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(
        IntPtr hCatAdmin,
        byte[] pbHash,
        uint cbHash,
        uint dwFlags,
        ref IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(
        IntPtr hCatInfo,
        ref CATALOG_INFO psCatInfo,
        uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(
        IntPtr hCatAdmin,
        IntPtr hCatInfo,
        uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(
        IntPtr hCatAdmin,
        uint dwFlags);

    /// <summary>
    /// Copied field by field into native memory and read by WinVerifyTrust, so the sequential
    /// layout and Unicode strings must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    /// <summary>
    /// Returns the first algorithm that succeeds; if both fail, the result has an empty catalog
    /// even when a catalog was found but its trust check failed.
    /// </summary>
    public static CatalogResult Verify(string filePath)
    {
        // Blank or missing paths fail without any native call; "-" is the signer placeholder used
        // for every failure.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return new CatalogResult(false, "", "-");
        }

        // 按 SHA256 → SHA1 依次尝试计算文件哈希并查 Catalog 数据库
        foreach (var alg in new[] { "SHA256", "SHA1" })
        {
            var r = TryVerify(filePath, alg);
            if (r.Ok) return r;
        }
        return new CatalogResult(false, "", "-");
    }

    private static CatalogResult TryVerify(string filePath, string hashAlgorithm)
    {
        var hCatAdmin = IntPtr.Zero;
        var hCatInfo = IntPtr.Zero;
        FileStream? fs = null;
        var hashPtr = IntPtr.Zero;

        try
        {
            if (!CryptCATAdminAcquireContext2(out hCatAdmin, DriverActionVerify,
                    hashAlgorithm, IntPtr.Zero, 0))
            {
                return new CatalogResult(false, "", "-");
            }

            // Sharing read, write and delete lets a file that is in use still be opened; the
            // stream must stay open until VerifyCatalogTrust returns because its raw handle is
            // passed on.
            fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var hFile = fs.SafeFileHandle.DangerousGetHandle();

            // 首次调用获取哈希长度，第二次取真实哈希
            uint hashLen = 0;
            // The return value of the sizing call is ignored and only the length it writes
            // matters, for example 32 bytes for SHA256 or 20 for SHA1.
            CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, hFile, ref hashLen, null!, 0);
            if (hashLen == 0)
            {
                return new CatalogResult(false, "", "-");
            }
            var hash = new byte[hashLen];
            if (!CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, hFile, ref hashLen, hash, 0))
            {
                return new CatalogResult(false, "", "-");
            }

            var prev = IntPtr.Zero;
            // prev starts at zero, so only the first catalog containing the hash is used; a zero
            // handle back means no installed catalog lists this file.
            hCatInfo = CryptCATAdminEnumCatalogFromHash(hCatAdmin, hash, hashLen, 0, ref prev);
            if (hCatInfo == IntPtr.Zero)
            {
                return new CatalogResult(false, "", "-");
            }

            var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
            if (!CryptCATCatalogInfoFromContext(hCatInfo, ref info, 0))
            {
                return new CatalogResult(false, "", "-");
            }

            var catalogFile = info.wszCatalogFile;
            // The member tag is the hash as uppercase hex, so a 32-byte hash gives a 64-character
            // tag.
            var memberTag = Convert.ToHexString(hash);

            // 为 WINTRUST_CATALOG_INFO 准备非托管的哈希缓冲区
            hashPtr = Marshal.AllocHGlobal(hash.Length);
            Marshal.Copy(hash, 0, hashPtr, hash.Length);

            // On a trust failure the matched catalog path is kept, though Verify drops it if the
            // other algorithm also fails.
            if (!VerifyCatalogTrust(catalogFile, memberTag, filePath,
                    hFile, hashPtr, (uint)hash.Length))
            {
                return new CatalogResult(false, catalogFile, "-");
            }

            var signer = ReadCatalogSigner(catalogFile);
            return new CatalogResult(true, catalogFile, signer);
        }
        catch
        {
            // Any exception, such as the file vanishing after the existence check, becomes a plain
            // failure, and finally still runs.
            return new CatalogResult(false, "", "-");
        }
        finally
        {
            if (hashPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hashPtr);
            }
            // The catalog context is released through the admin context, so it has to go before
            // CryptCATAdminReleaseContext; the file stream is closed last.
            if (hCatInfo != IntPtr.Zero && hCatAdmin != IntPtr.Zero)
            {
                CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
            }
            if (hCatAdmin != IntPtr.Zero)
            {
                CryptCATAdminReleaseContext(hCatAdmin, 0);
            }
            fs?.Dispose();
        }
    }

    private static bool VerifyCatalogTrust(string catalogFile, string memberTag,
        string memberFilePath, IntPtr hMemberFile, IntPtr hashPtr, uint hashLen)
    {
        var catalogInfo = new WINTRUST_CATALOG_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
            dwCatalogVersion = 0,
            pcwszCatalogFilePath = catalogFile,
            pcwszMemberTag = memberTag,
            pcwszMemberFilePath = memberFilePath,
            hMemberFile = hMemberFile,
            pbCalculatedFileHash = hashPtr,
            cbCalculatedFileHash = hashLen,
            pcCatalogContext = IntPtr.Zero
        };

        // WINTRUST_DATA holds the catalog info only as a pointer, so the struct lives in unmanaged
        // memory until both WinVerifyTrust calls have finished.
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
        try
        {
            Marshal.StructureToPtr(catalogInfo, pInfo, false);

            var wtd = new NativeMethods.WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_CATALOG,
                pFile = pInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
            };

            var verifyActionID = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // Checks the catalog's signature chain for this member with the generic verify action;
            // a zero result means trusted.
            var result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref verifyActionID, ref wtd);

            // The close call releases the state that the verify call left in wtd. It runs whether
            // or not verification passed, and its result is ignored.
            wtd.dwStateAction = WTD_STATEACTION_CLOSE;
            NativeMethods.WinVerifyTrust(IntPtr.Zero, ref verifyActionID, ref wtd);

            return result == 0;
        }
        finally
        {
            // The three path strings were copied to native memory by StructureToPtr.
            Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(pInfo);
            Marshal.FreeHGlobal(pInfo);
        }
    }

    private static string ReadCatalogSigner(string catalogFile)
    {
        try
        {
            // Reads the certificate that signed the catalog itself, not the member file. It
            // prefers the simple name and falls back to the full subject when that is empty.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(catalogFile));
            var subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(subject) ? cert.Subject : subject;
        }
        catch
        {
            // A catalog that passed trust but whose certificate cannot be read still gives Ok with
            // signer "-".
            return "-";
        }
    }
}
