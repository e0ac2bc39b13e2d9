using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    // The example started as the README starts it, in a folder of its own: lines are typed into
    // its console and what it prints is read back.
    internal sealed class Example : IDisposable
    {
        private readonly Process m_process;
        private readonly StringBuilder m_output = new StringBuilder();

        internal Example(string folder, string arguments)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\" " + arguments);
            start.WorkingDirectory = folder;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            m_process = Process.Start(start);
            m_process.OutputDataReceived += (sender, e) => { lock (m_output) { m_output.AppendLine(e.Data); Monitor.PulseAll(m_output); } };
            m_process.BeginOutputReadLine();
        }

        // A new working folder; allowSet writes the plug-in's cfg with 'set' allowed.
        internal static string Folder(bool allowSet)
        {
            string folder = Directory.CreateTempSubdirectory("kskills").FullName;
            if (!allowSet) return folder;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "Dordetor.UnifiedSkills.cfg"), "[Admin]\nAllow Host Test Set Command = true\n");
            return folder;
        }

        internal void Type(string line) { m_process.StandardInput.WriteLine(line); }

        // Waits until the text is printed and gives back every line printed so far.
        internal string[] WaitFor(string text)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            lock (m_output)
            {
                while (!m_output.ToString().Contains(text))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "Never printed: " + text + "\n" + m_output);
                    Monitor.Wait(m_output, left);
                }
                return Lines();
            }
        }

        // Ends input, as a user does, and gives back every line printed by then.
        internal string[] Finish()
        {
            m_process.StandardInput.Close();
            Assert.True(m_process.WaitForExit(20000));
            m_process.WaitForExit();
            lock (m_output) return Lines();
        }

        private string[] Lines() { return m_output.ToString().Split('\n').Select(line => line.TrimEnd('\r')).ToArray(); }

        public void Dispose()
        {
            if (!m_process.HasExited) m_process.Kill();
            m_process.Dispose();
        }
    }
}
