/*
 * Drives the vault window. Analyze fills the report and suggested mode from the path box, and Lock
 * vaults that path with a fresh recovery key. The two unlock buttons act on the folder selected in
 * the list, by password or by recovery key. Each success is logged through AtlasAI.LogEvent, and
 * the list is reloaded after every lock or unlock attempt.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AtlasVaultGuardWpf
{
    public partial class MainWindow : Window
    {
        private const string Caption = "ATLAS VaultGuard\u2122";

        public MainWindow()
        {
            InitializeComponent();
            // Puts this tool's AtlasAI memory entries under the "vaultguard" prefix, as the memory
            // tests check.
            AtlasAI.Initialize("vaultguard");
            Refresh();
        }

        private void Refresh() { FolderList.ItemsSource = FolderEngine.LoadAll(); }
        private void Say(string text) { MessageBox.Show(this, text, Caption); }

        // ── Lock ──

        private void Analyze_Click(object sender, RoutedEventArgs e)
        {
            var a = FolderEngine.Analyze(PathBox.Text);
            AnalysisText.Text = a.FileCount + " files, " + a.TotalBytes + " bytes\n"
                + string.Join("\n", a.Warnings.Concat(a.Recommendations));
            ModeBox.SelectedItem = a.SuggestedMode;
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            // A new recovery key is made on every attempt, so the key from a failed lock is
            // discarded and never shown.
            string key = FolderEngine.GenRecoveryKey(), error, id;
            if (FolderEngine.Lock(PathBox.Text, NameBox.Text, (string)ModeBox.SelectedItem, PwBox.Password, key, out error, out id))
            {
                AtlasAI.LogEvent("lock", NameBox.Text);
                PwBox.Clear();
                Say("Folder locked. Save this Recovery Key now, it is shown only once:\n\n" + key);
            }
            else Say(error);
            Refresh();
        }

        // ── Unlock ──

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            var f = FolderList.SelectedItem as ProtectedFolder;
            string error;
            if (f == null) Say("Select a folder first");
            else Unlocked(f, FolderEngine.Unlock(f.Id, UnlockPwBox.Password, out error), error);
        }

        private void UnlockRecovery_Click(object sender, RoutedEventArgs e)
        {
            var f = FolderList.SelectedItem as ProtectedFolder;
            string error;
            if (f == null) Say("Select a folder first");
            else Unlocked(f, FolderEngine.UnlockRecovery(f.Id, RecoveryBox.Text.Trim(), out error), error);
        }

        /// <summary>
        /// Shared ending for both unlock paths: success clears both credential boxes, and the
        /// reload drops the unlocked folder from the list.
        /// </summary>
        private void Unlocked(ProtectedFolder f, bool ok, string error)
        {
            if (ok)
            {
                AtlasAI.LogEvent("unlock", f.DisplayName);
                UnlockPwBox.Clear(); RecoveryBox.Clear();
                Say("Folder unlocked: " + f.DisplayName);
            }
            else Say(error);
            Refresh();
        }

        // ── Assistant ──

        private async void Ask_Click(object sender, RoutedEventArgs e)
        {
            string question = QuestionBox.Text;
            string context = "ATLAS VaultGuard: " + FolderEngine.LoadAll().Count + " folders locked in the vault";
            AnswerText.Text = "…";
            // The code holds no licence key, so the service gets an empty one.
            var r = await Task.Run(() => AtlasAI.Ask("", question, context));
            AnswerText.Text = (r.Success ? r.Reply : r.Error) + "\nCredits left: " + r.CreditsLeft;
        }
    }
}
