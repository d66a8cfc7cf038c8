using System.IO;
using Xunit;

namespace LantaNixInstaller.Tests
{
    public class AddLantaNixListenerServiceTests
    {
        const string Exe = "AddLantaNixListenerService.exe";
        const string Name = "LantaNixListener";

        Sandbox sandbox = new Sandbox();

        [Fact]
        public void WrongArgumentCount_LogsUsage()
        {
            sandbox.Run(Exe, "only one");

            string message = Assert.Single(sandbox.EventLogMessages());
            Assert.StartsWith("AddListenerService takes 2 parameters", message);
            Assert.EndsWith("The actual length is: 1", message);
        }

        [Fact]
        public void Add_ReplacesTheServiceThroughSc()
        {
            string serviceExe = Path.Combine(sandbox.Dir, "LantaNix Listener.exe");
            File.WriteAllText(serviceExe, "");

            sandbox.Run(Exe, serviceExe, Name);

            Assert.Equal(new[]
            {
                new[] { "sc.exe", "stop", Name },
                new[] { "sc.exe", "delete", Name },
                new[] { "sc.exe", "create", Name, "binpath=", "\"" + serviceExe + "\"", "type=", "own", "type=", "interact",
                        "start=", "auto", "DisplayName=", Name },
                new[] { "sc.exe", "start", Name },
            }, sandbox.StubCalls());
        }

        [Fact]
        public void Remove_WhenTheExeIsGone_StopsAndDeletes()
        {
            sandbox.Run(Exe, Path.Combine(sandbox.Dir, "gone.exe"), Name, "REMOVE");

            Assert.Equal(new[]
            {
                new[] { "sc.exe", "stop", Name },
                new[] { "sc.exe", "delete", Name },
            }, sandbox.StubCalls());
        }

        [Fact]
        public void Add_WhenTheExeIsMissing_RunsNothing()
        {
            string serviceExe = Path.Combine(sandbox.Dir, "missing.exe");

            sandbox.Run(Exe, serviceExe, Name);

            Assert.Empty(sandbox.StubCalls());
            Assert.Contains(serviceExe + " doesn't exist", sandbox.EventLogMessages());
        }
    }
}
