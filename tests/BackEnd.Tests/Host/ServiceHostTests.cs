/*
 * Runs the built service host as a separate process and checks it from outside. xUnit builds a new
 * instance of the class for each test, so each test gets its own temporary folder. The constructor
 * finds the repository root, copies the host's build output into that folder, picks a pair of free
 * loopback ports, and runs the setup script to prepare the data folder and database. StartService
 * launches mono-service against those copies, and Dispose kills any service still running and
 * deletes the folder. The three tests cover the first start with config files written, the client
 * certificate check, and a normal start answered by the example client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml.Linq;
using BackEnd.Tests.Database;
using ToolControlService;
using ToolControlSystem.Interfaces;
using Xunit;

namespace BackEnd.Tests.Host
{
    /// <summary>
    /// The service host started as README "Service host" says: a copy of the built host, a program
    /// data folder prepared by ToolControlServiceHost/setup-this-machine.sh (database "HostStart" through the
    /// stand-in), mono-service, and the example client calling over net.tcp on 127.0.0.1.
    /// </summary>
    public class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// The files the host's program config points to through configSource, in the order the
        /// first test expects them.
        /// </summary>
        private static readonly string[] sConfigFiles = { "extensions.config", "services.config", "bindings.config", "behaviors.config" };
        private readonly string mRoot;
        /// <summary>
        /// A new GUID per instance keeps the copies, data and lock file of different tests apart.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "HostStart_" + Guid.NewGuid().ToString("N"));
        private readonly string mHost;
        private readonly string mData;
        private readonly int mPort;
        private Process mService;

        public ServiceHostTests()
        {
            mRoot = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches the folder holding
            // BackEnd.sln.
            while (!File.Exists(Path.Combine(mRoot, "BackEnd.sln")))
            {
                mRoot = Path.GetDirectoryName(mRoot);
            }
            mHost = Path.Combine(mFolder, "host");
            mData = Path.Combine(mFolder, "data");
            string built = Path.Combine(mRoot, "ToolControlServiceHost", "bin", "Debug");
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the build folder, so subfolders are copied as
                // they are laid out there.
                string copy = Path.Combine(mHost, file.Substring(built.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The service listens on the port and the next one (streaming): both must be free.
            for (bool free = false; !free;)
            {
                // Port 0 lets the operating system choose a free port; it stays held while the
                // next port up is tried.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                mPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                var next = new TcpListener(IPAddress.Loopback, mPort + 1);
                try
                {
                    // If port + 1 is taken, Start throws a SocketException and the loop asks for a
                    // new port.
                    next.Start();
                    next.Stop();
                    free = true;
                }
                catch (SocketException)
                {
                }
                listener.Stop();
            }
            // The script is given the data folder, the port and a new database name, and finds the
            // copied host through HOST_BIN; it may run for up to five minutes.
            var setup = Run("bash", $"\"{mRoot}/ToolControlServiceHost/setup-this-machine.sh\" \"{mData}\" {mPort} {StandIn.NewDatabase("HostStart")}",
                out string output, TimeSpan.FromMinutes(5), ("HOST_BIN", mHost), ("SQLSERVER_STANDIN", StandIn.Server), ("SQLSERVER_STANDIN_SA_PASSWORD", StandIn.SaPassword));
            // The script's combined output becomes the failure message, so a failed setup shows
            // why.
            Assert.True(setup.ExitCode == 0, output);
        }

        public void Dispose()
        {
            // The service may already be gone, as in the first-start test, where it exits by
            // itself.
            if (mService != null && !mService.HasExited)
            {
                mService.Kill();
                mService.WaitForExit();
            }
            Directory.Delete(mFolder, true);
        }

        /// <summary>Runs a program to its end, or kills it once it has run for the limit.</summary>
        private static Process Run(string program, string arguments, out string output, TimeSpan limit, params (string Name, string Value)[] environment)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var variable in environment)
            {
                start.EnvironmentVariables[variable.Name] = variable.Value;
            }
            var process = Process.Start(start);
            // Both pipes are read asynchronously before waiting, so a child that fills one pipe
            // cannot block while nothing is reading it.
            var error = process.StandardError.ReadToEndAsync();
            var read = process.StandardOutput.ReadToEndAsync();
            // When the limit runs out, the process is killed and its exit code is whatever the
            // kill leaves, so callers that test ExitCode see a failure.
            if (!process.WaitForExit((int)limit.TotalMilliseconds))
            {
                process.Kill();
                process.WaitForExit();
            }
            // Result waits for both streams to close; stdout comes first and then stderr.
            output = read.Result + error.Result;
            return process;
        }

        private void StartService()
        {
            // --no-daemon keeps the service as this child process so Dispose can kill it, and the
            // lock file lives in the test folder.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:\"{mFolder}/host.lock\" \"{mHost}/ToolControlServiceHost.exe\"") { UseShellExecute = false };
            // The host reads its data folder from this variable instead of the usual program data
            // location.
            start.EnvironmentVariables["ProgramDataFolderOverride"] = mData;
            mService = Process.Start(start);
        }

        /// <summary>
        /// Joins the text of every Log_*.txt file the host wrote under its data folder.
        /// </summary>
        private string Log() => string.Join("", Directory.GetFiles(Path.Combine(mData, "Logs"), "Log_*.txt").Select(File.ReadAllText));

        [Fact]
        public void FirstStartWritesTheConfigFilesTheProgramConfigNamesAndExitsForRestart()
        {
            string preferences = Path.Combine(mData, "ServicePreferences.xml");
            // With the override flag false and the config files deleted, the host has to write the
            // files itself on start.
            File.WriteAllText(preferences, File.ReadAllText(preferences).Replace(
                "<IsServiceModelOverriddenByConfigFiles>true<", "<IsServiceModelOverriddenByConfigFiles>false<"));
            foreach (string file in sConfigFiles)
            {
                File.Delete(Path.Combine(mHost, file));
            }

            StartService();
            // The first start is expected to end on its own within 90 seconds, since the host
            // exits after writing the files.
            Assert.True(mService.WaitForExit(90000), "the first start did not exit");

            Assert.Contains("Config File was updated", Log());
            var program = XDocument.Load(Path.Combine(mHost, "ToolControlServiceHost.exe.config")).Root.Element("system.serviceModel");
            // The system.serviceModel sections must point to the four files, in sConfigFiles
            // order.
            Assert.Equal(sConfigFiles, program.Elements().Select(e => (string)e.Attribute("configSource")));
            var config = sConfigFiles.ToDictionary(f => f, f => XDocument.Load(Path.Combine(mHost, f)).Root);
            var service = config["services.config"].Element("service");
            Assert.Equal(typeof(SystemService).FullName, (string)service.Attribute("name"));
            var endpoints = service.Elements("endpoint").ToDictionary(e => (string)e.Attribute("contract"));
            // The device service uses the chosen port and the file stream service uses the next
            // one, the pair checked free in the constructor.
            Assert.Equal($"net.tcp://localhost:{mPort}", (string)endpoints[typeof(IDeviceService).FullName].Attribute("address"));
            Assert.Equal($"net.tcp://localhost:{mPort + 1}", (string)endpoints[typeof(IFileStreamService).FullName].Attribute("address"));
            var bindings = config["bindings.config"].Descendants("binding").Select(b => (string)b.Attribute("name"));
            // Every endpoint's bindingConfiguration must name a binding that bindings.config
            // defines.
            Assert.All(endpoints.Values, e => Assert.Contains((string)e.Attribute("bindingConfiguration"), bindings));
            // The behavior the service names must contain an element named after the one
            // registered extension, which is a ServiceCredentialsFromFileElement.
            var behavior = config["behaviors.config"].Descendants("behavior").Single(b => (string)b.Attribute("name") == (string)service.Attribute("behaviorConfiguration"));
            var extension = config["extensions.config"].Descendants("add").Single();
            Assert.NotNull(behavior.Element((string)extension.Attribute("name")));
            Assert.StartsWith("System.ServiceModel.Configuration.ServiceCredentialsFromFileElement, ", (string)extension.Attribute("type"));
        }

        [Fact]
        public void ClientCertificateCheckAcceptsTheServiceCertificateOnly()
        {
            // Loads the copied host and looks up the credentials type inside it by name, building
            // it from the location and credential attributes in behaviors.config.
            var host = Assembly.LoadFrom(Path.Combine(mHost, "ToolControlServiceHost.exe"));
            var behavior = XDocument.Load(Path.Combine(mHost, "behaviors.config")).Descendants("ServiceCredentialsFromFile").Single();
            var credentials = (ServiceCredentials)Activator.CreateInstance(host.GetType("System.ServiceModel.Description.ServiceCredentialsFromFile"),
                (string)behavior.Attribute("location"), (string)behavior.Attribute("credential"));
            var validator = credentials.ClientCertificate.Authentication.CustomCertificateValidator;
            var service = credentials.ServiceCertificate.Certificate;
            // A fresh certificate built from the service certificate's raw bytes passes; Validate
            // throws if it does not.
            validator.Validate(new X509Certificate2(service.RawData));

            // Another key's certificate with the service certificate's issuer and serial number.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -set_serial 0x{service.SerialNumber} -keyout \"{mFolder}/other.key\" " +
                $"-outform DER -out \"{mFolder}/other.cer\"", out _, TimeSpan.FromMinutes(1));
            var other = new X509Certificate2(Path.Combine(mFolder, "other.cer"));
            // Issuer and serial number match, so the rejection below cannot be based on those two
            // fields alone.
            Assert.Equal((service.Issuer, service.SerialNumber), (other.Issuer, other.SerialNumber));
            Assert.Throws<SecurityException>(() => validator.Validate(other));
        }

        [Fact]
        public void SecondStartOpensTheServiceHostAndTheExampleClientIsAnswered()
        {
            // Keeps the output of the last client run, which the asserts check.
            string output = null;
            StartService();
            var client = Path.Combine(mRoot, "ToolControlServiceHost", "ExampleClient", "bin", "Debug", "ExampleClient.exe");
            // Retries every two seconds for up to three minutes, and stops early if the service
            // process exits.
            for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromMinutes(3) && !mService.HasExited; Thread.Sleep(2000))
            {
                // Mono's listener can lose a connection (see DeviceServiceFixture.Connect): a client
                // that waits for long is ended, and the next one is started.
                var call = Run("mono", $"\"{client}\" net.tcp://127.0.0.1:{mPort}", out output, TimeSpan.FromSeconds(60));
                if (call.ExitCode == 0)
                {
                    break;
                }
            }

            // The client prints one line per call; these are its AdminLogIn and GetServiceInfo
            // results.
            Assert.Contains("AdminLogIn superuser: SuccessRenewalPeriodExpired", output);
            Assert.Contains($"GetServiceInfo: ToolControlService on localhost, port {mPort}, streaming port {mPort + 1}", output);
            // The host log must record that the service host opened.
            Assert.Contains("Service Host Opened", Log());
        }
    }
}
