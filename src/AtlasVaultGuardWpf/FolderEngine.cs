/*
 * Moves a chosen folder into a per-user vault directory and writes a JSON metadata file that
 * records the original path and salted PBKDF2 hashes of the password and recovery key. The folder
 * and its metadata are linked by a random 16-hex-character id. In Maximum mode each moved file is
 * also encrypted through VaultCrypto under a random .flk name, and FileMap records its original
 * relative path. Unlock and UnlockRecovery check the secret against the stored hash, then DoUnlock
 * decrypts if needed, moves the folder back and deletes the metadata. Analyze only reports
 * warnings, counts and sizes and changes nothing on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace AtlasVaultGuardWpf
{
    public static class FolderEngine
    {
        /// <summary>
        /// LockRoot and MetaDir sit beneath this directory: a locked folder lives at
        /// LockRoot\&lt;id&gt; and its metadata at MetaDir\&lt;id&gt;.fmeta.
        /// </summary>
        public static readonly string AppDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLASVaultGuard");
        public static readonly string LockRoot = Path.Combine(AppDir, "locked");
        public static readonly string MetaDir = Path.Combine(AppDir, "meta");

        // ── Analyze folder ──

        public static FolderAnalysis Analyze(string path)
        {
            var a = new FolderAnalysis();
            // A missing folder returns at once with zero counts and Basic suggested, so none of
            // the later checks run.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                a.Warnings.Add("⚠ Folder not found"); a.SuggestedMode = "Basic"; return a;
            }

            // Every prefix and substring test uses these lowercased copies, so "C:\WINDOWS\Temp"
            // still matches the Windows folder prefix.
            string low = path.ToLowerInvariant();
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant();
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant();

            if (low.StartsWith(windir)) a.Warnings.Add("⚠ Windows folder — locking may cause system issues");
            if (low.StartsWith(pf) || low.StartsWith(pf86)) a.Warnings.Add("⚠ Program Files — locking may break software");
            // Later checks can overwrite SuggestedMode, so the last matching rule wins; a network
            // path whose name contains this marker ends as Basic, not Maximum.
            if (low.Contains("onedrive")) { a.Warnings.Add("☁ OneDrive — sync will stop"); a.SuggestedMode = "Maximum"; }
            if (low.Contains("google drive") || low.Contains("googledrive")) a.Warnings.Add("☁ Google Drive — sync will stop");
            if (low.Contains("dropbox")) a.Warnings.Add("☁ Dropbox — sync will stop");

            if (path.StartsWith(@"\\")) { a.Warnings.Add("🌐 Network path — must be reachable to unlock"); a.SuggestedMode = "Basic"; }

            // Any exception from the drive lookup is swallowed, so the removable-drive warning is
            // simply not added.
            try
            {
                string root = Path.GetPathRoot(path);
                if (!string.IsNullOrEmpty(root))
                {
                    var di = new DriveInfo(root);
                    if (di.DriveType == DriveType.Removable)
                        a.Warnings.Add("💾 Removable drive — must be connected to unlock");
                }
            }
            catch { }

            // If enumeration or a length lookup throws, FileCount and TotalBytes are left at zero
            // or at a partial total.
            try
            {
                foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                { a.FileCount++; a.TotalBytes += new FileInfo(f).Length; }
            }
            catch { }

            a.Recommendations.Add("✔ Backup important files before locking");
            a.Recommendations.Add("✔ Save Recovery Key in a secure location");
            a.Recommendations.Add("✔ Remember your password — essential for Maximum mode");
            return a;
        }

        // ── LOCK folder ──

        public static bool Lock(string folderPath, string name, string mode, string pw, string recoveryKey,
            out string error, out string folderId)
        {
            error = null; folderId = null;
            if (!Directory.Exists(folderPath)) { error = "Folder not found"; return false; }

            Directory.CreateDirectory(LockRoot);
            Directory.CreateDirectory(MetaDir);

            // The first 16 of the GUID's 32 hex digits name both the vault subfolder and the
            // .fmeta file.
            string id = Guid.NewGuid().ToString("N").Substring(0, 16);
            string lockedPath = Path.Combine(LockRoot, id);

            long size = 0;
            // Measured before the move, so SizeBytes is the plaintext total; a failure leaves a
            // partial sum.
            try { foreach (var f in Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories)) size += new FileInfo(f).Length; }
            catch { }

            // Hash password and recovery key
            byte[] pwSalt = GenB(16);
            // Each secret gets its own 16-byte salt, and 32 PBKDF2 bytes at VaultCrypto.Iter are
            // kept; Unlock and UnlockRecovery recompute exactly this derivation.
            byte[] pwHash;
            using (var pb = new Rfc2898DeriveBytes(pw, pwSalt, VaultCrypto.Iter)) pwHash = pb.GetBytes(32);

            byte[] rSalt = GenB(16);
            byte[] rHash;
            using (var pb = new Rfc2898DeriveBytes(recoveryKey, rSalt, VaultCrypto.Iter)) rHash = pb.GetBytes(32);

            // The metadata is built before the move but saved only on success, so a failed move
            // writes nothing.
            var meta = new FolderMeta
            {
                Id = id,
                DisplayName = name,
                OriginalPath = folderPath,
                Mode = mode,
                LockedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                SizeBytes = size,
                PasswordSalt = Hex(pwSalt),
                PasswordHash = Hex(pwHash),
                RecoveryKeySalt = Hex(rSalt),
                RecoveryKeyHash = Hex(rHash),
                FileMap = new Dictionary<string, string>()
            };

            // Move folder to vault
            try { MoveDir(folderPath, lockedPath); }
            catch (Exception ex) { error = "Move failed: " + ex.Message; return false; }

            // Encrypt in Maximum mode
            if (mode == "Maximum")
            {
                try
                {
                    foreach (var f in Directory.GetFiles(lockedPath, "*", SearchOption.AllDirectories))
                    {
                        // The random name replaces the file inside its own subdirectory, and
                        // FileMap maps it to the path relative to lockedPath; for
                        // ...\locked\ab12\docs\a.txt the value is "docs\a.txt", where the +1 skips
                        // the separator.
                        string enc = Guid.NewGuid().ToString("N") + ".flk";
                        string encP = Path.Combine(Path.GetDirectoryName(f), enc);
                        if (VaultCrypto.Encrypt(f, encP, pw))
                        {
                            meta.FileMap[enc] = f.Substring(lockedPath.Length + 1);
                            // The plaintext is deleted only after Encrypt reports success; on
                            // false the thrown exception sends control to the rollback below.
                            File.Delete(f);
                        }
                        else throw new IOException("cannot encrypt " + f.Substring(lockedPath.Length + 1));
                    }
                }
                catch (Exception ex)
                {
                    // Decrypt what is already encrypted and move the folder back; if that fails, keep its metadata to unlock it later
                    string undoError;
                    if (!DoUnlock(meta, pw, out undoError)) try { SaveMeta(meta); } catch { }
                    error = "Encryption failed: " + ex.Message;
                    return false;
                }
            }

            // Metadata is saved last and folderId is set only here, so callers get an id only for
            // a completed lock.
            SaveMeta(meta);
            folderId = id;
            return true;
        }

        // ── UNLOCK with password ──

        public static bool Unlock(string id, string pw, out string error)
        {
            error = null;
            // LoadMeta returns null both for a missing file and for unparsable JSON, so both cases
            // report "Metadata not found".
            var m = LoadMeta(id);
            if (m == null) { error = "Metadata not found"; return false; }

            byte[] h;
            // The candidate password is hashed with the stored salt and compared against the
            // stored hash.
            using (var pb = new Rfc2898DeriveBytes(pw, UnHex(m.PasswordSalt), VaultCrypto.Iter)) h = pb.GetBytes(32);
            if (!h.SequenceEqual(UnHex(m.PasswordHash))) { error = "Wrong password"; return false; }

            // The verified password is passed on so that DoUnlock can derive each file's AES key
            // in Maximum mode.
            return DoUnlock(m, pw, out error);
        }

        // ── UNLOCK with Recovery Key ──

        public static bool UnlockRecovery(string id, string recoveryKey, out string error)
        {
            error = null;
            var m = LoadMeta(id);
            if (m == null) { error = "Metadata not found"; return false; }

            byte[] h;
            // The recovery key is hashed with its own stored salt and compared with the stored
            // recovery hash.
            using (var pb = new Rfc2898DeriveBytes(recoveryKey, UnHex(m.RecoveryKeySalt), VaultCrypto.Iter)) h = pb.GetBytes(32);
            if (!h.SequenceEqual(UnHex(m.RecoveryKeyHash))) { error = "Invalid Recovery Key"; return false; }

            // Recovery key cannot decrypt Maximum mode (needs original password for AES key derivation)
            if (m.Mode == "Maximum")
            {
                error = "Maximum mode requires original password for AES-256 decryption. Recovery Key only works with Basic/Standard.";
                return false;
            }

            // A null password makes DoUnlock skip decryption, which is consistent because Maximum
            // mode was refused above.
            return DoUnlock(m, null, out error);
        }

        private static bool DoUnlock(FolderMeta meta, string pw, out string error)
        {
            error = null;
            string lockedPath = Path.Combine(LockRoot, meta.Id);
            // This failure leaves the metadata in place, so the folder stays listed by LoadAll.
            if (!Directory.Exists(lockedPath)) { error = "Locked data not found"; return false; }

            // Decryption runs only for Maximum mode with a password; the recovery path passes null
            // and skips it.
            if (meta.Mode == "Maximum" && pw != null)
            {
                if (meta.FileMap == null) { error = "File map missing"; return false; }
                try
                {
                    foreach (var kv in meta.FileMap)
                    {
                        // FileMap keys hold only the file name, so each one is searched for
                        // anywhere under the vault folder; names with no match are skipped rather
                        // than failing.
                        var encFiles = Directory.GetFiles(lockedPath, kv.Key, SearchOption.AllDirectories);
                        if (encFiles.Length == 0) continue;
                        string enc = encFiles[0];
                        string dec = Path.Combine(lockedPath, kv.Value);
                        string dir = Path.GetDirectoryName(dec);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // An early return leaves files already processed decrypted with their .flk
                        // deleted, while the metadata stays, so the unlock can be retried.
                        if (!VaultCrypto.Decrypt(enc, dec, pw)) { error = "Decryption failed"; return false; }
                        File.Delete(enc);
                    }
                }
                catch (Exception ex) { error = "Decryption failed: " + ex.Message; return false; }
            }

            // Restore to original path
            string restorePath = meta.OriginalPath;
            // If something now occupies the original path, a sibling is used instead; for C:\Data
            // at 14:05:09 the restore goes to C:\Data_restored_140509.
            if (Directory.Exists(restorePath))
                restorePath = restorePath.TrimEnd('\\', '/') + "_restored_" + DateTime.Now.ToString("HHmmss");

            // Metadata is deleted only after the move succeeds, and a failed delete is ignored.
            try { MoveDir(lockedPath, restorePath); }
            catch (Exception ex) { error = "Restore failed: " + ex.Message; return false; }

            // Delete metadata
            try { File.Delete(Path.Combine(MetaDir, meta.Id + ".fmeta")); } catch { }

            return true;
        }

        // ── Recovery Key Generation ──

        public static string GenRecoveryKey()
        {
            // 18 random bytes give 36 uppercase hex characters, cut into six dash-separated groups
            // of six.
            byte[] b = GenB(18);
            string h = Hex(b);
            return h.Substring(0, 6) + "-" + h.Substring(6, 6) + "-" + h.Substring(12, 6) + "-"
                 + h.Substring(18, 6) + "-" + h.Substring(24, 6) + "-" + h.Substring(30, 6);
        }

        // ── Metadata ──

        public static List<ProtectedFolder> LoadAll()
        {
            // Returns an empty list when no metadata directory exists, and skips any .fmeta that
            // cannot be read or parsed. Only display fields are copied, never salts, hashes or
            // FileMap.
            var list = new List<ProtectedFolder>();
            if (!Directory.Exists(MetaDir)) return list;
            var ser = new JavaScriptSerializer();
            foreach (var f in Directory.GetFiles(MetaDir, "*.fmeta"))
            {
                try
                {
                    var meta = ser.Deserialize<FolderMeta>(File.ReadAllText(f, Encoding.UTF8));
                    if (meta != null) list.Add(new ProtectedFolder { Id = meta.Id, DisplayName = meta.DisplayName, OriginalPath = meta.OriginalPath, Mode = meta.Mode, LockedAt = meta.LockedAt, SizeBytes = meta.SizeBytes });
                }
                catch { }
            }
            return list;
        }

        public static FolderMeta LoadMeta(string id)
        {
            string path = Path.Combine(MetaDir, id + ".fmeta");
            if (!File.Exists(path)) return null;
            try { return new JavaScriptSerializer().Deserialize<FolderMeta>(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return null; }
        }

        public static void SaveMeta(FolderMeta m)
        {
            Directory.CreateDirectory(MetaDir);
            // Writing with the same id overwrites the earlier metadata file.
            File.WriteAllText(Path.Combine(MetaDir, m.Id + ".fmeta"), new JavaScriptSerializer().Serialize(m), Encoding.UTF8);
        }

        // ── File System Helpers ──

        private static void MoveDir(string s, string d)
        {
            // On the same root a rename is enough; across roots Directory.Move cannot cross
            // volumes, so the code copies recursively and then deletes the source.
            if (string.Equals(Path.GetPathRoot(s), Path.GetPathRoot(d), StringComparison.OrdinalIgnoreCase))
                Directory.Move(s, d);
            else { CopyDir(s, d); Directory.Delete(s, true); }
        }

        private static void CopyDir(string s, string d)
        {
            // Existing destination files are overwritten, and each subdirectory is copied by a
            // recursive call.
            Directory.CreateDirectory(d);
            foreach (var f in Directory.GetFiles(s)) File.Copy(f, Path.Combine(d, Path.GetFileName(f)), true);
            foreach (var sub in Directory.GetDirectories(s)) CopyDir(sub, Path.Combine(d, Path.GetFileName(sub)));
        }

        private static byte[] GenB(int n) { byte[] b = new byte[n]; using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b); return b; }
        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
        /// <summary>
        /// Reads two hex digits per byte; an odd trailing character is dropped by the integer
        /// division.
        /// </summary>
        public static byte[] UnHex(string h) { byte[] b = new byte[h.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16); return b; }
    }
}
