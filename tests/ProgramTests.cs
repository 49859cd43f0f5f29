/*
 * Runs the UninstallHelper executable as a child and checks its exit code and effects. With the
 * token, it ends processes named as the admin tool and service, returns 1 when one ignores
 * SIGTERM, and sends a pipe message to the admin tool, or to the server when no admin pipe exists.
 * Every process a test starts is killed when the test ends.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace UninstallHelper.Tests
{
    // One class, so that the tests run one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Only this exact argument makes the helper act; no argument or any other gives exit code
        /// 0 and no effect.
        /// </summary>
        private const string Token = "2o953mnvgu28o4nvmc23vm_:?";
        private readonly List<Process> started = [];

        private static int Run(params string[] args)
        {
            using var process = Process.Start("UninstallHelper", args);
            process.WaitForExit();
            return process.ExitCode;
        }

        // Starts sleep through a link, so under the link's name.
        private Process Start(string name, string prefix = "")
        {
            var link = Path.GetTempPath() + name;
            File.Delete(link);
            File.CreateSymbolicLink(link, "/bin/sleep");
            // Passing the link as $0 lets exec run it with argument 300, and exec replaces bash,
            // so the Process object tracks sleep itself; prefix runs first, as with a trap that
            // ignores SIGTERM.
            started.Add(Process.Start("bash", ["-c", prefix + "exec \"$0\" 300", link]));
            return started[^1];
        }

        private static string Read(NamedPipeServerStream pipe)
        {
            pipe.WaitForConnection();
            var reader = new BinaryReader(pipe);
            // The message is a little-endian 4-byte byte count, then UTF-16LE text; "KIKAPCS" has
            // 7 chars, so the count is 14.
            return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        public void Dispose() => started.ForEach(p => p.Kill());

        [Fact]
        public void WithoutTokenDoesNothing()
        {
            var admin = Start("TALTELOR Plus Admin");
            Assert.Equal(0, Run());
            Assert.Equal(0, Run("wrong"));
            Assert.False(admin.HasExited);
        }

        [Fact]
        public void EndsAdminToolAndService()
        {
            var admin = Start("TALTELOR Plus Admin");
            var service = Start("TALTELOR Plus Service");
            Assert.Equal(0, Run(Token));
            Assert.True(admin.WaitForExit(5000));
            Assert.True(service.WaitForExit(5000));
        }

        [Fact]
        public void ServiceIgnoringStopFails()
        {
            Start("TALTELOR Plus Service", "trap '' TERM; ");
            Assert.Equal(1, Run(Token));
        }

        [Fact]
        public void TellsAdminToolToClose()
        {
            using var admin = new NamedPipeServerStream("TaltelorPlusAdmin");
            using var server = new NamedPipeServerStream("TaltelorPlusServiceServer");
            var serverConnected = server.WaitForConnectionAsync();
            var run = Task.Run(() => Run(Token));
            Assert.Equal("KIKAPCS", Read(admin));
            Assert.Equal(0, run.Result);
            // The server pipe stays unconnected, so no shutdown is sent once the admin pipe took
            // the message.
            Assert.False(serverConnected.IsCompleted);
        }

        [Fact]
        public void TellsServerToShutDownWithoutAdminPipe()
        {
            using var server = new NamedPipeServerStream("TaltelorPlusServiceServer");
            var run = Task.Run(() => Run(Token));
            Assert.Equal("SHUTDOWN_SERVER_AT_UNINSTALL", Read(server));
            Assert.Equal(0, run.Result);
        }
    }
}
