/*
 * Checks the AtlasAI key-value memory that the tools share in one JSON file. Each key carries the
 * prefix of the last Initialize call, events are cut and kept out of the summary, and an
 * unparseable file reads as empty yet still takes writes. PlatformTests checks that a refused
 * reply comes back through Ask and that a second instance claim fails.
 */
using System;
using System.IO;
using System.Linq;
using AtlasPlatform;
using Xunit;

namespace AtlasVaultGuardWpf.Tests
{
    // The memory file lives under ApplicationData: .ci/run points it at a temporary folder.
    public class MemoryTests
    {
        private static readonly string MemFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenreTor", "Atlas", "memory.json");

        // ── Memory shared by the platform's tools ──

        [Fact]
        public void KeysStayUnderEachToolsPrefix()
        {
            AtlasAI.Initialize("other");
            AtlasAI.Remember("color", "red");
            AtlasAI.Initialize("vaultguard");
            // Initialize records lastSeen under the tool's prefix, starting with today's date, so
            // its first 10 characters match yyyy-MM-dd.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), AtlasAI.RecallFrom("vaultguard", "lastSeen").Substring(0, 10));
            // Recall reads only the current prefix, so other.color is not visible here as color.
            Assert.Equal("", AtlasAI.Recall("color"));
            Assert.Equal("red", AtlasAI.RecallFrom("other", "color"));

            AtlasAI.Remember("color", "blue");
            Assert.Equal("blue", AtlasAI.GetAllMemory()["vaultguard.color"]);
            // Forget removes only vaultguard.color, and other.color survives.
            AtlasAI.Forget("color");
            Assert.Equal("", AtlasAI.Recall("color"));
            Assert.Equal("red", AtlasAI.RecallFrom("other", "color"));
        }

        [Fact]
        public void EventsAreCutTo80AndLeftOutOfTheSummary()
        {
            AtlasAI.Initialize("vaultguard");
            AtlasAI.LogEvent("lock", new string('x', 100));
            // Event keys start with vaultguard.evt. and end with the event name, so only that
            // prefix and suffix are matched.
            var evt = AtlasAI.GetAllMemory().First(kv => kv.Key.StartsWith("vaultguard.evt.") && kv.Key.EndsWith(".lock"));
            Assert.Equal(new string('x', 80), evt.Value);

            string summary = AtlasAI.CrossAppSummary();
            Assert.Contains("vaultguard.lastSeen: ", summary);
            Assert.DoesNotContain(".evt.", summary);
        }

        [Fact]
        public void MalformedMemoryFileReadsAsEmpty()
        {
            AtlasAI.Initialize("vaultguard");
            File.WriteAllText(MemFile, "{ not json");
            Assert.Empty(AtlasAI.GetAllMemory());
            Assert.Equal("", AtlasAI.CrossAppSummary());
            AtlasAI.Remember("k", "v");
            Assert.Equal("v", AtlasAI.Recall("k"));
        }

    }

    public class PlatformTests
    {
        // ── Assistant and single instance ──

        [Fact]
        public void AssistantRefusalComesBackThroughAsk()
        {
            // The listener binds the default address used when ATLAS_API_URL is unset, and the
            // finally block closes it so later runs can bind again.
            var stub = AtlasApiStub.Program.Start("http://localhost:5057/");
            try
            {
                AiChatReply r = AtlasAI.Ask("", "How many folders are locked?", "ATLAS VaultGuard: 0 folders locked");
                Assert.False(r.Success);
                Assert.Equal(0, r.CreditsLeft);
                Assert.Contains("licence key not recognised", r.Error);
            }
            finally { stub.Close(); }
        }

        [Fact]
        public void SecondClaimInOneProcessIsRefused()
        {
            // A fresh name for each run keeps this claim from clashing with any other holder, and
            // the first claim's mutex stays held by the process.
            string name = "VaultTests" + Guid.NewGuid().ToString("N");
            Assert.True(AtlasApp.ClaimSingleInstance(name));
            Assert.False(AtlasApp.ClaimSingleInstance(name));
        }
    }
}
