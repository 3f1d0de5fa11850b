/*
 * Decides whether a DLL or plugin file on disk is signed by one of two expected publishers, using
 * Windows crypt32 and wintrust through P/Invoke. Verify resolves the path through DllPathResolver
 * and hashes the file contents with SHA-256 to build a cache key. It then hands uncached work to
 * ComputeVerify through one shared Lazy per key. ComputeVerify checks that the file exists, reads
 * the signer thumbprint with TryGetSignerThumbprint and compares it with the owner's list, and
 * only then asks WinVerifyTrust, through VerifyAuthenticode, whether the embedded signature holds.
 * DllDirectory and PluginsDirectory are static state read by Verify, so they must be set before
 * relative names are verified.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LicenseManager.Core
{
    /// <summary>
    /// Verifies Authenticode signatures and validates certificate thumbprints
    /// </summary>
    internal static class CheckSignature
    {
        /// <summary>
        /// Base directory handed to the resolver for DllKind.DLL; it is passed exactly as stored,
        /// with no substitution when null.
        /// </summary>
        private static string m_dllDirectory;
        public static string DllDirectory { get { return m_dllDirectory; } set { m_dllDirectory = value; } }
        /// <summary>
        /// Base directory for DllKind.PLUGIN; Verify passes an empty string instead when it is
        /// null, so plugin names are then combined with nothing and taken relative to the current
        /// directory.
        /// </summary>
        private static string m_pluginsDirectory;
        public static string PluginsDirectory { get { return m_pluginsDirectory; } set { m_pluginsDirectory = value; } }

        /// <summary>
        /// Action identifier for WinVerifyTrust that selects the generic Authenticode verification
        /// policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   

        /// <summary>
        /// Accepted signer thumbprints for dllOwner.LS; ComputeVerify compares them without regard
        /// to case, so the mixed letter case of the entries does not matter.
        /// </summary>
        private static string[] LSExpectedThumbprint = new string[2]
        {
            "2747908376841400dbbd8801b69efced400f3f8c",
            "63FDEAD6165FA0115887EF03BAB64E5E342EFDF4"
        };

        /// <summary>
        /// Accepted signer thumbprints for dllOwner.LimeLm, matched the same way as the LS list.
        /// </summary>
        private static string[] LimeLmExpectedThumbprint = new string[2]
        {
            "10437116E8512448FDE2B1FAF8D2DF9A14C8FCB7",
            "51A2E272E7A44C0C67D67E40CA5903DAD32E678A"
        };

        /// <summary>
        /// Flag and identifier values for the crypt32 calls in TryGetSignerThumbprint; the two
        /// encoding flags are ORed together when searching the certificate store.
        /// </summary>
        private const int CERT_QUERY_OBJECT_FILE = 0x00000001;
        private const int CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED = 0x00000400;
        private const int CERT_QUERY_FORMAT_FLAG_BINARY = 0x00000002;
        private const int X509_ASN_ENCODING = 0x00000001;
        private const int PKCS_7_ASN_ENCODING = 0x00010000;
        private const int CERT_FIND_SUBJECT_CERT = 0x000B0000;
        private const int CERT_HASH_PROP_ID = 3;
        private const int CMSG_SIGNER_INFO_PARAM = 6;
        private const uint WTD_REVOKE_NONE = 0;
        /// <summary>
        /// Copied into WINTRUST_DATA.ProvFlags by its constructor.
        /// </summary>
        private const uint WTD_SAFER_FLAG = 0x00000010;

        // Thread-safe cache for Verify() calls.
        // Key is `filePath + dllOwner + content hash`, value is lazily initialized.
        // Each thread retrieves the existing Lazy<bool> or adds a new one.
        // The first thread that needs the result triggers ComputeVerify() within the Lazy,
        // while other threads get the already-created Lazy.
        // After ComputeVerify completes, the Lazy holds a cached result for future access.
        private static readonly ConcurrentDictionary<string, Lazy<bool>> s_verifyCache =
            new ConcurrentDictionary<string, Lazy<bool>>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Opens the file's embedded PKCS#7 signature and returns a certificate store and a message
        /// handle, both of which the caller must close.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptQueryObject(
            int dwObjectType, string pvObject, int dwExpectedContentTypeFlags,
            int dwExpectedFormatTypeFlags, int dwFlags,
            out int pdwMsgAndCertEncodingType, out int pdwContentType, out int pdwFormatType,
            out IntPtr phCertStore, out IntPtr phMsg, out IntPtr ppvContext);

        /// <summary>
        /// With CERT_FIND_SUBJECT_CERT the search value points at a CERT_INFO, and only its issuer
        /// and serial number are used to identify the certificate.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore,
            int dwCertEncodingType, int dwFindFlags, int dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

        /// <summary>
        /// Called twice by TryGetSignerThumbprint: first with a null buffer to learn the size, then
        /// with an allocated buffer to read the property.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext,
            int dwPropId, IntPtr pvData, ref int pcbData);

        /// <summary>
        /// CertFreeCertificateContext, CertCloseStore and CryptMsgClose release the handles
        /// obtained above; TryGetSignerThumbprint calls each one in its finally block, and only for
        /// non-zero handles.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptMsgClose(IntPtr hCryptMsg);

        /// <summary>
        /// Uses the same size-query-then-fill pattern as CertGetCertificateContextProperty.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex,
            IntPtr pvData, ref int pcbData);

        /// <summary>
        /// The sequential layouts mirror the native CryptoAPI structures so that
        /// Marshal.PtrToStructure can read them; field order and types must match the native
        /// definitions or the offsets shift.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public IntPtr pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_ATTRIBUTES
        {
            public int cAttr;
            public IntPtr rgAttr;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public IntPtr pbData;
            public int cUnusedBits;
        }

        /// <summary>
        /// Only Issuer and SerialNumber are read, and they are copied into a CERT_INFO to locate
        /// the signer certificate.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CMSG_SIGNER_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB Issuer;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            public CRYPTOAPI_BLOB EncryptedHash;
            public CRYPT_ATTRIBUTES AuthAttrs;
            public CRYPT_ATTRIBUTES UnauthAttrs;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// Serves only as the search value for CERT_FIND_SUBJECT_CERT; TryGetSignerThumbprint fills
        /// just Issuer and SerialNumber and leaves every other field zeroed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;
            public System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// Returns zero when the file's signature verifies under the chosen action;
        /// VerifyAuthenticode treats any other value as failure.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Names the file to verify by path only; FileHandle and KnownSubject are left zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;

            public WINTRUST_FILE_INFO(string filePath)
            {
                // The native side reads StructSize to learn how large the structure it was given
                // is.
                StructSize = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                FilePath = filePath;
                FileHandle = IntPtr.Zero;
                KnownSubject = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Request block for WinVerifyTrust; the constructor allocates unmanaged memory for
        /// FileInfoPtr, which the caller must free with Marshal.FreeCoTaskMem.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SIPClientData;
            public uint UIChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfoPtr;
            public uint StateAction;
            public IntPtr StateData;
            public string URLReference;
            public uint ProvFlags;
            public uint UIContext;

            public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                PolicyCallbackData = IntPtr.Zero;
                SIPClientData = IntPtr.Zero;
                UIChoice = 2; // WTD_UI_NONE
                RevocationChecks = 0; // WTD_REVOKE_NONE
                // A value of 1 selects the file member of the union, so FileInfoPtr is read as a
                // pointer to WINTRUST_FILE_INFO.
                UnionChoice = 1;
                // WinVerifyTrust needs a native pointer, so the file info is copied into a new
                // CoTaskMem block; false is passed because the fresh block holds no earlier
                // structure to release.
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
                // A StateAction of 0 asks for a single verification with no state handle kept
                // between calls.
                StateAction = 0;
                StateData = IntPtr.Zero;
                URLReference = null;
                ProvFlags = WTD_SAFER_FLAG;
                UIContext = 0;
            }
        }

        /// <summary>
        /// Selects which thumbprint list ComputeVerify accepts; any value other than LimeLm falls
        /// back to the LS list.
        /// </summary>
        public enum dllOwner
        {
            LS,
            LimeLm,
        }

        /// <summary>
        /// Chooses the base directory Verify passes to the resolver: DllDirectory for DLL,
        /// PluginsDirectory for PLUGIN.
        /// </summary>
        public enum DllKind
        {
            DLL,
            PLUGIN,
        }

        /// <summary>
        /// Returns true only when ComputeVerify accepted the file, reusing a cached answer for the
        /// same path, owner and content. Example: two calls for the same unchanged file build the
        /// same key, '&lt;path&gt;|LS|sha256:&lt;hex&gt;', so ComputeVerify runs once. After the
        /// file is overwritten the hash part changes and a fresh check runs. False results are
        /// cached as well; only an exception removes the entry.
        /// </summary>
        public static bool Verify(string p_filePath, dllOwner p_owner, DllKind p_kind = DllKind.DLL)
        {
            // Only the bare file name is used, for log lines and error messages.
            string l_dllName = Path.GetFileName(p_filePath);
            // Pass the raw p_filePath (not l_dllName) so GetDllFullPath() can trust an absolute name.
            // Attempt resolving now so the cache key includes the hash of the exact file we'll verify.
            string l_resolvedPath = DllPathResolver.GetDllFullPath(p_filePath, p_kind == DllKind.DLL ? m_dllDirectory : (m_pluginsDirectory ?? ""));
            // When resolution fails, the raw argument is used for hashing and for the cache key,
            // while ComputeVerify still receives the null resolved path and reports the file as
            // not found.
            string l_effectivePath = l_resolvedPath ?? p_filePath;

            // Cache by content hash (not metadata): an in-place-replaced DLL gets a different hash -> recomputed.
            string l_contentHashKey = "";
            // A read failure here is logged, not thrown, so verification still runs and decides
            // the result.
            try
            {
                // When the file is absent the suffix stays empty, so every lookup of a missing
                // file for this path and owner shares one cache entry.
                if (File.Exists(l_effectivePath))
                {
                    using (var l_stream = File.OpenRead(l_effectivePath))
                    using (var l_sha = SHA256.Create())
                    {
                        byte[] l_hash = l_sha.ComputeHash(l_stream);
                        // The hash bytes become lowercase hex without dashes, giving a
                        // 64-character suffix after '|sha256:'.
                        l_contentHashKey = "|sha256:" + BitConverter.ToString(l_hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch (Exception l_hashEx)
            {
                // File may be missing/locked: proceed with an empty content suffix.
                // ComputeVerify() will handle the missing/unreadable file on the (uncached) miss.
                LogFile.Write("Verify: cannot hash '" + l_dllName + "': " + l_hashEx.Message);
            }

            // Content-hash in the cache key ensures a DLL replaced in-place (e.g. Unity reload
            // mid-session) triggers a fresh verification rather than returning a stale cached result.
            string l_cacheKey = l_effectivePath + "|" + p_owner.ToString() + l_contentHashKey;

            // Get or create a per-file Lazy<bool>.
            // GetOrAdd guarantees that only one Lazy is stored per key.
            // Multiple threads asking for the same key receive the same Lazy instance.
            // Lazy<bool> with LazyThreadSafetyMode.ExecutionAndPublication ensures
            // that only one thread runs ComputeVerify() - other threads block until
            // the computation finishes, then all receive the cached result.
            var l_lazy = s_verifyCache.GetOrAdd(
                l_cacheKey,
                key => new Lazy<bool>(
                    () => ComputeVerify(l_resolvedPath, p_owner, l_dllName),
                    LazyThreadSafetyMode.ExecutionAndPublication));

            // A Lazy in ExecutionAndPublication mode keeps a thrown exception, so without removing
            // the entry here every later call for this key would rethrow it instead of checking
            // again.
            try
            {
                // Accessing .Value triggers or waits for computation.
                return l_lazy.Value;
            }
            catch (Exception ex)
            {
                // If computation failed (e.g. exception within ComputeVerify()),
                // we remove the Lazy so that the next access will retry the check.
                s_verifyCache.TryRemove(l_cacheKey, out _);

                // Exceptions propagate to the caller — no retry logic here.
                LogFile.Write(string.Format("Verify exception for '{0}': {1}", l_dllName, ex));
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Core authenticity check: path resolution, thumbprint match, then WinVerifyTrust
        /// Always invoked through Verify() so results are cached and thread-safe.
        /// </summary>
        private static bool ComputeVerify(string p_resolvedPath, CheckSignature.dllOwner p_owner, string p_dllName)
        {
            // Timing and outcome are logged in the finally block, so every exit writes one
            // 'finished' line; the early ReportError returns leave the outcome at FAIL.
            var sw = Stopwatch.StartNew();
            string outcome = "FAIL";

            try
            {
                string thumbprint;
                LogFile.Write("Verify - " + (p_resolvedPath ?? p_dllName));
                string[] expectedThumbprint = LSExpectedThumbprint;

                if (p_owner == CheckSignature.dllOwner.LimeLm)
                    expectedThumbprint = LimeLmExpectedThumbprint;

                // A null resolved path, which Verify passes when resolution failed, is reported as
                // not found before any native call is made.
                if (String.IsNullOrWhiteSpace(p_resolvedPath) || !File.Exists(p_resolvedPath))
                    return ReportError(p_dllName, "File not found");

                // The thumbprint check comes before WinVerifyTrust, so a file from another
                // publisher is rejected without a full trust evaluation.
                if (!TryGetSignerThumbprint(p_resolvedPath, out thumbprint))
                    return ReportError(p_dllName, "Cannot read signer certificate info (not signed?)");

                // Case is ignored because TryGetSignerThumbprint returns uppercase hex while a
                // listed entry may be lowercase.
                if (!expectedThumbprint.Any(tp => String.Equals(tp, thumbprint, StringComparison.OrdinalIgnoreCase)))
                    return ReportError(p_dllName, "Thumbprint incorrect");

                // The thumbprint only identifies the certificate; WinVerifyTrust is what confirms
                // that the signature still matches the current file contents.
                if (!(VerifyAuthenticode(p_resolvedPath)))
                    return ReportError(p_dllName, "is signed but invalid (maybe modified?)");

                outcome = "SUCCESS";
                return true;
            }
            catch (Exception ex)
            {
                // The exception is rethrown so that Verify can remove the cache entry; the finally
                // block still logs the EXCEPTION outcome.
                outcome = "EXCEPTION";
                LogFile.Write(string.Format("Verify exception for '{0}': {1}", p_dllName, ex));
                throw;
            }
            finally
            {
                sw.Stop();
                LogFile.Write(string.Format("Verify finished for '{0}' in {1} ms - {2}", p_dllName, sw.Elapsed.TotalMilliseconds, outcome));
            }
        }

        /// <summary>
        /// Extracts the Authenticode signer certificate thumbprint from a signed file.
        /// SHA-1 of the certificate's DER encoding, as uppercase hex — same convention as `certutil`.
        /// </summary>
        private static bool TryGetSignerThumbprint(string p_filePath, out string p_thumbprint)
        {
            // Set first because an out parameter must be assigned on every path, including the
            // early false returns below.
            p_thumbprint = null;

            // Every native handle and buffer starts at zero, so the finally block can release
            // exactly the ones that were obtained.
            IntPtr hCertStore = IntPtr.Zero;
            IntPtr hMsg = IntPtr.Zero;
            IntPtr pCertContext = IntPtr.Zero;
            IntPtr pSignerInfo = IntPtr.Zero;
            IntPtr pCertInfo = IntPtr.Zero;

            try
            {
                int encodingType, contentType, formatType;
                IntPtr context;
                // Accepts only binary content with an embedded PKCS#7 signature; for an unsigned
                // file this call fails and the method returns false.
                if (!CryptQueryObject(CERT_QUERY_OBJECT_FILE, p_filePath,
                        CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED, CERT_QUERY_FORMAT_FLAG_BINARY, 0,
                        out encodingType, out contentType, out formatType,
                        out hCertStore, out hMsg, out context))
                    return false;

                if (hCertStore == IntPtr.Zero || hMsg == IntPtr.Zero)
                    return false;

                int siSize = 0;
                // The first call passes a null buffer and only reports the size needed for signer
                // index 0; a zero size is treated as having no signer.
                if (!CryptMsgGetParam(hMsg, CMSG_SIGNER_INFO_PARAM, 0, IntPtr.Zero, ref siSize) || siSize <= 0)
                    return false;
                pSignerInfo = Marshal.AllocHGlobal(siSize);
                // The second call fills the buffer, with siSize passed again by ref.
                if (!CryptMsgGetParam(hMsg, CMSG_SIGNER_INFO_PARAM, 0, pSignerInfo, ref siSize))
                    return false;

                // The Issuer and SerialNumber blobs point into this buffer, so pSignerInfo must
                // stay allocated until the certificate search has finished; it is freed only in
                // the finally block.
                var si = Marshal.PtrToStructure<CMSG_SIGNER_INFO>(pSignerInfo);

                // Issuer and serial number together identify the signer certificate among those
                // carried in the signature's store.
                var certInfo = new CERT_INFO { Issuer = si.Issuer, SerialNumber = si.SerialNumber };
                pCertInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CERT_INFO)));
                Marshal.StructureToPtr(certInfo, pCertInfo, false);

                // A null previous context starts the search at the beginning, and the first match
                // is taken.
                pCertContext = CertFindCertificateInStore(hCertStore,
                    X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, 0, CERT_FIND_SUBJECT_CERT, pCertInfo, IntPtr.Zero);
                if (pCertContext == IntPtr.Zero)
                    return false;

                int hashSize = 0;
                // Uses the same size-then-fill pattern as the signer info; CERT_HASH_PROP_ID
                // yields the certificate's SHA-1 hash, normally 20 bytes.
                if (!CertGetCertificateContextProperty(pCertContext, CERT_HASH_PROP_ID, IntPtr.Zero, ref hashSize)
                    || hashSize <= 0)
                    return false;

                // This buffer has its own try/finally because the outer cleanup does not track it.
                IntPtr hashBuffer = Marshal.AllocHGlobal(hashSize);
                try
                {
                    if (!CertGetCertificateContextProperty(pCertContext, CERT_HASH_PROP_ID, hashBuffer, ref hashSize))
                        return false;

                    byte[] hash = new byte[hashSize];
                    Marshal.Copy(hashBuffer, hash, 0, hashSize);

                    // Two uppercase hex digits per byte, so 20 hash bytes give a 40-character
                    // thumbprint, the same length as the entries in the expected lists.
                    var sb = new StringBuilder(hashSize * 2);
                    for (int i = 0; i < hash.Length; i++)
                        sb.Append(hash[i].ToString("X2"));
                    p_thumbprint = sb.ToString();
                }
                finally
                {
                    Marshal.FreeHGlobal(hashBuffer);
                }

                return true;
            }
            catch
            {
                // Any managed exception, for example one from marshalling, becomes a false result
                // instead of propagating.
                p_thumbprint = null;
                return false;
            }
            finally
            {
                // The certificate context is freed before the store that holds it is closed.
                if (pCertContext != IntPtr.Zero) CertFreeCertificateContext(pCertContext);
                if (pCertInfo != IntPtr.Zero) Marshal.FreeHGlobal(pCertInfo);
                if (pSignerInfo != IntPtr.Zero) Marshal.FreeHGlobal(pSignerInfo);
                if (hCertStore != IntPtr.Zero) CertCloseStore(hCertStore, 0);
                if (hMsg != IntPtr.Zero) CryptMsgClose(hMsg);
            }
        }

        /// <summary>
        /// Returns true only when WinVerifyTrust returns zero for the file, with no UI and with the
        /// revocation setting chosen in the WINTRUST_DATA constructor.
        /// </summary>
        private static bool VerifyAuthenticode(string p_fileName)
        {
            var fileInfo = new WINTRUST_FILE_INFO(p_fileName);
            // The constructor allocates unmanaged memory for the file info, and the finally block
            // frees it whether or not the call succeeds.
            var wintrustData = new WINTRUST_DATA(fileInfo);

            try
            {
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref wintrustData) == 0x00000000;
            }
            finally
            {
                Marshal.FreeCoTaskMem(wintrustData.FileInfoPtr);
            }
        }

        /// <summary>
        /// Logs and reports a failed verification step
        /// The caller returns false immediately after this call
        /// </summary>
        private static bool ReportError(string p_dllName, string p_message)
        {
            // Writes the same message to the console and to the license log.
            Console.WriteLine("Error : '" + p_dllName + "' : " + p_message);
            LogFile.Write("Error : '" + p_dllName + "' : " + p_message);
            return false;
        }
    }
}
