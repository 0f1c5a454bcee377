/*
 * Holds the result of analysing a folder: its file count and size, warning and advice lines, and a
 * suggested lock mode.
 */
using System.Collections.Generic;

namespace AtlasVaultGuardWpf
{
    public class FolderAnalysis
    {
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Recommendations { get; } = new List<string>();
        public string SuggestedMode { get; set; } = "Standard";
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
    }
}
