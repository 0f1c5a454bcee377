/*
 * Exercises FolderEngine end to end on real folders. Each test builds a small tree in its own
 * directory beside the vault and locks it in one of the modes. It then checks what the vault
 * holds, that wrong credentials change nothing, and what unlocking restores. Analyze's counts and
 * mode advice, the recovery key format, and VaultCrypto's handling of a wrong password are checked
 * as well.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AtlasVaultGuardWpf.Tests
{
    // The vault lives under LocalApplicationData: .ci/run points it at a temporary folder,
    // and the test folders sit beside it, on the same file system.
    public class VaultTests : IDisposable
    {
        /// <summary>
        /// Resolves to AppDir/../vault-tests/&lt;guid&gt;. xUnit makes one class instance per test,
        /// so each test gets its own tree on the vault's file system.
        /// </summary>
        private readonly string _dir = Path.GetFullPath(Path.Combine(FolderEngine.AppDir, "..", "vault-tests", Guid.NewGuid().ToString("N")));

        public VaultTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Cleanup errors are swallowed, so a file still in use cannot fail a test that has already
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Builds a tree of two files: a.txt at the top, holding 12 bytes, and sub/b.txt, holding
        /// 11 bytes.
        /// </summary>
        private string MakeFolder(string name)
        {
            string p = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.Combine(p, "sub"));
            File.WriteAllText(Path.Combine(p, "a.txt"), "alpha secret");
            File.WriteAllText(Path.Combine(p, "sub", "b.txt"), "beta secret");
            return p;
        }

        /// <summary>
        /// Locks under the display name "docs" and returns the new vault id, failing the test with
        /// the engine's error text if locking fails.
        /// </summary>
        private static string Lock(string path, string mode, string pw, string key)
        {
            string error, id;
            Assert.True(FolderEngine.Lock(path, "docs", mode, pw, key, out error, out id), error);
            return id;
        }

        /// <summary>
        /// Stays true while LoadAll still lists the id. A successful unlock removes it.
        /// </summary>
        private static bool Listed(string id) { return FolderEngine.LoadAll().Any(f => f.Id == id); }

        // ── Lock and unlock ──

        [Fact]
        public void StandardLockMovesFolderIntoVaultAndPasswordBringsItBack()
        {
            string path = MakeFolder("std");
            string id = Lock(path, "Standard", "pw1", FolderEngine.GenRecoveryKey());
            // Standard mode moves the folder: the original path is gone and the files sit plain
            // under LockRoot/<id>, subfolder included.
            Assert.False(Directory.Exists(path));
            Assert.Equal("beta secret", File.ReadAllText(Path.Combine(FolderEngine.LockRoot, id, "sub", "b.txt")));
            // The listing keeps the original path, and Unlock puts the folder back there.
            Assert.Equal(path, FolderEngine.LoadAll().Single(f => f.Id == id).OriginalPath);

            string error;
            Assert.True(FolderEngine.Unlock(id, "pw1", out error), error);
            Assert.Equal("alpha secret", File.ReadAllText(Path.Combine(path, "a.txt")));
            Assert.False(Listed(id));
        }

        [Fact]
        public void MaximumLeavesNoPlainFileAndPasswordRestoresEveryFile()
        {
            string path = MakeFolder("max");
            string id = Lock(path, "Maximum", "pw2", FolderEngine.GenRecoveryKey());
            var stored = Directory.GetFiles(Path.Combine(FolderEngine.LockRoot, id), "*", SearchOption.AllDirectories);
            // Each of the 2 files is stored as one .flk file whose text no longer contains
            // "secret".
            Assert.Equal(2, stored.Length);
            Assert.All(stored, f => Assert.EndsWith(".flk", f));
            Assert.All(stored, f => Assert.DoesNotContain("secret", File.ReadAllText(f)));

            string error;
            Assert.True(FolderEngine.Unlock(id, "pw2", out error), error);
            Assert.Equal("alpha secret", File.ReadAllText(Path.Combine(path, "a.txt")));
            Assert.Equal("beta secret", File.ReadAllText(Path.Combine(path, "sub", "b.txt")));
            // Exactly 2 files come back, so no .flk file is left in the restored tree.
            Assert.Equal(2, Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length);

            // A tree holding only an empty subfolder must also survive a Maximum lock and unlock.
            string empty = Path.Combine(_dir, "empty", "sub");
            Directory.CreateDirectory(empty);
            Assert.True(FolderEngine.Unlock(Lock(Path.GetDirectoryName(empty), "Maximum", "pw2", FolderEngine.GenRecoveryKey()), "pw2", out error), error);
            Assert.True(Directory.Exists(empty));
        }

        [Fact]
        public void WrongPasswordAndWrongKeyChangeNothingThenRecoveryKeyUnlocks()
        {
            string path = MakeFolder("rk");
            string key = FolderEngine.GenRecoveryKey();
            string id = Lock(path, "Basic", "pw3", key);

            string error;
            // A wrong password and an unrelated fresh recovery key each get their own message, and
            // the folder stays locked and listed.
            Assert.False(FolderEngine.Unlock(id, "nope", out error));
            Assert.Equal("Wrong password", error);
            Assert.False(FolderEngine.UnlockRecovery(id, FolderEngine.GenRecoveryKey(), out error));
            Assert.Equal("Invalid Recovery Key", error);
            Assert.False(Directory.Exists(path));
            Assert.True(Listed(id));

            Assert.True(FolderEngine.UnlockRecovery(id, key, out error), error);
            Assert.Equal("alpha secret", File.ReadAllText(Path.Combine(path, "a.txt")));
        }

        [Fact]
        public void RecoveryKeyRefusesMaximum()
        {
            string key = FolderEngine.GenRecoveryKey();
            string id = Lock(MakeFolder("maxrk"), "Maximum", "pw4", key);
            string error;
            // In Maximum mode even the correct recovery key is refused, and the folder stays in
            // the vault.
            Assert.False(FolderEngine.UnlockRecovery(id, key, out error));
            Assert.StartsWith("Maximum mode requires original password", error);
            Assert.True(Listed(id));
        }

        [Fact]
        public void UnlockRestoresBesideATakenPath()
        {
            string path = MakeFolder("taken");
            string id = Lock(path, "Standard", "pw5", FolderEngine.GenRecoveryKey());
            // Recreating the original path makes it taken, so Unlock has to restore the folder
            // somewhere else.
            Directory.CreateDirectory(path);
            string error;
            Assert.True(FolderEngine.Unlock(id, "pw5", out error), error);
            // The restored copy lands beside the taken path, named taken_restored_ plus six
            // digits, and exactly one such folder exists.
            string beside = Directory.GetDirectories(_dir, "taken_restored_*").Single();
            Assert.Matches(@"_restored_\d{6}$", beside);
            Assert.True(File.Exists(Path.Combine(beside, "sub", "b.txt")));
        }

        [Fact]
        public void MaximumLockThatCannotEncryptEveryFileGivesTheFolderBackPlain()
        {
            // sub/b.txt is held open by another program; a.txt, found first, is already encrypted by then.
            string path = MakeFolder("held"), error, id;
            // FileShare.None keeps sub/b.txt from being opened while this handle lives, so
            // encrypting it fails partway through the lock.
            using (new FileStream(Path.Combine(path, "sub", "b.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.False(FolderEngine.Lock(path, "docs", "Maximum", "pw6", FolderEngine.GenRecoveryKey(), out error, out id));
            Assert.StartsWith("Encryption failed: ", error);
            // The already encrypted a.txt is made plain again, and no .flk file remains beside the
            // two original names.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("alpha secret", File.ReadAllText(Path.Combine(path, "a.txt")));
            Assert.Equal("beta secret", File.ReadAllText(Path.Combine(path, "sub", "b.txt")));
            // A failed lock leaves no vault entry pointing at the folder.
            Assert.DoesNotContain(FolderEngine.LoadAll(), f => f.OriginalPath == path);
        }

        [Fact]
        public void LockOfMissingFolderFails()
        {
            string error, id;
            Assert.False(FolderEngine.Lock(Path.Combine(_dir, "none"), "x", "Basic", "pw", "k", out error, out id));
            Assert.Equal("Folder not found", error);
        }

        // ── Analyze, keys, crypto ──

        [Fact]
        public void AnalyzeCountsFilesAndSuggestsModes()
        {
            var a = FolderEngine.Analyze(MakeFolder("an"));
            Assert.Equal(2, a.FileCount);
            // 12 bytes of "alpha secret" plus 11 bytes of "beta secret" make 23.
            Assert.Equal(23, a.TotalBytes);
            Assert.Equal("Standard", a.SuggestedMode);

            var missing = FolderEngine.Analyze(Path.Combine(_dir, "none"));
            // A missing folder yields this single warning and the Basic suggestion.
            Assert.Equal(new[] { "⚠ Folder not found" }, missing.Warnings);
            Assert.Equal("Basic", missing.SuggestedMode);

            // Naming the folder OneDrive is enough to draw the sync warning and the Maximum
            // suggestion.
            var cloud = FolderEngine.Analyze(MakeFolder("OneDrive"));
            Assert.Contains("☁ OneDrive — sync will stop", cloud.Warnings);
            Assert.Equal("Maximum", cloud.SuggestedMode);
        }

        [Fact]
        public void RecoveryKeyIsSixGroupsOfSixHexDigits()
        {
            // Six groups of six uppercase hex digits joined by five hyphens, 41 characters in all.
            Assert.Matches(new Regex("^([0-9A-F]{6}-){5}[0-9A-F]{6}$"), FolderEngine.GenRecoveryKey());
        }

        [Fact]
        public void DecryptWithWrongPasswordLeavesNoOutputFile()
        {
            string src = Path.Combine(_dir, "p.txt"), enc = src + ".flk", dec = src + ".out";
            File.WriteAllText(src, "plain text here");
            Assert.True(VaultCrypto.Encrypt(src, enc, "right"));
            // A wrong key passes the padding check about once in 256 tries, so three are tried.
            int refused = 0;
            foreach (string pw in new[] { "wrong1", "wrong2", "wrong3" })
                if (!VaultCrypto.Decrypt(enc, dec, pw)) { refused++; Assert.False(File.Exists(dec)); }
            // At least one of the three wrong passwords must be refused, and each refusal must
            // leave no output file.
            Assert.NotEqual(0, refused);
            Assert.True(VaultCrypto.Decrypt(enc, dec, "right"));
            Assert.Equal("plain text here", File.ReadAllText(dec));
        }
    }
}
