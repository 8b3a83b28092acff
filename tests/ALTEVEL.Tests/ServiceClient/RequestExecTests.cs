/*
 * Runs service-client requests as real processes on a Unix system, using sh, sleep and /dev/zero.
 * The tests cover CommandRequest's output, input and timeout, and check that it leaves a running
 * openvpn process alone. They also cover OvpnRequest passing proxy credentials on stdin,
 * KillRequest, writing and removing PKCS#12 files, and KeyStore reading a CA thumbprint. Each test
 * that starts a process or folder ends it in finally.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Tests.ServiceClient
{
    public class RequestExecTests
    {
        [Fact]
        public async Task CommandReturnsStdoutStderrAndExitCode()
        {
            // ResultCode 0 means the request itself ran. The child's own exit status, 3 here, is
            // reported separately as ExitCode.
            var result = Assert.IsType<CommandResult>(await new CommandRequest("sh", "-c", "echo hello; echo oops >&2; exit 3").Exec());

            Assert.Equal(0, result.ResultCode);
            Assert.Equal("hello", result.Stdout!.Trim());
            Assert.Equal("oops", result.Stderr!.Trim());
            Assert.Equal(3, result.ExitCode);

            // Output beyond the pipe buffer and input read as a line.
            var large = Assert.IsType<CommandResult>(await new CommandRequest("sh", "-c", "read a; echo $a; head -c 200000 /dev/zero") { InputData = ["in"] }.Exec());
            Assert.Equal(0, large.ExitCode);
            Assert.StartsWith("in\n", large.Stdout);
            Assert.Equal(200003, large.Stdout!.Length);
        }

        [Fact]
        public async Task CommandLeavesOpenVpnRunning()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // A copy of sleep named openvpn gives a process with that name. WaitForExit(500)
            // returning false shows it was still running after the command.
            var openVpn = Path.Combine(dir, "openvpn");
            File.Copy("/bin/sleep", openVpn);
            File.SetUnixFileMode(openVpn, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using var running = Process.Start(openVpn, "30");
            try
            {
                Assert.Equal(0, (await new CommandRequest("true").Exec()).ResultCode);
                Assert.False(running.WaitForExit(500));
            }
            finally
            {
                running.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task CommandTimeoutEndsTheWait()
        {
            var watch = Stopwatch.StartNew();

            // A 300 timeout ends long before sleep's 30 seconds. The elapsed bound shows the wait
            // was cut short, and the non-zero ExitCode plus a Pid that GetProcessById no longer
            // finds show the child was ended.
            var result = Assert.IsType<CommandResult>(await new CommandRequest("sleep", "30") { Timeout = 300 }.Exec());

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"took {watch.Elapsed}");
            Assert.NotEqual(0, result.ExitCode);
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(result.Pid));
        }

        [Fact]
        public async Task OvpnSendsProxyUserAndPasswordAsLines()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var exe = Path.Combine(dir, "vpn.sh");
            var output = Path.Combine(dir, "out");
            // The script reads two lines and writes them as user|password. It writes to a
            // temporary file and then moves it, so the poll never sees a half-written file. It
            // then sleeps so the process stays running.
            File.WriteAllText(exe, $"#!/bin/sh\nread -r u; read -r p; echo \"$u|$p\" > {output}.tmp; mv {output}.tmp {output}; sleep 30\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var proxy = new ProxyConfig { Host = "proxy", Port = 8080, User = "user", Domain = "", PlainPassword = "pw" };
            var result = Assert.IsType<CommandResult>(await new OvpnRequest(exe) { Proxy = proxy }.Exec());
            Assert.Equal(0, result.ResultCode);
            try
            {
                // Polls for up to 50 × 100 ms = 5 seconds.
                for (var i = 0; i < 50 && !File.Exists(output); i++) await Task.Delay(100);
                Assert.Equal("user|pw", File.ReadAllText(output).Trim());
            }
            finally
            {
                // Kill(true) ends the whole process tree, the script and its sleep.
                Process.GetProcessById(result.Pid).Kill(true);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task KillEndsTheGivenProcess()
        {
            using var sleeper = Process.Start("sleep", "30");

            var result = await new KillRequest(sleeper.Id).Exec();

            Assert.Equal("success", result.Message);
            Assert.True(sleeper.WaitForExit(5000));
            // A second kill of the same, already exited id reports no_process instead of success.
            Assert.Equal("no_process", (await new KillRequest(sleeper.Id).Exec()).Message);
        }

        [Fact]
        public async Task Pkcs12IsWrittenWhereOpenVpnReadsItAndRemoved()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The keys subfolder does not exist yet, so AddPkcs12Request must create it for the
            // write to succeed.
            var path = Path.Combine(dir, "keys", "100.p12");
            try
            {
                Assert.Equal(0, (await new AddPkcs12Request(path, [1, 2, 3]).Exec()).ResultCode);
                Assert.Equal([1, 2, 3], File.ReadAllBytes(path));

                Assert.Equal(0, (await new RemovePkcs12Request(path).Exec()).ResultCode);
                Assert.False(File.Exists(path));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CAThumbprintIsReadFromPkcs12()
        {
            var now = DateTimeOffset.UtcNow;
            using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
            // The CA is marked as a certificate authority and the leaf at 387 is not, which tells
            // them apart inside the PKCS#12.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));

            using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var leafRequest = new CertificateRequest("CN=100", leafKey, HashAlgorithmName.SHA256);
            leafRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            using var leafPublic = leafRequest.Create(ca, now.AddDays(-1), now.AddDays(1), [1, 2, 3, 4]);
            using var leaf = leafPublic.CopyWithPrivateKey(leafKey);

            // The client certificate comes first, as in a key's PKCS#12.
            var pkcs12 = new X509Certificate2Collection { leaf, ca }.Export(X509ContentType.Pkcs12)!;

            // The CA's thumbprint is returned even though the leaf comes first. Bytes that are not
            // PKCS#12 throw a CryptographicException.
            Assert.Equal(ca.Thumbprint, KeyStore.GetCAThumbprint(pkcs12));
            Assert.ThrowsAny<CryptographicException>(() => KeyStore.GetCAThumbprint([1, 2, 3]));
        }
    }
}
