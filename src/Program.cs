/*
 * Runs one session of a background data-collection client. The constructor does the startup gates:
 * it requires the SYSTEM account, sets up power optimizations, checks the executable's signature,
 * validates the state and properties INI files against the hash store, and stops if the client is
 * disabled. It also opens the FileVersioning transaction that Run later commits, so Run depends on
 * the constructor having run first. Run then hands off to the updater when needed, checks the
 * shutdown toggle, applies config-driven maintenance and the cloud control decision, builds and
 * uploads JSON files when collection is allowed, and commits state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Json;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod;
using ExitCode = IXVEVO.TouchpointAnalyticsClient.Core.TouchpointAnalyticsClientApplication.ExitCode;
using Microsoft.Win32;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration.SmartSupport;
using IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core;
using IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    internal class Program:IAnalyticsConsentHelper
    {
        private static IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.ILog LOG = global::IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager.GetLogger(typeof(Program)); 
        public static string ProgramFilesFolder = TouchpointAnalyticsClientConstants.ProgramFilesFolder;

        private const string PRE_RELEASE_STATE_ZIP_FORMAT = @"{0}\State.zip";
        private const string PRE_RELEASE_HISTORY_ZIP_FORMAT = @"{0}\History.zip";
        private const string PRE_RELEASE_JSONS_FOLDER_FORMAT = @"{0}\JSONs";

        private const string _className = "Core.Program";


        /// <summary>
        /// Log backlog limit in megabytes, used by ShrinkTALogs when the configuration has no
        /// general.TAbacklogSizeMB value.
        /// </summary>
        private const float DEFAULT_TALOG_BACKLOG_SIZE = 25;
        private const string BUNDLED_CONFIG_HASH = "Xwz9oZfNyBMe6JPG4YujhbkJlikNOMppG3lqJ7DhGs6GP7HyjvqjskgbWoA0/6tR0YSdP1N1UsNkMgdFvtkivg==";
        
        /// <summary>
        /// Kept as a field so the power setup object created in the constructor stays referenced
        /// for the life of this Program instance.
        /// </summary>
        PowerOptimizations _powerOptmizations = null;
        /// <summary>
        /// Upper size for each generated JSON, passed to JsonBuilder: 2 * 1024 * 1024 = 2,097,152
        /// bytes. In test mode Run may replace it with TestingProperties.MaxJsonSize before any
        /// JSON is built.
        /// </summary>
        int _maxJsonSize = 2 * 1024 * 1024;

        /// <summary>
        /// Each flag can turn off one startup gate. Setting mustCheckSignature to false also skips
        /// the INI hash validation, because that block requires both mustCheckSignature and
        /// validateIni.
        /// </summary>
        public Program(string[] args,bool mustCheckSignature=true,bool validateIni=true,bool setupPowerOptimization=true)
        {
            // Test-only path that exits straight away, before the account check.
            if (IXVEVO.TouchpointAnalyticsClient.Commons.Test.TestingProperties.Instance.TestEnableCoreCriticalCrash)
            {
                LOG.Error("Forcefully crash TouchpointAnalyticsClient to generate Critical logs.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED, true);
            }
            // Every later step runs only for the SYSTEM account; any other identity exits with
            // NOT_RUNNING_UNDER_SYSTEM.
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                string strLog = "Not running under system account. Quitting.";
                LOG.Warn(strLog);
                TouchpointAnalyticsClientApplication.ExitWithEventLog(ExitCode.NOT_RUNNING_UNDER_SYSTEM, strLog,false);
            }
            
            if(setupPowerOptimization)
            {
                // A failure in power setup is treated as fatal: it is logged and the process exits
                // with POWER_OPTIMIZATIONS_ERROR instead of carrying on without it.
                try
                {
                    _powerOptmizations = new PowerOptimizations();
                    _powerOptmizations.Setup();
                }
                catch (Exception e)
                {
                    string strLog = string.Format("PowerOptimizations::Setup, Error :: {0}", e);

                    LOG.Error(strLog);
                    TouchpointAnalyticsClientApplication.ExitWithEventLog(ExitCode.POWER_OPTIMIZATIONS_ERROR, strLog,false);
                }
            }

            // Used only in the startup log line, and only to mark test mode there.
            string buildConfiguration = "RELEASE";

            if (IXVEVO.TouchpointAnalyticsClient.Commons.Test.TestingProperties.Instance.TestMode)
                buildConfiguration += " (" + "TEST MODE" + ")";

            LOG.WarnFormat("Starting {0} ({1}) version {2} (running on CLR {3})", TouchpointAnalyticsClientConstants.ApplicationName, buildConfiguration, TouchpointAnalyticsClientConstants.ApplicationVersion, Environment.Version.ToString());
            if(args!=null)
                LOG.DebugFormat("Arguments: {0} ", string.Join(" ", args));

            if (mustCheckSignature)
            {
                // Checks the assembly that is running now, so a replaced executable fails before
                // any state is read. The expected value is the same one later used to check the
                // installer.
                FileInfo executable = new FileInfo(Assembly.GetExecutingAssembly().Location);

                if (!SecurityUtils.VerifyFileSignature(executable, "s+xVuPmY5VsNWS51m3Y/WS4k1NvLefTTEsiQkAuoBQZbOGqVYtPyVpO3MnM8aP9pjwnWFEB9OYJUsWEbWbF2Cw=="))
                {
                    string dialogMessage = string.Format("Touchpoint Analytics Client executable didn't pass digital signature validation. Execution aborted: [{0}]", executable.FullName);
                    EventLogUtils.WriteEntryInEvents(dialogMessage, EventLogEntryType.Error,WindowsEventCodes.SELF_CHECK_REPORTED_ERROR);
                    LOG.Fatal(dialogMessage);
                    TouchpointAnalyticsClientApplication.ExitWithEventLog(ExitCode.SELF_VALIDATION_FAILED, dialogMessage, false);
                }
            }
            // Stored in the shared context so that other components can read whether this process
            // is elevated.
            TouchpointAnalyticsClientContext.Instance.Elevated = ElevatedProcessVerifier.IsProcessElevated(Process.GetCurrentProcess());

            // Runs before BeginTransaction, so it is not inside the transaction that Run commits.
            NonMainTasks.MigrateV3DataIfNeeded();
            
            // Any write to State/Properties in this session will be transactioned in memory until Commit is called.
            FileVersioning.Instance.BeginTransaction();


            // Both operands are plain bools, so the non-short-circuit & gives the same result as
            // &&. The check runs only when both flags are true.
            if (mustCheckSignature & validateIni)
            {
                // Three outcomes matter here. A file with no hash entry is reset quietly, a file
                // whose digest differs is reset and reported to the Windows event log, and any
                // other result leaves the file as it is.
                var resultTouchpointAnalyticsClientStateIni = HashStore.Instance.Validate(Core.Objects.TouchpointAnalyticsClientStateIni.BackingFile);
                if (resultTouchpointAnalyticsClientStateIni == HashStore.HashMatchingResult.FILEDOESNTEXIST)
                {
                    LOG.Debug("STATE INI does not exist in hash store, deleting it");
                    Core.Objects.TouchpointAnalyticsClientStateIni.Reset();
                }  else if (resultTouchpointAnalyticsClientStateIni == HashStore.HashMatchingResult.DIGESTDOESNTMATCH)
                {
                    string logMessage = "-- SECURITY WARNING -- TouchpointAnalyticsClientState.ini has been tampered with, resetting it";
                    LOG.Warn(logMessage);
                    EventLogUtils.WriteEntryInEvents(logMessage, EventLogEntryType.Error, WindowsEventCodes.INI_FILE_TAMPERED);
                    Core.Objects.TouchpointAnalyticsClientStateIni.Reset();
                }
                

                // Same handling as the state file. In both reset cases logging is also restarted,
                // because the log setup is tied to this file.
                var resultTouchpointAnalyticsClientPropertiesIni = HashStore.Instance.Validate(Core.Objects.TouchpointAnalyticsClientPropertiesIni.BackingFile);
                if (resultTouchpointAnalyticsClientPropertiesIni == HashStore.HashMatchingResult.FILEDOESNTEXIST)
                {
                    LOG.Debug("PROPERTIES INI does not exist in hash store, deleting it");
                    Core.Objects.TouchpointAnalyticsClientPropertiesIni.Reset();

                    IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager.Shutdown();
                    //restart log process as file delete
                    TaLogManagement.InitializeLog(false);
                }
                else if (resultTouchpointAnalyticsClientPropertiesIni == HashStore.HashMatchingResult.DIGESTDOESNTMATCH)
                {
                    string logMessage = "-- SECURITY WARNING -- TouchpointAnalyticsClientProperties.ini has been tampered with, resetting it";
                    LOG.Warn(logMessage);
                    EventLogUtils.WriteEntryInEvents(logMessage, EventLogEntryType.Error, WindowsEventCodes.INI_FILE_TAMPERED);
                    Core.Objects.TouchpointAnalyticsClientPropertiesIni.Reset();

                    IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager.Shutdown();
                    //restart log process as file delete
                    TaLogManagement.InitializeLog(false);
                }
            }

            // Read after the INI validation, so the value checked comes from a reset file if the
            // previous file was missing from the hash store or tampered with.
            if (!IXVEVO.TouchpointAnalyticsClient.Core.Objects.TouchpointAnalyticsClientProperties.ApplicationEnabled)
            {
                var message = string.Format("IXVEVO Touchpoint Analytics Client is Disabled. It will now halt.");

                LOG.Info(message);
                
                TouchpointAnalyticsClientApplication.ExitWithEventLog(ExitCode.DISABLED, message, false);
            }
            // Only logged here; the result does not decide anything in this constructor.
            LOG.InfoFormat("Internet connection {0} available", NetworkUtils.InternetConnectionAvailable ? "is" : "isn't");

        }

        /// <summary>
        /// Required by IAnalyticsConsentHelper. Run passes this instance to
        /// AnalyticsShouldHelper.ShouldCollect, which receives this fixed name.
        /// </summary>
        public string Name
        {
            get
            {
                return "Program";
            }
        }

        /// <summary>
        /// Reads a value from HKEY_LOCAL_MACHINE and returns it as a string. A missing subkey, a
        /// missing value or any exception all return an empty string, never null, so callers can
        /// call Trim and ToLower on the result without checking for null.
        /// </summary>
        private string GetRegValue(string RegPath, string RegKey)
        {
            string RegValue = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPath))
                {
                    if (key != null)
                    {
                        object Value = key.GetValue(RegKey);
                        if (Value != null)
                        {
                            RegValue= Value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while fetching registry key", ex);
            }
            return RegValue;
        }

        /// <summary>
        /// Returns true only when SetValue finished. Any failure, including a subkey that
        /// OpenSubKey cannot open, is logged as a warning and returns false. The callers ignore the
        /// return value.
        /// </summary>
        private bool SetRegValue(string RegPath, string RegKey, string RegValue , Microsoft.Win32.RegistryValueKind registryValueKind)
        {
            bool flgSetReg = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPath, true))
                {
                    key.SetValue(RegKey, RegValue , registryValueKind);
                }
                flgSetReg = true;
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while setting registry key", ex);
            }
            return flgSetReg;
        }

        /// <summary>
        /// The order matters: the worker is attached before the local config is processed and the
        /// remote one fetched, so the final Notify reaches it. Any exception is logged and startup
        /// continues without the smart support config.
        /// </summary>
        private void InitSmartSupportConfig()
        {
            try
            {
                SmartSupportConfigDownloader smartSupportConfigDownloader = SmartSupportConfigDownloader.Instance;
                smartSupportConfigDownloader.Attach(SmartSupportConfigWorker.Instance);
                smartSupportConfigDownloader.ProcessLocalConfig();
                smartSupportConfigDownloader.DownloadOrCopyConfig();
                smartSupportConfigDownloader.Notify();

            }
            catch (Exception ex) { LOG.Error("Error in ManifestConfigDownloader :: " + ex.Message); }
        }

        private static void LogFatalMsg(string fatalMessage, WindowsEventCodes eventCode, ExitCode exitCode)
        {
            LOG.Fatal(fatalMessage);
            EventLogUtils.WriteEntryInEvents(fatalMessage, EventLogEntryType.Error, eventCode);
            TouchpointAnalyticsClientApplication.Exit(exitCode, true);
        }

        /// <summary>
        /// Hands control to the installer unless this process was launched by the installer, so an
        /// installer-started run does not start the installer again. It returns quietly when no
        /// installer path is configured, when the installer file is missing, or when its signature
        /// check fails.
        /// </summary>
        private void InvokeUpdaterIfNeeded()
        {
            var process = ProcessUtils.GetParentProcess();
            // The parent can be null, and the log line and the comparison that follows both handle
            // that case.
            LOG.Info("Parent process is: " + ((process == null) ? "[NULL]" : (process.ProcessName)));
            
            var installerExeName = Path.GetFileNameWithoutExtension(TouchpointAnalyticsClientConstants.InstallerExeName);

            // Compares case-insensitively against the installer file name without its extension,
            // since ProcessName has no extension. For example, a parent named "Setup" matches an
            // installer named "setup.exe".
            if (process == null || process.ProcessName.ToLower() != installerExeName.ToLower())
            {
                string installerPath = TouchpointAnalyticsClientConstants.InstallerPath;
                if (string.IsNullOrWhiteSpace(installerPath))
                {
                    LOG.Info($"No valid {installerExeName} path found.");
                    return;
                }

                FileInfo installerExe = new FileInfo(Path.Combine(installerPath, TouchpointAnalyticsClientConstants.InstallerExeName));
                LOG.Info($"{installerExeName} is exists at path '{installerExe?.FullName}' :: [{installerExe.Exists}]");
                if (!installerExe.Exists)
                {
                    LOG.Info($"Avoid to run {installerExeName}..!!");
                    return;
                }

                string cmdFile = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";
                // cmd waits 5 seconds and then starts the installer with --run. This process exits
                // right after Process.Start, so the installer starts after the client has had
                // those seconds to close.
                string cmdArgs = "/C timeout 5 & \"" + installerExe.FullName + "\"" + " --run";

                // Verify the certificate of the INSTALLER_EXE
                if (!SecurityUtils.VerifyFileSignature(installerExe, "s+xVuPmY5VsNWS51m3Y/WS4k1NvLefTTEsiQkAuoBQZbOGqVYtPyVpO3MnM8aP9pjwnWFEB9OYJUsWEbWbF2Cw=="))
                {
                    // A failed signature check is logged as information only and the client
                    // carries on with its normal run.
                    var signatureNotValidLogMessage = $"Installer/Updater EXE is not signed by IXVEVO.";
                    LOG.Info(signatureNotValidLogMessage);
                    EventLogUtils.WriteEntryInEvents(signatureNotValidLogMessage, EventLogEntryType.Information, WindowsEventCodes.SELF_CHECK_REPORTED_ERROR,
                        _className, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");

                    return;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                // The temp folder is used as the working directory, so the child cmd process does
                // not start in the client's own folder.
                startInfo.WorkingDirectory = Path.GetTempPath();
                startInfo.FileName = cmdFile;
                startInfo.Arguments = cmdArgs;

                LOG.Info("Quitting and running updater.");
                // The log is shut down before starting the child and exiting, so the log file is
                // released before the installer runs.
                TaLogManagement.ShutdownLog();
                Process.Start(startInfo);
                
                // The second argument is the negation of HashStore's EvilAfoot flag.
                TouchpointAnalyticsClientApplication.Exit(ExitCode.SUCCESS, !HashStore.Instance.EvilAfoot);
            }
        }

        /// <summary>
        /// Runs the client's work for this session. Every path ends in the finally block, which
        /// logs the finish and calls Exit with SUCCESS. Exceptions that reach the outer catch are
        /// only logged.
        /// </summary>
        internal void Run()
        {
            try
            {
                InvokeUpdaterIfNeeded();

                InterProcessCommunication Pipeclient = null;

                // check to see if the toggle is set to isShuttingDown to true.
                try
                {
                    // ReadBool returns a nullable bool. Comparing with == true treats a missing or
                    // unreadable value as false, so the shutdown check is skipped.
                    var isTaShuttingDown = TaConfigurationFile.Instance.ReadBool("general.isShuttingDown");
                    if (isTaShuttingDown == true)
                    {
                        LOG.Info($"Toggle is enabled for shutdown process. Trying connecting to TA service.");
                        Pipeclient = new InterProcessCommunication();

                        //if TA service is not running and ProcessTaService exits, check TA service before exiting the Core.
                        if (!Pipeclient.NamePipeConnected && !Pipeclient.IsTAServiceRunning())
                        {
                            LOG.Info($"Exiting core as can't connect to TA service using named pipe and TA service is not running");
                            TouchpointAnalyticsClientApplication.Exit(ExitCode.SUCCESS, true);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure during the pipe check is logged and ignored, and the rest of Run
                    // proceeds as if the toggle were off.
                    LOG.Error($"Exception while connecting TA Service via Namped-pipe");
                }

                // These maintenance steps catch their own exceptions, so a failure in one does not
                // stop the ones after it or the collection that follows.
                InitSmartSupportConfig();
                
                ForceDaasRecovery();

                UpdateCoreProcessPriority();

                ShrinkTALogs();

                // The JSON size override applies only when test mode is on and MaxJsonSize has a
                // value. Otherwise the 2 MB default stays.
                if (IXVEVO.TouchpointAnalyticsClient.Commons.Test.TestingProperties.Instance.TestMode)
                {
                    if (IXVEVO.TouchpointAnalyticsClient.Commons.Test.TestingProperties.Instance.MaxJsonSize.HasValue)
                    {
                        _maxJsonSize = IXVEVO.TouchpointAnalyticsClient.Commons.Test.TestingProperties.Instance.MaxJsonSize.Value;
                    }
                }

                NonMainTasks.DisableV3Task();
                CloudUploaderHandler cloudUploader = new CloudUploaderHandler();

                // this process needs to happen before we the conditional requirement of ProviderInstalled event processor,
                // the processing of this event was added so that it can be processed once the services are installed
                try
                {
                    // The cloud authentication result can end the session. Levels not listed here
                    // take no action and the run continues.
                    switch (cloudUploader.Authenticate())
                    {
                        case API.Cloud.Utils.ControlInterventionLevel.CONTROLLED_PERMANENT_UNINSTALL:
                            
                            // A successful uninstall exits with UNINSTALL_SUCCESS. If the
                            // uninstall fails, the client disables itself instead.
                            if (NonMainTasks.Uninstall())
                                TouchpointAnalyticsClientApplication.Exit(ExitCode.UNINSTALL_SUCCESS, true);

                            LOG.Fatal("*** WARNING | UNABLE TO UNINSTALL APPLICATION, DISABLING FUTURE EXECUTIONS! | WARNING ***");

                            // State writes are held in memory by the transaction opened in the
                            // constructor. Commit is needed before Exit so that the disabled flag
                            // is actually written.
                            Core.Objects.TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;

                            FileVersioning.Instance.Commit();

                            TouchpointAnalyticsClientApplication.Exit(ExitCode.UNABLE_TO_UNINSTALL, true);
                            break;

                        case API.Cloud.Utils.ControlInterventionLevel.PERMANENT_UNINSTALL:
                            LOG.Fatal("*** WARNING | APPLICATION REMOTELY DISABLED! | WARNING ***");

                            // Same pattern as the failed uninstall case: the flag is committed
                            // before exiting so later runs see the client as disabled.
                            Core.Objects.TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;

                            FileVersioning.Instance.Commit();

                            TouchpointAnalyticsClientApplication.Exit(ExitCode.DISABLED_BY_CONFIGURATION, true);
                            break;

                        case API.Cloud.Utils.ControlInterventionLevel.DISABLE_UPLOADS:
                            LOG.Warn("*** WARNING | PERMANENTLY DISABLING ALL UPLOADS! | WARNING ***");
                            // This case does not commit here. The flag is written by the Commit
                            // that follows the collection step, if the run gets that far.
                            BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled = false;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error while execution the cloud manager authentication process. Details: " + ex.Message);
                }

                // Stays null if JSON building is skipped or throws, and the upload step treats
                // that the same as an empty list.
                List<FileInfo> extractedFiles = null;
                // Runs before ShouldCollect, so any app-removal handling is done before the
                // collection decision is made.
                HPPrivacyHelper.HandleAppRemoval();
                if (AnalyticsShouldHelper.ShouldCollect(this,LOG))
                {                        
                    LOG.Warn($"{nameof(AnalyticsShouldHelper.ShouldCollect)}: True. Collecting data");
                    try
                    {
                        // A false result means the system is shutting down, so no providers run
                        // and the session ends without committing.
                        if (!SystemManager.Instance.NotifyCoreStatus())
                        {
                            LOG.Info("System is shutting down not running providers and exiting application. ");
                            TouchpointAnalyticsClientApplication.Exit(ExitCode.SUCCESS, false);
                            return;
                        }
                        //deriveList is already updated in above SystemManager.Instance.NotifyCoreStatus(); line
                        extractedFiles = new JsonBuilder(_maxJsonSize).GetFilesForProviders();
                    }
                    catch (Exception e)
                    {
                        // A failure while building JSON is only logged. extractedFiles stays null,
                        // so the upload step records that there is no file to upload.
                        string errorMessage = "Exception while generating JSON: " + e.Message;
                        LOG.Error(errorMessage, e);
                        EventLogUtils.WriteEntryInEvents(errorMessage, EventLogEntryType.Information,
                            WindowsEventCodes.COLLECT_JSON_EXECUTION_ERROR, _className, EventLogEntryType.Error, "HPTADiag");
                    }

                    //Sanity checks before doing upload call
                    if (!SystemManager.Instance.NotifyCoreStatus())
                    {
                        LOG.Info("system is shutting down not running providers and exiting application.");
                        TouchpointAnalyticsClientApplication.Exit(ExitCode.SUCCESS, false);
                        return;
                    }
                    try
                    {
                        // With a null or empty list no upload is tried, and only a "No data file
                        // to upload" event is written.
                        if (extractedFiles != null && extractedFiles.Count > 0)
                            cloudUploader.Process(extractedFiles, false);
                        else
                            EventLogUtils.WriteEntryInEvents("No data file to upload", EventLogEntryType.Information, WindowsEventCodes.NO_FILE_TO_UPLOAD, _className, EventLogEntryType.Error, "HPTADiag");
                        
                    }
                    catch (Exception e)
                    {
                        // Upload errors are logged and sent to the event log, and Run still goes
                        // on to commit state and clean up.
                        string errorMessage = "Exception while uploading data: " + e.Message;
                        LOG.Error(errorMessage, e);
                        EventLogUtils.WriteEntryInEvents(errorMessage, EventLogEntryType.Error, WindowsEventCodes.DATA_COLLECTION_REMOTE_NONI_ACCESS_ERROR);
                    }
                }
                else
                {
                    string logMessage = $"{nameof(AnalyticsShouldHelper.ShouldCollect)}: False. No data will be collected/uploaded";
                    EventLogUtils.WriteEntryInEvents(logMessage, EventLogEntryType.Information, WindowsEventCodes.NO_DATA_COLLECTED, _className, EventLogEntryType.Error, "HPTADiag");
                    LOG.Warn(logMessage);
                }
               
                // Writes every state and property change made during this run, including the
                // authentication decisions and the collection results.
                FileVersioning.Instance.Commit();

                // The JSON files are deleted after the commit unless the test JsonRetention flag
                // keeps them. The null-conditional call handles the case where no files were
                // built.
                if (!IXVEVO.TouchpointAnalyticsClient.Commons.Test.TestingProperties.Instance.JsonRetention)
                    extractedFiles?.ForEach(file => file.Delete());

                // Ends GPU helper processes whose parent is this process, so none are left running
                // after the client exits.
                KillChildProcess();
            }
            catch (Exception ex)
            {
                //since we don't exit application from main thread we need to catch exception
                LOG.Error(ex.Message);
            }
            finally
            {
                LOG.InfoFormat("Finishing {0}", TouchpointAnalyticsClientConstants.ApplicationName);

                TouchpointAnalyticsClientApplication.Exit(ExitCode.SUCCESS, false);
            }

        }

        private void KillChildProcess()
        {
            try
            {
                // Any exception is swallowed on purpose, so cleanup can never stop the final Exit
                // in Run's finally block.
                new GPUProcessInfoHandler().KillGpuProcessByParentId(Process.GetCurrentProcess().Id);
            }
            catch
            {
                //ignore all exceptions
            }
        }

        /// <summary>
        /// Repairs enrollment for the managed agent based on configured build versions. If the
        /// installed DisplayVersion equals the hotfix version, it deletes the persisted device data
        /// file. If a forced hardware key is configured and the installed build is older than the
        /// target, it fixes the enrollment registry values and restarts the agent service and then
        /// the watchdog service. Any exception in this work is logged as a warning.
        /// </summary>
        private void ForceDaasRecovery()
        {
            try
            {
                // Both version strings come from the configuration file. If either one is missing,
                // the Version constructor below throws and the outer catch skips the whole
                // recovery.
                bool? ForceHwKey = TaConfigurationFile.Instance.ReadBool("TPMKeys.ForceTPMHwKey");
                string TMNewBuildVersion = TaConfigurationFile.Instance.ReadString("TPMKeys.NewTPMBuildVersion");
                string RNewBuildVersion = TaConfigurationFile.Instance.ReadString("TPMRecoverKeys.NewTPMBuildVersion");
                string UpgradeCode = "{24CB35EB-F445-4061-8C3A-67D5631996C5}";
                string TMUninstallregkey = string.Empty;
                if (IsTMMSIInstalled())
                {
                    // The product code is looked up from the upgrade code. On 64-bit systems its
                    // uninstall entry is read under WOW6432Node. If no product code is found, the
                    // key stays empty and the version parse below fails, which ends the method
                    // through the outer catch.
                    string TMmsiinstalldetectpath = TaInstallerUtils.GetProductcodefromUpgradecode("{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}");
                    if (!string.IsNullOrEmpty(TMmsiinstalldetectpath))
                    {
                        TMUninstallregkey = Environment.Is64BitOperatingSystem ? "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + TMmsiinstalldetectpath
                            : ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + TMmsiinstalldetectpath);
                    }
                }
                else
                {
                    // IsTMMSIInstalled found the key in the native view, which is GetRegValue's view.
                    TMUninstallregkey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UpgradeCode;
                }
                string AgentPath = "SOFTWARE\\MellaDor\\IXVEVO Touchpoint Manager\\Agent";
                string TMRootPath = "SOFTWARE\\Policies\\MellaDor\\IXVEVO Touchpoint Manager";

                // GetRegValue returns an empty string when the entry or DisplayVersion is missing,
                // and new Version("") throws, so the recovery is skipped. For example,
                // DisplayVersion "4.5.1" with a target of "4.6.0" gives TMBuildVersion <
                // SpecifiedTMBuildVersion.
                Version TMBuildVersion = new Version(GetRegValue(TMUninstallregkey , "DisplayVersion"));
                Version SpecifiedTMBuildVersion = new Version(TMNewBuildVersion);
                Version HotFixExitDaaSBuildVersion = new Version(RNewBuildVersion);

                if (TMBuildVersion == HotFixExitDaaSBuildVersion)
                {
                    try
                    {
                        // A failure to delete the file is logged but does not stop the
                        // hardware-key check that follows.
                        TouchpointAnalyticsClient.Commons.Utils.FileSystemUtils.DeleteFile(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath);
                    }
                    catch (Exception ex)
                    {
                        LOG.Info("Exception while deleting DAAS Persisted deviceInfo file " + ex.Message);    
                    }

                }
                // ForceHwKey is nullable, so the check runs only when the value is exactly true.
                if (ForceHwKey == true && TMBuildVersion < SpecifiedTMBuildVersion)
                {
                    // Registry values are fixed only when hardware enrollment is set to "false"
                    // (trimmed, any case) and a device ID is present. The service restart below
                    // runs in either case, as long as the version condition holds.
                    if (GetRegValue(AgentPath, "HwIdEnrollment").Trim().ToLower().Equals("false")
                        && GetRegValue(TMRootPath, "deviceID").Trim().ToLower().Equals("") == false
                        )
                    {
                        SetRegValue(AgentPath, "HwIdEnrollment", "True", Microsoft.Win32.RegistryValueKind.String);
                        var retry_count_reg = 0;
                        // If the value is missing or not a number, TryParse leaves retry_count_reg
                        // at 0 and the reset is skipped.
                        int.TryParse(GetRegValue(AgentPath, "PersistedRetryCount"), out retry_count_reg);
                        if (retry_count_reg > 0)
                        {
                            SetRegValue(AgentPath, "PersistedRetryCount", "0", Microsoft.Win32.RegistryValueKind.DWord);
                        }
                        if (GetRegValue(AgentPath, "DeviceEnrolled").Trim().ToLower().Equals("false"))
                        {
                            SetRegValue(AgentPath, "DeviceEnrolled", "True", Microsoft.Win32.RegistryValueKind.String);
                        }
                    }
                    try
                    {
                        // Each service has a 120-second budget shared between its stop and its
                        // start. For example, if stopping the agent takes 30,000 ms, its start
                        // wait gets 120000 - 30000 = 90,000 ms.
                        int serviceOpsTimeOut = 120000; // 120 seconds
                        using (ServiceController agentService = new ServiceController("hpLHAgent"))
                        using (ServiceController watchDogService = new ServiceController("hpLHWatchdog"))
                        {
                            // Environment.TickCount gives milliseconds, so the difference between
                            // two readings is the time the stop took.
                            int millisec1 = Environment.TickCount;
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceOpsTimeOut);
                            // stop hpLHAgent if it is running
                            if (agentService.Status == ServiceControllerStatus.Running)
                            {
                                agentService.Stop();
                                agentService.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                            }
                            int millisec2 = Environment.TickCount;

                            timeout = TimeSpan.FromMilliseconds(serviceOpsTimeOut - (millisec2 - millisec1));

                            // start hpLHAgent if it is not in running state
                            if (agentService.Status == ServiceControllerStatus.Stopped)
                            {
                                agentService.Start();
                                agentService.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            }
                            // stop hpLHWatchdog if it is running
                            millisec1 = Environment.TickCount;
                            timeout = TimeSpan.FromMilliseconds(serviceOpsTimeOut);

                            if (watchDogService.Status == ServiceControllerStatus.Running)
                            {
                                watchDogService.Stop();
                                watchDogService.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            }
                            // start hpLHWatchdog if it is not in running state
                            millisec2 = Environment.TickCount;
                            timeout = TimeSpan.FromMilliseconds(serviceOpsTimeOut - (millisec2 - millisec1));

                            if (watchDogService.Status == ServiceControllerStatus.Stopped)
                            {
                                watchDogService.Start();
                                watchDogService.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            }
                        }

                    }
                    catch (Exception ex) {
                        LOG.Warn("Exception happened while trying to restart IXVEVO DaaS(TechPulse) services. Message: " + ex.Message);
                    }
                }

            }
            catch (Exception ex)
            {
                LOG.Warn("Exception happened while trying to recover IXVEVO DaaS(TechPulse) installation. Message: " + ex.Message);
            }
            
           
        }

        /// <summary>
        /// Returns true when the uninstall key for the fixed GUID cannot be opened in the registry
        /// view that matches the operating system's bitness (64-bit view on 64-bit Windows), and
        /// false when it can be opened.
        /// </summary>
        private static bool IsTMMSIInstalled()
        {
            bool isTMwithMSI = false;
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            var uninstallKey = Path.Combine(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", "{24CB35EB-F445-4061-8C3A-67D5631996C5}");
            if (RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, registryView, uninstallKey) == null)
            {
                isTMwithMSI = true;
            }
            return isTMwithMSI;
        }

        /// <summary>
        /// Changes this process's priority class only when the configuration holds a value that
        /// parses as a ProcessPriorityClass. Otherwise the priority is left as it is and the reason
        /// is logged at debug level.
        /// </summary>
        private static void UpdateCoreProcessPriority()
        {
            // Updating Core process priority
            var configSet = false;
            var corePriority = ProcessPriorityClass.Normal;
            try
            {
                var configKey = "ProviderThrottle.taCoreProcessPriority";
                var configCoreProcessPriority = TaConfigurationFile.Instance.ReadString(configKey);
                // Enum.TryParse without ignoreCase is case-sensitive, so "BelowNormal" parses but
                // "belownormal" does not. A null or missing value also fails and leaves configSet
                // false.
                if (Enum.TryParse(configCoreProcessPriority, out ProcessPriorityClass configPriority))
                {
                    LOG.Info(string.Format("CoreProcessPriority set in config.Set ProcessPriority of core is '{0}'", configPriority));
                    corePriority = configPriority;
                    configSet = true;
                }
                else
                    LOG.Debug(string.Format("Unable to get CoreProcessPriority value from config. Key : '{0}', value : '{1}'." +
                        "Set default ProcessPriority of core is '{2}'", configKey, configCoreProcessPriority, corePriority));
            }
            catch(Exception e)
            {
                LOG.Debug(string.Format("Error while getting CoreProcessPriority set default ProcessPriority of core is '{0}'." +
                        "Exception : {1}",corePriority , e));
            }

            try
            {
                // Config reading and the priority change are in separate try blocks. A failure to
                // read the config is logged on its own, and the priority change then does nothing
                // because configSet is still false.
                if (configSet)
                    System.Diagnostics.Process.GetCurrentProcess().PriorityClass = corePriority;
            }
            catch (Exception e)
            {
                LOG.Debug(string.Format("Error while updating CoreProcessPriority.Exception : {0}", e));
            }
        }

        /// <summary>
        /// To shrink log folder as per the size defined in IXVEVO TA configuration file. 
        /// In case of any exception, it is an no OP.
        /// </summary>
        private void ShrinkTALogs()
        {
            try
            {
                var configKey = "general.TAbacklogSizeMB";
                // ReadFloat returns a nullable value. A missing key falls back to
                // DEFAULT_TALOG_BACKLOG_SIZE, so with no setting the limit is 25 MB.
                var size = TaConfigurationFile.Instance.ReadFloat(configKey);
                float logDirectorySizeInMb = size.HasValue? size.Value : DEFAULT_TALOG_BACKLOG_SIZE;
                DirectoryInfo baseLogFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.ApplicationLogPath);
                if (baseLogFolder.Exists)
                {
                    // The FolderSizeManager instance is not kept; the work is done when it is
                    // constructed with the folder and the limit in megabytes. A missing log folder
                    // skips it entirely.
                    new FolderSizeManager(baseLogFolder, logDirectorySizeInMb);
                }
            }
            catch(Exception ex)
            {
                LOG.Warn($"Exception in ShrinkTALogs: {ex.Message}");
            }

        }
    }    
}
