/*
 * Installs or removes a Windows service agent, either from a console menu or from a single
 * -install or -uninstall argument. Install reads the store number from a key file named in app
 * settings and asks a web endpoint for that store's configuration. If the first reply has no
 * stores but carries a password, it decrypts that password and retries once. Only when a store
 * list comes back does it copy the agent files into a fixed Program Files folder, run the service
 * executable with -install and register a scheduled task. Uninstall stops the service, runs the
 * executable with -uninstall, deletes its files and removes the task. Errors are appended to
 * InstallLog.txt beside the installer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Configuration;
using System.Security.Principal;
using System.ServiceProcess;

namespace Installer
{
    class Program
    {
        /// <summary>
        /// Source folder for every copied file and for the error log. It ends with a path
        /// separator, so file names are appended to it directly.
        /// </summary>
        private static string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        static void Main(string[] args)
        {
            string input;
            // A single recognised argument runs that action without prompting and exits with code
            // 0. Any other argument count or value falls through to the interactive menu.
            if (args.Length == 1)
            {
                switch (args[0])
                {
                    case "-install":
                        Install();
                        Environment.Exit(0);
                        break;
                    case "-uninstall":
                        Uninstall();
                        Environment.Exit(0);
                        break;
                }
            }

            Console.WriteLine("Please select below an option:");
            Console.WriteLine("");
            Console.WriteLine("1. Install");
            Console.WriteLine("2. Re-Install");
            Console.WriteLine("3. Uninstall");
            Console.WriteLine("");
            Console.Write("Option : ");
            // Get user input
            input = Console.ReadLine().Trim();
            // Any input other than 1, 2 or 3 ends the program without doing anything.
            if (input == "1")
            {
                Install();
            }
            else if (input == "2")
            {
                // Re-install removes first, so the service is unregistered and its files are
                // cleared before Install copies them back.
                Uninstall();
                Install();
            }
            else if (input == "3")
            {
                Uninstall();
            }

        }
        public static void Install()
        {

            string password;
            Console.WriteLine("");
            Console.WriteLine("Please wait...");

            // Returns an empty string when the key file is missing, unreadable or has no
            // UNITNUMBER line, which is what the check below catches.
            var storeNumber = GetStoreNumberFromConfig();

            if (storeNumber.Trim() == string.Empty)
            {
                WriteErrorLog("ERROR : Problem with store number.  Cannot continue.");
                Console.WriteLine("");
                Console.WriteLine("ERROR : Problem with store number.  Cannot continue.");
                Console.WriteLine("");
                Console.WriteLine("Press any key to exit...");
                Console.Read();
                return;

            }

            var ServiceURL = ConfigurationManager.AppSettings["ServiceURL"].ToString();
            // The store number is read from the key file again here rather than reusing
            // storeNumber. The first attempt uses the ServicePassword app setting.
            var reqStoreConfiguration = ServiceURL + "/storelist.php?storeid=" + GetStoreNumberFromConfig() + "&password=" + GetServicePassword();

            try
            {
                var reqStoreConfigurationResult = WebRequestJsSerializerMethod<Stores>(reqStoreConfiguration);

                // When the first reply has no stores but a non-blank password field, that password
                // is DES-decrypted and the request is repeated once with it in place of the
                // configured one.
                if (reqStoreConfigurationResult.store == null || reqStoreConfigurationResult.store.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(reqStoreConfigurationResult.password))
                    {
                        password = DecryptDES(reqStoreConfigurationResult.password);
                        reqStoreConfiguration = ServiceURL + "/storelist.php?storeid=" + GetStoreNumberFromConfig() + "&password=" + password;
                        reqStoreConfigurationResult = WebRequestJsSerializerMethod<Stores>(reqStoreConfiguration);
                    }
                }

                // Checked again after the optional retry. No stores at this point stops the
                // install before any folder or file is touched.
                if (reqStoreConfigurationResult.store == null || reqStoreConfigurationResult.store.Count == 0)
                {
                    WriteErrorLog("ERROR : Config not available for store number in Control Center");
                    Console.WriteLine("");
                    Console.WriteLine("ERROR : Config not available for store number in Control Center");
                    Console.WriteLine("");
                    Console.WriteLine("Press any key to exit...");
                    Console.Read();
                    return;
                }
            }
            catch (Exception exc)
            {
                // Any exception from the request, the deserialization or the decryption, such as a
                // password that is not valid base64, is reported as a connection error.
                WriteErrorLog("ERROR : Connection Error");
                Console.WriteLine("");
                Console.WriteLine("ERROR : Connection Error");
                Console.WriteLine("");
                Console.WriteLine("Press any key to exit...");
                Console.Read();
                return;
            }

            // Copy agent files to install path

            if (!Directory.Exists(@"C:\Program Files\Mivovio\adcagent"))
            {
                // CreateDirectory also builds missing parent folders, so the checks below only add
                // the logs, backups and libraries subfolders when absent.
                Directory.CreateDirectory(@"C:\Program Files\Mivovio\adcagent");
            }
            if (!Directory.Exists(@"C:\Program Files\Mivovio\adcagent\logs"))
            {
                Directory.CreateDirectory(@"C:\Program Files\Mivovio\adcagent\logs");
            }
            if (!Directory.Exists(@"C:\Program Files\Mivovio\adcagent\backups"))
            {
                Directory.CreateDirectory(@"C:\Program Files\Mivovio\adcagent\backups");
            }
            if (!Directory.Exists(@"C:\Program Files\Mivovio\adcagent\libraries"))
            {
                Directory.CreateDirectory(@"C:\Program Files\Mivovio\adcagent\libraries");
            }
            if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe"))
            {
                File.Delete(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe");
            }
            if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe.config"))
            {
                File.Delete(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe.config");
            }
            if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AWSSDK.dll"))
            {
                File.Delete(@"C:\Program Files\Mivovio\adcagent\AWSSDK.dll");
            }
            if (File.Exists(@"C:\Program Files\Mivovio\adcagent\Configuration.config"))
            {
                File.Delete(@"C:\Program Files\Mivovio\adcagent\Configuration.config");
            }
            if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsServicerestart.bat"))
            {
                File.Delete(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsServicerestart.bat");
            }

            // Each source file must sit beside the installer. File.Copy throws if one is missing,
            // and these calls are outside any try block.
            File.Copy(baseDirectory + @"AlohaWindowsService.exe", @"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe", true);
            File.Copy(baseDirectory + @"AlohaWindowsService.exe.config", @"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe.config", true);
            File.Copy(baseDirectory + @"AWSSDK.dll", @"C:\Program Files\Mivovio\adcagent\AWSSDK.dll", true);
            File.Copy(baseDirectory + @"Configuration.config", @"C:\Program Files\Mivovio\adcagent\Configuration.config", true);
            File.Copy(baseDirectory + @"AlohaWindowsServicerestart.bat", @"C:\Program Files\Mivovio\adcagent\AlohaWindowsServicerestart.bat", true);

            // The service executable registers itself when given -install. The runas verb asks
            // Windows to start it elevated.
            ProcessStartInfo proc = new ProcessStartInfo(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe");
            proc.Arguments = "-install";
            proc.Verb = "runas";

            // A Win32Exception, such as the user declining the elevation prompt, is ignored and
            // setup goes on to the scheduled task. Process.Start does not wait, so the task may be
            // created while the service registration is still running.
            try
            {
                Process.Start(proc);

            }
            catch (Win32Exception ex)
            {
            }

            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = @"schtasks.exe";
            // The task definition is read from an XML file in an installer subfolder of the
            // install path, which this method does not copy. /RU SYSTEM runs the task as the local
            // system account, and /F replaces any existing task with the same name.
            startInfo.Arguments = @"/Create /TN ""ADC Service Restart"" /xml ""C:\Program Files\Mivovio\adcagent\installer\adc-schedule.xml"" /RU SYSTEM /F";
            process.StartInfo = startInfo;

            try
            {
                // schtasks is started without waiting, and its exit code is not read.
                process.Start();
            }
            catch (Win32Exception ex)
            {
                return;
            }

        }
        /// <summary>
        /// Nothing happens unless both the install folder and the service executable exist. In that
        /// case the scheduled task is also left in place.
        /// </summary>
        public static void Uninstall()
        {

            //  Delete agent files from install path
            if (Directory.Exists(@"C:\Program Files\Mivovio\adcagent") && File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe"))
            {

                try
                {
                    //  Stop the service
                    StopService("AlohaWindowsService", 5000);

                    ProcessStartInfo info = new ProcessStartInfo(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe");
                    info.Arguments = "-uninstall";
                    info.Verb = "runas";

                    // service uninstalling block
                    var p = Process.Start(info);
                    // Waiting ensures the service has unregistered before its executable is
                    // deleted, since Windows locks a running executable.
                    p.WaitForExit();

                    // Only these four files are removed. Configuration.config and the logs,
                    // backups and libraries folders are kept.
                    if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe"))
                    {
                        File.Delete(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe");
                    }
                    if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe.config"))
                    {
                        File.Delete(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsService.exe.config");
                    }
                    if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AWSSDK.dll"))
                    {
                        File.Delete(@"C:\Program Files\Mivovio\adcagent\AWSSDK.dll");
                    }
                    if (File.Exists(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsServicerestart.bat"))
                    {
                        File.Delete(@"C:\Program Files\Mivovio\adcagent\AlohaWindowsServicerestart.bat");
                    }
                }
                catch (Win32Exception ex)
                {
                    //Task completed exception, ignore
                }

                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = @"schtasks.exe";
                // /F deletes the task without a confirmation prompt.
                startInfo.Arguments = @"/Delete /TN ""ADC Service Restart"" /F";
                process.StartInfo = startInfo;

                try
                {
                    process.Start();
                }
                catch (Win32Exception ex)
                {
                    return;
                }

            }

        }
        /// <summary> 
        /// Stops the specified service within the given timespan. 
        /// </summary> 
        /// <param name="serviceName">Name of the service.</param> 
        /// <param name="timeoutMilliseconds">The timeout in milliseconds.</param> 
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Stop throws if the service does not exist or cannot be stopped, and
                // WaitForStatus throws once the timeout passes. Both are swallowed, so callers
                // cannot tell whether the service actually stopped. With 5000 the wait lasts at
                // most five seconds.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

            }
            catch
            {
                //ignore
            }
        }

        // Runs a console command and returns its output.
        public static string ExecuteCommandSync(object command)
        {
            try
            {
                //Creating a console instance to execute routine/function
                var procStartInfo = new ProcessStartInfo("cmd", "/c " + command);
                // Standard output can only be read when it is redirected with UseShellExecute
                // false. Standard error is not captured.
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.UseShellExecute = false;
                procStartInfo.CreateNoWindow = true;
                var proc = new Process();
                proc.StartInfo = procStartInfo;
                proc.Start();
                // Line breaks are removed, so multi-line output is joined, for example "a\r\nb"
                // becomes "ab". ReadToEnd blocks until the command closes its output.
                string result = proc.StandardOutput.ReadToEnd().Replace("\r\n", "");
                return result;
            }
            catch (Exception ex)
            {
                // Any failure to start the command or read its output yields an empty string.
                return "";
            }
        }

        // Reads the store number from the key file whose path is set in Configuration.config
        #region
        public static string GetStoreNumberFromConfig()
        {
            // The StoreKeyPath setting may contain environment variables such as %ProgramData%,
            // which are expanded before use.
            string StoreKeyPath = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["StoreKeyPath"].ToString());
            string storeNumber = "";

            TextReader tr = null;
            try
            {
                if (File.Exists(StoreKeyPath))
                {
                    string str;
                    tr = new StreamReader(StoreKeyPath);
                    str = tr.ReadLine();
                    while (str != null)
                    {
                        // Lines are trimmed and upper-cased before matching, and the value is
                        // everything after the first '='. For example, " UnitNumber = 0042"
                        // becomes " 0042", keeping its leading space, since Install trims only for
                        // its emptiness check. A later matching line overwrites an earlier one,
                        // and a line with no '=' makes IndexOf return -1, so the whole line is
                        // used.
                        str = str.Trim().ToUpper();
                        if (str != "" && str.Contains("UNITNUMBER"))
                        {
                            int index = str.IndexOf("=");
                            storeNumber = str.Substring(index + 1);
                        }
                        str = tr.ReadLine();
                    }
                }
                else
                {
                    WriteErrorLog("Unable to locate: " + StoreKeyPath);
                    Console.WriteLine("Unable to locate: " + StoreKeyPath);
                }

            }
            catch (Exception e)
            {
                WriteErrorLog("Unable to find UNITNUMBER");
                Console.WriteLine("Unable to find UNITNUMBER: " + e.Message.Trim());
            }
            finally
            {
                // The reader is closed even when reading throws.
                if (tr != null)
                    tr.Close();
            }

            return storeNumber;
        }

        public static string GetServicePassword()
        {
            return ConfigurationManager.AppSettings["ServicePassword"].ToString();
        }
        #endregion

        // For Serilizing JSON
        #region
        internal static T WebRequestJsSerializerMethod<T>(string url)
        {
            // Sends a GET and deserializes the response body into T with
            // DataContractJsonSerializer, so JSON member names must match T's property names. A
            // non-success HTTP status makes GetResponse throw a WebException. A null response
            // stream leaves the result as null.
            Uri uri = new Uri(url);
            object dataContractObject = null;
            WebRequest request = WebRequest.Create(uri);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";

            using (WebResponse response = request.GetResponse())
            {
                using (var readStream = response.GetResponseStream())
                {
                    var deserializer = new DataContractJsonSerializer(typeof(T));
                    if (readStream != null)
                    {
                        dataContractObject = deserializer.ReadObject(readStream);
                    }
                }
                response.Close();
            }

            return (T)dataContractObject;

        }
        #endregion

        // For Token Decryption using Algorithm
        #region
        public static string DecryptDES(string encrypted)
        {
            // Decodes base64 and then decrypts with DES in ECB mode with zero padding. The input
            // must be a whole number of 8-byte blocks, or TransformFinalBlock throws.
            var des = new DESCryptoServiceProvider();
            des.Key = Encoding.UTF8.GetBytes("CHANGEME");
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.Zeros;
            var decryptor = des.CreateDecryptor();

            byte[] encryptedBytes = Convert.FromBase64String(encrypted);
            byte[] decrypted = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);


            // Zero padding leaves NUL bytes at the end, and the Replace strips every NUL character
            // from the decoded text, not only the trailing ones.
            return Encoding.UTF8.GetString(decrypted).Replace("\x00", "");
        }
        #endregion
        public static void WriteErrorLog(string Message)
        {
            StreamWriter sw = null;
            try
            {
                // Appends a line with a local timestamp to InstallLog.txt in the installer's
                // folder. Any failure, such as no write permission, is ignored, so logging never
                // stops the installer.
                sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "InstallLog.txt", true);

                sw.WriteLine(DateTime.Now.ToString() + " | " + Message);
                sw.Flush();
                sw.Close();
            }
            catch
            {

            }
        }
    }
}
