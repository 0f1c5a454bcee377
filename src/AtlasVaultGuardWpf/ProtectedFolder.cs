/*
 * Describes one locked folder as the list shows it: its id, shown name, original path, mode, lock
 * time and size.
 */
namespace AtlasVaultGuardWpf
{
    public class ProtectedFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string OriginalPath { get; set; }
        public string Mode { get; set; }
        public string LockedAt { get; set; }
        public long SizeBytes { get; set; }
    }
}
