using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Starts the Control Center stand-in and Installer.exe with mono as separate processes, the way a user runs them,
    // each case in its own empty working folder. The tests of this class run one at a time: they share port 8085.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder is taken as the repository root; every other
        /// path is built from it.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string InstallerFolder = Path.Combine(Repo, "Installer/bin/Debug/net48");
        static readonly string ShippedStores = Path.Combine(Repo, "stubs/ControlCenter/stores.json");
        const string AgentFolder = @"C:\Program Files\Mivovio\adcagent";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets fresh, empty working and
        /// IBERDIR folders.
        /// </summary>
        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string iberDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Process controlCenter;

        public void Dispose()
        {
            // Tests that call StopControlCenter themselves leave this null, so the process is not
            // killed twice.
            if (controlCenter != null)
            {
                StopControlCenter();
            }
            Directory.Delete(work, true);
            Directory.Delete(iberDir, true);
        }

        Process Mono(string exe, string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = work
            };
            // Putting the repository's stubs folder first on PATH (":"-separated) makes programs
            // the installer looks up by name resolve there before the system's.
            info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + info.EnvironmentVariables["PATH"];
            // The installer reads its key file through this variable; WriteKeyFile writes
            // DATA/Aloha.ini under the same folder.
            info.EnvironmentVariables["IBERDIR"] = iberDir;
            return Process.Start(info);
        }

        void StartControlCenter(string dataFile)
        {
            controlCenter = Mono(Path.Combine(Repo, "stubs/ControlCenter/bin/Debug/net48/ControlCenter.exe"), "http://localhost:8085/ \"" + dataFile + "\"");
            Assert.StartsWith("Control Center stand-in listening", controlCenter.StandardOutput.ReadLine());
        }

        // Returns the requests that the stand-in logged.
        string StopControlCenter()
        {
            controlCenter.Kill();
            controlCenter.WaitForExit();
            string requests = controlCenter.StandardOutput.ReadToEnd();
            controlCenter = null;
            return requests;
        }

        void WriteKeyFile(string unitNumber)
        {
            Directory.CreateDirectory(Path.Combine(iberDir, "DATA"));
            // UNITNUMBER is sent as the storeid query value: writing "1001" produces storeid=1001
            // in the logged requests.
            File.WriteAllText(Path.Combine(iberDir, "DATA/Aloha.ini"), "[Aloha]\nUNITNUMBER=" + unitNumber + "\n");
        }

        string Run(string exe, string arguments, string input = "")
        {
            var process = Mono(Path.Combine(InstallerFolder, exe), arguments);
            process.StandardInput.Write(input);
            // Closing standard input gives the child end-of-file, so a prompt that gets no piped
            // input cannot wait forever.
            process.StandardInput.Close();
            // Standard error is drained asynchronously while standard output is read, so a full
            // pipe on either side cannot stall the child.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            // Standard error is appended after standard output, so assertions can search error
            // messages as well.
            return output + error.Result;
        }

        bool AgentHas(string name)
        {
            string path = Path.Combine(work, AgentFolder + @"\" + name);
            return File.Exists(path) || Directory.Exists(path);
        }

        void AssertInstalled(string output)
        {
            foreach (var name in new[] { "AlohaWindowsService.exe", "AlohaWindowsService.exe.config", "AWSSDK.dll", "Configuration.config", "AlohaWindowsServicerestart.bat", "logs", "backups", "libraries" })
            {
                Assert.True(AgentHas(name), name + " is missing");
            }
            // Task creation is checked through the command text found in the output, with the
            // schedule XML under the agent's installer folder.
            Assert.Contains("schtasks /Create /TN ADC Service Restart /xml " + AgentFolder + @"\installer\adc-schedule.xml", output);
        }

        [Fact]
        public void InstallCopiesTheAgentAndCreatesTheTask()
        {
            StartControlCenter(ShippedStores);
            WriteKeyFile("1001");
            AssertInstalled(Run("Installer.exe", "-install"));
        }

        [Fact]
        public void MenuOptionTwoUninstallsThenInstalls()
        {
            StartControlCenter(ShippedStores);
            WriteKeyFile("1001");
            Run("Installer.exe", "-install");
            // With no arguments, the installer reads its menu choice from the piped input, here
            // option 2.
            string output = Run("Installer.exe", "", "2\n");
            // The pattern [\s\S]* crosses line breaks, so this requires the delete command to come
            // before the create command.
            Assert.Matches("schtasks /Delete /TN ADC Service Restart /F[\\s\\S]*schtasks /Create", output);
            AssertInstalled(output);
        }

        [Fact]
        public void UninstallDeletesTheTask()
        {
            StartControlCenter(ShippedStores);
            WriteKeyFile("1001");
            Run("Installer.exe", "-install");
            Assert.Contains("schtasks /Delete /TN ADC Service Restart /F", Run("Installer.exe", "-uninstall"));
        }

        [Fact]
        public void InstallRetriesWithThePasswordTheControlCenterSends()
        {
            string data = Path.Combine(iberDir, "stores.json");
            File.WriteAllText(data, "{\"password\":\"a-newer-password\",\"store\":[{\"StoreNumber\":\"1001\"}]}");
            StartControlCenter(data);
            WriteKeyFile("1001");
            AssertInstalled(Run("Installer.exe", "-install"));
            Assert.Contains("/storelist.php?storeid=1001&password=a-newer-password", StopControlCenter());
        }

        [Fact]
        public void InstallStopsWhenTheRetryFindsNoStore()
        {
            string data = Path.Combine(iberDir, "stores.json");
            // The password check passes on the retry, but the empty store list means no store
            // matches.
            File.WriteAllText(data, "{\"password\":\"a-newer-password\",\"store\":[]}");
            StartControlCenter(data);
            WriteKeyFile("1001");
            Assert.Contains("ERROR : Config not available for store number in Control Center", Run("Installer.exe", "-install"));
            Assert.False(AgentHas("AlohaWindowsService.exe"));
            Assert.Contains("/storelist.php?storeid=1001&password=a-newer-password", StopControlCenter());
        }

        [Theory]
        [InlineData(null, false, "ERROR : Problem with store number.  Cannot continue.")]
        [InlineData("9999", true, "ERROR : Config not available for store number in Control Center")]
        [InlineData("1001", false, "ERROR : Connection Error")]
        public void InstallStopsWithAnError(string unitNumber, bool controlCenterRunning, string error)
        {
            if (controlCenterRunning)
            {
                StartControlCenter(ShippedStores);
            }
            if (unitNumber != null)
            {
                WriteKeyFile(unitNumber);
            }
            Assert.Contains(error, Run("Installer.exe", "-install"));
            // InstallLog.txt is written to the shared installer build folder, so only its last
            // line is checked against this run's error.
            Assert.EndsWith(error, File.ReadAllLines(Path.Combine(InstallerFolder, "InstallLog.txt")).Last());
            Assert.False(AgentHas("AlohaWindowsService.exe"));
        }

        // Registering and running the service is the service control manager's: under Mono both calls throw.
        [Theory]
        [InlineData("-install", "NotImplementedException")]
        [InlineData("-uninstall", "NotImplementedException")]
        [InlineData("", "Use mono-service to start service processes")]
        public void AgentRegistersOrRunsTheService(string arguments, string expected)
        {
            string output = Run("AlohaWindowsService.exe", arguments);
            Assert.Contains(expected, output);
            // Only the run without arguments reaches ServiceBase.Run and its mono-service message;
            // the install and uninstall runs must not print it.
            Assert.Equal(arguments == "", output.Contains("mono-service"));
        }
    }
}
