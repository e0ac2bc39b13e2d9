/*
 * Drives a single host process, Alice, through Example, feeding it console lines and checking the
 * exact lines it prints. Each run starts with three records: Swords 37, Run -12.5 and Axes -8.
 * Because the tests match whole reply texts, any change to the wording of an admin reply breaks
 * them. Run's allowSet flag goes to Example.Folder, and only the set tests depend on it.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    // kskills on the host's own character, typed on the host's console.
    public class HostTests
    {
        /// <summary>
        /// The expected record list is ordered by ID (1, 7, 102), not in the order given on the
        /// command line (Swords, Run, Axes).
        /// </summary>
        private const string Inspect = "kskills inspect on Alice: 3 records; changed 0, failed 0. ";

        private static string[] Run(bool allowSet, params string[] lines)
        {
            // Each Run starts a fresh host, so no record change carries over from one test to
            // another.
            using (var host = new Example(Example.Folder(allowSet), "host Alice 0 Swords=37 Run=-12.5 Axes=-8"))
            {
                foreach (string line in lines) host.Type(line);
                return host.Finish();
            }
        }

        [Fact]
        public void StartRegistersOnceAndPlayersListsTheHost()
        {
            string[] output = Run(false, "kskills players");
            // Single requires the registration line to appear exactly once.
            Assert.Single(output, line => line.EndsWith("Host-authorized skill administration RPC endpoints registered."));
            Assert.Contains("Connected characters: Host: Alice [me]", output);
        }

        [Fact]
        public void InspectListsEveryRecordAsMeAndByName()
        {
            string[] output = Run(false, "kskills inspect me", "kskills inspect alice");
            // "me" and the lowercase name "alice" both resolve to the host character, so the same
            // listing must appear twice.
            Assert.Equal(2, output.Count(line => line == Inspect + "Swords[1]=37, Axes[7]=-8, Run[102]=-12.5"));
        }

        [Fact]
        public void PreviewChangesNothing()
        {
            string[] output = Run(false, "kskills preview me", "kskills preview me Run", "kskills inspect me");
            // Preview without a skill counts only positive records: Swords 37 is the one record,
            // and Axes -8 and Run -12.5 are left out.
            Assert.Contains("kskills preview on Alice: 1 records; changed 0, failed 0. Swords[1]=37", output);
            Assert.Contains("Preview: reset Run (ID 102) on Alice: -12.5 -> 0 (NO change made).", output);
            Assert.Contains(Inspect + "Swords[1]=37, Axes[7]=-8, Run[102]=-12.5", output);
        }

        [Fact]
        public void HalfHalvesThePositiveRecords()
        {
            string[] output = Run(false, "kskills half me", "kskills inspect me");
            // Only positive records are halved: 37 becomes 18.5, and the negative Axes and Run
            // stay as they were.
            Assert.Contains("kskills half on Alice: 1 records; changed 1, failed 0. Swords[1]:37->18.5", output);
            Assert.Contains(Inspect + "Swords[1]=18.5, Axes[7]=-8, Run[102]=-12.5", output);
        }

        [Fact]
        public void ResetZeroesOneSkillAloneOrThePositiveRecords()
        {
            // A named reset zeroes that record even when it is negative (Run -12.5 -> 0). A reset
            // without a skill zeroes only positive records, so Axes stays -8.
            string[] output = Run(false, "kskills reset me Run", "kskills inspect me", "kskills reset me", "kskills inspect me");
            Assert.Contains("Reset ONLY Run (ID 102) on Alice: -12.5 -> 0. Other skills unchanged.", output);
            Assert.Contains(Inspect + "Swords[1]=37, Axes[7]=-8, Run[102]=0", output);
            Assert.Contains("kskills reset on Alice: 1 records; changed 1, failed 0. Swords[1]:37->0", output);
            Assert.Contains(Inspect + "Swords[1]=0, Axes[7]=-8, Run[102]=0", output);
        }

        [Fact]
        public void SetNeedsTheConfigSwitch()
        {
            // With the switch off, set is refused. The second run turns it on and the write goes
            // through.
            Assert.Contains("kskills set is disabled on the host. Enable 'Allow Host Test Set Command' for testing.", Run(false, "kskills set me Swords 12.5"));
            string[] output = Run(true, "kskills set me Swords 12.5", "kskills inspect me");
            Assert.Contains("Set Swords (1) 37 -> 12.5 for Alice", output);
            Assert.Contains(Inspect + "Swords[1]=12.5, Axes[7]=-8, Run[102]=-12.5", output);
        }

        [Fact]
        public void MistakesGetTheirErrorReplies()
        {
            // "1,5" is refused as a level and gets the finite-level usage line, so a comma is not
            // read as a decimal separator.
            string[] output = Run(true, "kskills inspect", "kskills boost me", "kskills reset me Bows", "kskills set me Swords 1,5");
            Assert.Contains("Specify a player: kskills inspect <player name or peer UID>. Use 'kskills players' to see connected players.", output);
            Assert.Contains("Unknown admin command. Use players, inspect, preview, half, reset or set.", output);
            Assert.Contains("Skill not found on target: Bows. Use its numeric ID from kskills inspect <player>.", output);
            Assert.Contains("Usage: kskills set <player> <existing skill ID/name> <finite raw level>.", output);
        }

        [Fact]
        public void SkillsResolveByNameOrNumericId()
        {
            // Names match without regard to case ("run"), and numbers match recorded IDs: 7 is
            // Axes, while 8 has no record. "--" is neither a name nor an ID.
            string[] output = Run(false, "kskills preview me run", "kskills preview me 7", "kskills preview me 8", "kskills preview me --");
            Assert.Contains("Preview: reset Run (ID 102) on Alice: -12.5 -> 0 (NO change made).", output);
            Assert.Contains("Preview: reset Axes (ID 7) on Alice: -8 -> 0 (NO change made).", output);
            Assert.Contains("Skill ID 8 is not recorded on the target character. No change made.", output);
            Assert.Contains("Invalid skill name; no change made.", output);
        }

        [Fact]
        public void SetWritesAFiniteRawLevelIntoAnExistingRecord()
        {
            // "1" picks Swords by its ID, and a level far below zero (-300) is accepted. Infinity
            // is refused as not finite, and a missing level gives the shorter usage line.
            string[] output = Run(true, "kskills set me 1 -300", "kskills set me Swords Infinity", "kskills set me Swords");
            Assert.Contains("Set Swords (1) 37 -> -300 for Alice", output);
            Assert.Contains("Usage: kskills set <player> <existing skill ID/name> <finite raw level>.", output);
            Assert.Contains("Usage: kskills set <player> <existing skill ID/name> <level>.", output);
        }
    }
}
