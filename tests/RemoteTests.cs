/*
 * Runs separate Example processes on loopback: a host, Alice, on a free port, and clients that
 * join it with their own records. Each process is waited on until it prints its registration line.
 * The tests type commands into one process and wait for the reply lines, so remote effects are
 * checked only through what the processes print. The tests cover a host editing a client, an
 * admin-listed client reaching another client, a client without admin rights being refused, and
 * name resolution across peers.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // kskills across processes: a host Alice and clients joined to it, started the README's way.
    public class RemoteTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the host can
            // bind that port, though another process could take it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Once it has printed its registration, a host listens and a client has been listed.
        private static Example Start(string folder, string arguments)
        {
            var example = new Example(folder, arguments);
            example.WaitFor("endpoints registered.");
            return example;
        }

        private static Example Join(int port, string name, string records)
        {
            // Clients always get a folder with set turned off. Set on Bob still works in the first
            // test because the host's folder turns it on.
            return Start(Example.Folder(false), "client " + name + " localhost:" + port + " " + records);
        }

        private static string Uid(string[] output, string name)
        {
            // Picks out the numeric UID printed as "; Name [digits]" in the players listing.
            // Without a match, the result is an empty string.
            return Regex.Match(string.Join("\n", output), "; " + name + @" \[(\d+)\]").Groups[1].Value;
        }

        [Fact]
        public void HostChangesAClientsOwnRecords()
        {
            int port = FreePort();
            using (var alice = Start(Example.Folder(true), "host Alice " + port))
            using (var bob = Join(port, "Bob", "Swords=20 Run=-10 Axes=-6"))
            {
                alice.Type("kskills players");
                string uid = Uid(alice.WaitFor("Connected characters"), "Bob");
                alice.Type("kskills inspect Bob");
                // Requests are numbered per sending process, starting at #1. The four later
                // commands are therefore #2 to #5, and set is #4.
                alice.WaitFor("Sent 'inspect' to Bob (" + uid + "), request #1.");
                alice.WaitFor("Remote inspect completed [#1]: kskills inspect on Bob: 3 records; changed 0, failed 0. Swords[1]=20, Axes[7]=-6, Run[102]=-10");
                alice.Type("kskills half Bob");
                alice.Type("kskills reset Bob Run");
                alice.Type("kskills set " + uid + " Axes 3");
                alice.Type("kskills inspect Bob");
                alice.WaitFor("Remote set completed [#4]: Set Axes (7) -6 -> 3 for Bob");
                // Half turns Swords 20 into 10 and leaves the negative Run and Axes alone. Reset
                // turns Run -10 into 0, and set turns Axes -6 into 3.
                alice.WaitFor("Remote inspect completed [#5]: kskills inspect on Bob: 3 records; changed 0, failed 0. Swords[1]=10, Axes[7]=3, Run[102]=0");
            }
        }

        [Fact]
        public void AdminClientIsAnsweredFromAnotherClientsProcess()
        {
            int port = FreePort();
            string folder = Example.Folder(false);
            File.WriteAllText(Path.Combine(folder, "adminlist.txt"), "127.0.0.1\n");
            using (var alice = Start(folder, "host Alice " + port))
            using (var bob = Join(port, "Bob", "Swords=20"))
            using (var carol = Join(port, "Carol", "Clubs=5 Jump=-2"))
            {
                bob.Type("kskills players");
                // The listing seen by Bob must name the host and carry a UID for Carol.
                Assert.NotEmpty(Uid(bob.WaitFor("Connected characters: Host: Alice [me]"), "Carol"));
                bob.Type("kskills inspect Carol");
                // Bob's first request is #1, because numbering belongs to the requesting process,
                // not to the host.
                bob.WaitFor("Remote inspect completed [#1]: kskills inspect on Carol: 2 records; changed 0, failed 0. Clubs[3]=5, Jump[100]=-2");
            }
        }

        [Fact]
        public void ClientWithoutAdminIsDenied()
        {
            int port = FreePort();
            using (var alice = Start(Example.Folder(false), "host Alice " + port))
            using (var bob = Join(port, "Bob", "Swords=20"))
            {
                bob.Type("kskills players");
                // This host has no admin list, so Bob is refused, and the host logs the rejection.
                bob.WaitFor("Denied: only the host or players authorized in Valheim's server admin list can manage skills.");
                alice.WaitFor("Rejected unauthorized remote kskills request from peer ");
            }
        }

        [Fact]
        public void SharedNamesNeedAUidAndUnknownNamesAreNotConnected()
        {
            int port = FreePort();
            using (var alice = Start(Example.Folder(false), "host Alice " + port))
            using (var bob = Join(port, "Bob", "Swords=20"))
            using (var otherBob = Join(port, "Bob", "Axes=-4"))
            {
                // Two clients share the name Bob, so the name alone is ambiguous. Dave has never
                // joined, so he is reported as not connected.
                alice.Type("kskills inspect Bob");
                alice.Type("kskills inspect Dave");
                alice.WaitFor("Ambiguous player name. Use kskills players and target a numeric peer UID.");
                alice.WaitFor("Player not connected: Dave. Use kskills players. Offline characters cannot be edited.");
            }
        }
    }
}
