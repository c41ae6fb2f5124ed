using System.Diagnostics;
using System.IO;
using Xunit;

namespace GartaLor.Tests
{
    [Collection("agent")]
    public class RegisterServiceTests
    {
        private readonly AgentFixture _f;

        public RegisterServiceTests(AgentFixture f)
        {
            _f = f;
        }

        [Fact]
        public void Code_RegistersTheMachine_AndWritesAgentTxt()
        {
            string dir = Run("Касса 1", out _);
            Assert.Contains(File.ReadAllText(Path.Combine(dir, "Agent.txt")), _f.Server.Agents);
        }

        [Fact]
        public void EmptyCode_RegistersNothing()
        {
            // Comparing the registered count before and after the run shows that no agent was
            // added.
            int agents = _f.Server.Agents.Count;
            string dir = Run("", out string output);
            Assert.Contains("empty code", output);
            Assert.False(File.Exists(Path.Combine(dir, "Agent.txt")));
            Assert.Equal(agents, _f.Server.Agents.Count);
        }

        /// <summary>
        /// Runs RegisterService.exe in a new folder, its config pointed at the stand-in, with code typed in.
        /// </summary>
        private static string Run(string code, out string output)
        {
            // A fresh folder for each run keeps one run's Agent.txt out of the next, and the two
            // copied files are all the program needs beside its config.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            foreach (var file in new[] { "RegisterService.exe", "Newtonsoft.Json.dll" })
                File.Copy(file, Path.Combine(dir, file));
            File.WriteAllText(Path.Combine(dir, "RegisterService.exe.config"),
                $"<configuration><appSettings><add key=\"RegisterUrl\" value=\"http://127.0.0.1:{AgentFixture.Port}/agents/register/\" /></appSettings></configuration>");
            var start = new ProcessStartInfo("mono", "RegisterService.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.WriteLine(code);
                // Closing stdin after the code ends the program's input, so it cannot wait for
                // more.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child process.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            return dir;
        }
    }
}
