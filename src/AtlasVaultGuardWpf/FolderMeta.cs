/*
 * Extends a listed folder's record with the salt and hash for its password and for its recovery
 * key, plus a string-to-string file map.
 */
using System.Collections.Generic;

namespace AtlasVaultGuardWpf
{
    public class FolderMeta : ProtectedFolder
    {
        public string PasswordSalt { get; set; }
        public string PasswordHash { get; set; }
        public string RecoveryKeySalt { get; set; }
        public string RecoveryKeyHash { get; set; }
        public Dictionary<string, string> FileMap { get; set; }
    }
}
