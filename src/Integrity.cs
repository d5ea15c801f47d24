/*
 * Runs the checks made before startup: HardenDllSearch narrows where Windows looks for DLLs,
 * VerifyFiles checks the files in IntegrityHashes, and VerifyWebView2 checks three WebView2 DLLs
 * through VerifyMicrosoftSigned. VerifyFiles hashes every listed file with Sha256Of and compares
 * it to the entry at the same index. It then rejects any file under assets that the list does not
 * name. VerifyMicrosoftSigned first asks WinVerifyTrust to validate the Authenticode signature,
 * then reads the signer certificate and checks its subject. Each check returns false at the first
 * failure, and exceptions also become false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
namespace ALNOTIX
{
    // 启动前完整性清单校验。
    internal static class Integrity
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        // 把"当前目录"从 DLL 默认搜索中移除，只保留 System32 与应用目录。
        internal static void HardenDllSearch()
        {
            // Both a false return and any exception are ignored, so on failure the default search
            // order stays in place; the setting only affects DLL loads made after this call.
            try { SetDefaultDllDirectories(0xA00); } // APPLICATION_DIR | SYSTEM32
            catch { }
        }

        /// <summary>
        /// Checks in two passes: every listed file must exist and match its hash, and every real
        /// file under assets must appear in the list; the first failure returns false at once.
        /// </summary>
        internal static bool VerifyFiles(out string error)
        {
            error = Obf.D("");
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // 直接用编入 EXE 的清单逐个核对文件哈希
                var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Paths and Sha256 are parallel arrays, so entry i of one belongs to entry i of
                // the other; the comparison ignores case, so uppercase hex in the table still
                // matches the lowercase output of Sha256Of.
                for (int i = 0; i < IntegrityHashes.Paths.Length; i++)
                {
                    string rel = IntegrityHashes.Paths[i];
                    expected.Add(rel);
                    // Manifest paths always use '/', which is converted to the platform separator
                    // before the file is opened.
                    string full = Path.Combine(baseDir,
                        rel.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(full)) return false;
                    if (!string.Equals(Sha256Of(full), IntegrityHashes.Sha256[i],
                        StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                // assets 下每个真实文件都必须在清单内，多出未登记的文件即视为被篡改
                string assetsDir = Path.Combine(baseDir, "assets");
                // With no assets folder this pass is skipped, but any listed asset would already
                // have failed the existence check in the first pass.
                if (Directory.Exists(assetsDir))
                {
                    // Trimming and then adding one separator gives exactly one trailing separator
                    // whether or not BaseDirectory ends with one; e.g. base "C:\App\" and file
                    // "C:\App\assets\logos\kimi.png" give rel "assets/logos/kimi.png", the same
                    // form as the manifest.
                    string rootPrefix = baseDir.TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
                    string[] all = Directory.GetFiles(assetsDir, "*",
                        SearchOption.AllDirectories);
                    for (int i = 0; i < all.Length; i++)
                    {
                        string full = all[i];
                        string rel = full.Substring(rootPrefix.Length).Replace('\\', '/');
                        // The set is case-insensitive, so "Assets/Logos/Kimi.PNG" counts as
                        // listed; only files under assets are enumerated, so extra files elsewhere
                        // in the folder are not rejected here.
                        if (!expected.Contains(rel)) return false;
                    }
                }

                error = "";
                return true;
            }
            catch
            {
                // Any I/O failure, such as a locked or unreadable file, or an index past the end
                // of the Sha256 array, ends the check as a failure.
                return false;
            }
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns the 32-byte digest as 64 lowercase
        /// hex characters.
        /// </summary>
        private static string Sha256Of(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(b.Length * 2);
                for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // WebView2 相关 DLL 启动前用 Authenticode 验证签名，并要求签名者为 Microsoft。
        internal static bool VerifyWebView2(out string error)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] files = new[]
            {
                Path.Combine(baseDir, "Microsoft.Web.WebView2.Core.dll"),
                Path.Combine(baseDir, "Microsoft.Web.WebView2.WinForms.dll"),
                Path.Combine(baseDir, "WebView2Loader.dll"),
            };
            for (int i = 0; i < files.Length; i++)
            {
                // Stops at the first file that fails, so error names only that file.
                if (!VerifyMicrosoftSigned(files[i], out error)) return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Passes only if WinVerifyTrust returns 0 for the file and the signer certificate subject
        /// contains "Microsoft Corporation", compared case-insensitively as a substring; error
        /// always carries a message on failure.
        /// </summary>
        internal static bool VerifyMicrosoftSigned(string path, out string error)
        {
            error = "";
            try
            {
                if (!File.Exists(path)) { error = "缺少组件：" + Path.GetFileName(path); return false; }

                // Describes the file by path only (no open handle), which is the form
                // WTD_CHOICE_FILE expects; cbStruct tells the native side which struct size it is
                // reading.
                WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO();
                fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fi.pcwszFilePath = path;
                fi.hFile = IntPtr.Zero;
                fi.pgKnownSubject = IntPtr.Zero;

                IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                IntPtr pData = IntPtr.Zero;
                try
                {
                    // StructureToPtr copies the path string into unmanaged memory, so
                    // DestroyStructure must run before FreeHGlobal to release that copy.
                    Marshal.StructureToPtr(fi, pFile, false);
                    WINTRUST_DATA wd = new WINTRUST_DATA();
                    wd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                    wd.dwUIChoice = 2u; // WTD_UI_NONE
                    wd.fdwRevocationChecks = 0u; // WTD_REVOKE_NONE
                    wd.dwUnionChoice = 1u; // WTD_CHOICE_FILE
                    wd.pFile = pFile;
                    wd.dwStateAction = 0u; // WTD_STATEACTION_IGNORE
                    wd.dwProvFlags = 0x00001000u | 0x00000010u; // CACHE_ONLY_URL_RETRIEVAL + REVOCATION_CHECK_NONE

                    pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                    Marshal.StructureToPtr(wd, pData, false);

                    Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                    // Zero means the signature chain is trusted; any other code is reported as 8
                    // uppercase hex digits, e.g. 255 becomes "0x000000FF".
                    uint hr = WinVerifyTrust(IntPtr.Zero, ref action, pData);
                    if (hr != 0u)
                    {
                        error = "组件签名无效：" + Path.GetFileName(path) + "（0x" + hr.ToString("X8") + "）";
                        return false;
                    }
                }
                finally
                {
                    // This block also runs on the early return above; pData is checked because it
                    // is only allocated partway through the try.
                    if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
                    Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFile);
                }

                // Reached only after the signature is trusted; the subject is read from the
                // certificate embedded in the file's signature.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                string subject = cert.Subject ?? "";
                if (subject.IndexOf("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    error = "组件签名者不是 Microsoft：" + Path.GetFileName(path);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Covers failures such as a missing native library or an unreadable certificate,
                // adding the exception message after the file name.
                error = "组件校验失败：" + Path.GetFileName(path) + " " + ex.Message;
                return false;
            }
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID,
            IntPtr pWVTData);

        /// <summary>
        /// Must match the native WINTRUST_FILE_INFO layout field by field; Unicode marshals the
        /// path as the wide string the native call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and types must match the native WINTRUST_DATA exactly, since StructureToPtr
        /// copies it by position; a missing or reordered field shifts every later field.
        /// </summary>
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
