/*
 * Checks Common's process lookup and kill helpers against real running processes, the sliding
 * window kept by TransferInfo, and how GetSolritraBaseUrl builds a base URL from the variable
 * named by BaseUrlVariable. The process test starts two copies of sleep and ends them one at a
 * time, first by pid and then by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SynoLix.Tests
{
    public class CommonTests
    {
        [Fact]
        public async Task ProcessChecksAndKillsEndRealProcesses()
        {
            // a copy of sleep under a name no other process has
            string dir = Directory.CreateTempSubdirectory("solritra-test-").FullName;
            string sleeper = Path.Combine(dir, "solritrasleep");
            File.Copy("/bin/sleep", sleeper);
            // Read and execute are set for the owner so the copy can be started.
            File.SetUnixFileMode(sleeper, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using Process first = Process.Start(sleeper, "60");
            using Process second = Process.Start(sleeper, "60");
            // The finally block kills both processes and removes the temporary directory even when
            // an assert fails.
            try
            {
                Assert.True(Common.IsProcessRunning("solritrasleep"));
                Assert.True(Common.IsProcessRunning(first.Id, "solritrasleep"));
                // The pid check also compares the name, so a live pid running another program
                // reports false.
                Assert.False(Common.IsProcessRunning(first.Id, "openvpn"));

                Assert.True(await Common.I.TaskKillProcessByPidAsync(first.Id));
                Assert.True(first.WaitForExit(5000));
                Assert.False(Common.IsProcessRunning(first.Id, "solritrasleep"));
                // Killing by pid ends only that process, so the second copy must still be running.
                Assert.False(second.HasExited);

                Assert.True(await Common.I.TaskKillProcessByNameAsync("solritrasleep"));
                Assert.True(second.WaitForExit(5000));
                Assert.False(Common.IsProcessRunning("solritrasleep"));
            }
            finally
            {
                first.Kill();
                second.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TransferInfoKeepsTheNewestValuesOfItsWindow()
        {
            // The window holds three values, so the fourth Add pushes out the first: down keeps 2,
            // 3, 4 and up keeps 20, 30, 40.
            Common.TransferInfo transferInfo = new Common.TransferInfo(3);
            for (int i = 1; i <= 4; i++)
            {
                transferInfo.Add(i, i * 10);
            }
            Assert.Equal(new double[] { 2, 3, 4 }, transferInfo.GetDownData());
            Assert.Equal(new double[] { 20, 30, 40 }, transferInfo.GetUpData());

            // ResetState empties the window.
            transferInfo.ResetState();
            Assert.Empty(transferInfo.GetDownData());
        }

        [Fact]
        public void BaseUrlsPointAtTheBaseThatTheSettingNames()
        {
            // The variable is saved and restored in the finally block so later tests see it
            // unchanged.
            string? saved = Environment.GetEnvironmentVariable(Common.BaseUrlVariable);
            try
            {
                Environment.SetEnvironmentVariable(Common.BaseUrlVariable, "http://127.0.0.1:5080/");
                // The result is the base from the variable plus the address type's name and a
                // slash.
                Assert.Equal("http://127.0.0.1:5080/api/", Common.GetSolritraBaseUrl(Common.SolritraAddressType.api));
                Assert.Equal("http://127.0.0.1:5080/account/", Common.GetSolritraBaseUrl(Common.SolritraAddressType.account));

                // With the variable unset, GetSolritraBaseUrl falls back to its default base.
                Environment.SetEnvironmentVariable(Common.BaseUrlVariable, null);
                Assert.Equal("https://status.vpn.example/", Common.GetSolritraBaseUrl(Common.SolritraAddressType.status));
            }
            finally
            {
                Environment.SetEnvironmentVariable(Common.BaseUrlVariable, saved);
            }
        }
    }
}
