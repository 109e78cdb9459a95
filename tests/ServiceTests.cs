/*
 * Tests the service host in temporary installs. The first test checks the --self-test result file,
 * then removes the bridge and expects exit code 1 with no file written. The other two tests start
 * the service with mono-service and wait for exactly one bridge worker started with --run-stdin.
 * They then check that SIGTERM to the service ends every process of that install, and that killing
 * the worker ends the service.
 */
using System.IO;
using Xunit;

namespace IrisViewBridge.Tests {
    public class ServiceTests {
        [Fact]
        public void SelfTestWritesItsResultOnlyWhenTheFixtureWorkerRuns() {
            string directory = Programs.Install(Programs.FreePort()), result = Path.Combine(directory, "out.json");
            Assert.Equal(0, Programs.Run("mono", "IrisViewBridgeService.exe --self-test " + result, directory));
            Assert.Equal("{\"ready\":true,\"terminated\":true}", File.ReadAllText(result));
            File.Delete(result);
            // With IrisViewBridge.exe gone, the self-test has no worker to run, so the second run
            // must exit with 1 and write nothing.
            File.Delete(Path.Combine(directory, "IrisViewBridge.exe"));
            Assert.Equal(1, Programs.Run("mono", "IrisViewBridgeService.exe --self-test " + result, directory));
            Assert.False(File.Exists(result));
        }

        [Fact]
        public void ServiceRunsItsWorkerUntilSigterm() {
            string directory = StartService();
            // mono-service writes its process id into the lock file named by -l, so the trimmed
            // file contents are the id to signal.
            Programs.Run("kill", "-TERM " + File.ReadAllText(Path.Combine(directory, "IrisViewBridge.lock")).Trim(), directory);
            // Matching on the folder alone counts every process whose command line names this
            // install, both service and worker.
            Assert.True(Programs.WaitFor(() => Programs.Processes(directory).Count == 0, 45));
        }

        [Fact]
        public void ServiceEndsWhenItsWorkerExits() {
            string directory = StartService();
            // SIGKILL cannot be caught, so the worker dies at once. Index 0 is the single worker
            // that StartService waited for.
            Programs.Run("kill", "-KILL " + Programs.Processes(directory + "/IrisViewBridge.exe", "--run-stdin")[0], directory);
            Assert.True(Programs.WaitFor(() => Programs.Processes(directory + "/IrisViewBridgeService.exe").Count == 0, 20));
        }

        private static string StartService() {
            string directory = Programs.Install(Programs.FreePort());
            // Run waits only for the mono-service command itself; the poll below is what confirms
            // that the worker has started.
            Programs.Run("mono-service", "-l:" + Path.Combine(directory, "IrisViewBridge.lock") + " -d:" + directory + " " + Path.Combine(directory, "IrisViewBridgeService.exe"), directory);
            Assert.True(Programs.WaitFor(() => Programs.Processes(directory + "/IrisViewBridge.exe", "--run-stdin").Count == 1, 30));
            return directory;
        }
    }
}
