/*
 * Drives one Burn run of the bundle. The constructor reads the switches, the bundle definition and
 * the optional settings file, and stores the NAME=VALUE words of the command line in BundleParams.
 * It also writes the definition's enabled variables into the engine and subscribes to the engine's
 * Detect, Plan and Apply events. DetectBundleInstallState starts detection, and the detection
 * events feed MyBundlePlan. OnDetectComplete then either plans at once or waits for the UI to call
 * Plan. OnPlanComplete applies when the plan allows it, and OnApplyComplete turns Burn's status
 * into ResultCode before Finish. Each change the UI needs is announced through Notification, while
 * State moves through InstallBundleState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Intel.My.Bootstrapper.UX.Models;
using Intel.My.Globalization;
using Intel.My.Util;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WixWrapper;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// The view model compares states with &gt;=, so these values must keep this order: every state
    /// from Ready on counts as detection being over.
    /// </summary>
    public enum InstallBundleState
    {
        Initializing,
        Detecting,
        Ready,
        Planning,
        Applying,
        Finalize
    }

    /// <summary>
    /// The kind carried by MyBundleNotificationContext. Progress is sent for each Burn progress
    /// event, and ApplyComplete is also sent when a plan ends without being applied.
    /// </summary>
    public enum MyBundleNotificationType
    {
        DetectComplete,
        Progress,
        ApplyComplete,
        Error
    }

    /// <summary>
    /// The bundle being installed: its definition, settings and plan, driven by Burn's Detect, Plan
    /// and Apply events.
    /// </summary>
    public class MyInstallBundle
    {
        /// <summary>
        /// Set by the ignoreos switch; it makes EvaluateLaunchConditions skip the OS version range
        /// check.
        /// </summary>
        private bool _ignoreOS;
        /// <summary>
        /// Set by the ignorependingreboot switch; it makes EvaluateLaunchConditions skip the
        /// pending-reboot check.
        /// </summary>
        private bool _ignorePendingReboot;

        public MyInstallBundle(BootstrapperApplication ba, CommandLineOptions opts)
        {
            Engine = ba.Engine;
            // The displayfull switch forces the full window even when Burn's command asks for
            // passive or no UI. This choice later decides, in OnDetectComplete and Finish, whether
            // planning and exit happen without the user.
            Display = opts.GetSwitch("displayfull") ? Display.Full : ba.Command.Display;
            InstallAction = ba.Command.Action;
            UpgradeAction = RelatedOperation.None;
            WUMode = opts.GetSwitch("wumode");
            Strict = opts.GetSwitch("strict");
            PartialUpgrade = opts.GetSwitch("partialupgrade");
            _ignoreOS = opts.GetSwitch("ignoreos");
            _ignorePendingReboot = opts.GetSwitch("ignorependingreboot");

            BundlePaths = new MyInstallBundlePaths(Engine);
            Definition = new MyBundleDefinition();
            Definition.LoadXmlFile(BundlePaths.BundleDefinitionPath);
            Settings = new MyBundleSettings();
            // Settings are optional: when no file exists where SettingsPath looks, Settings keeps
            // the state of a newly created MyBundleSettings.
            if (File.Exists(BundlePaths.SettingsPath))
            {
                Settings.LoadXmlFile(BundlePaths.SettingsPath);
            }

            // NAME=VALUE words of the command line are handed to every package.
            BundleParams = new PackageParams();
#pragma warning disable 618
            // A null command line becomes empty, so the regex below never gets null input.
            string commandLine = ba.Command.CommandLine ?? "";
#pragma warning restore 618
            // Example: INSTALLDIR="C:\Program Files" FOO=1 /quiet gives INSTALLDIR = C:\Program
            // Files (quotes removed) and FOO = 1. The word /quiet has no '=', so it is not
            // matched.
            foreach (Match match in Regex.Matches(commandLine, "(?<name>[^\\s\"=]+)=(\"(?<value>[^\"]*)\"|(?<value>[^\\s\"]*))"))
            {
                BundleParams.SetProperty(match.Groups["name"].Value, match.Groups["value"].Value);
            }

            // Variables are written in this order, so a plain string variable with the same Id as
            // a localized one overwrites it. Only variables whose condition is absent or true
            // under Burn are written, and Enabled evaluates each condition as the loop reaches it.
            foreach (ConditionalVariable v in Enabled(Definition.L10NStringVariables))
            {
                Engine.StringVariables[v.Id] = GetLocalizedString(v.Value);
            }
            foreach (ConditionalVariable v in Enabled(Definition.StringVariables))
            {
                Engine.StringVariables[v.Id] = v.Value;
            }
            foreach (ConditionalVariable v in Enabled(Definition.NumericVariables))
            {
                // Int64.Parse and the Version constructor throw on a value they cannot parse, and
                // that exception leaves the constructor.
                Engine.NumericVariables[v.Id] = Int64.Parse(v.Value);
            }
            foreach (ConditionalVariable v in Enabled(Definition.VersionVariables))
            {
                Engine.VersionVariables[v.Id] = new Version(v.Value);
            }

            // Created after the variables are set and before the handlers below, all of which
            // forward into it.
            BundlePlan = new MyBundlePlan(this);

            ba.DetectBegin += OnDetectBegin;
            ba.DetectRelatedBundle += OnDetectRelatedBundle;
            // These handlers pass each detection and plan event to the plan. The plan handlers
            // write the requested state back into the event, so the plan decides what Burn does
            // with each package and MSI feature.
            ba.DetectPackageBegin += (s, e) => BundlePlan.DetectedPackage(e.PackageId);
            ba.DetectRelatedMsiPackage += (s, e) => BundlePlan.DetectPackageUpgrade(e.PackageId, e.Operation, e.ProductCode);
            ba.DetectMsiFeature += (s, e) => BundlePlan.DetectedPackageFeature(e.PackageId, e.FeatureId, e.State);
            ba.DetectPackageComplete += (s, e) => BundlePlan.DetectedPackageState(e.PackageId, e.State);
            ba.DetectComplete += OnDetectComplete;
            ba.PlanPackageBegin += (s, e) => e.State = BundlePlan.PlanPackage(e.PackageId, e.State);
            ba.PlanMsiFeature += (s, e) => e.State = BundlePlan.PlanPackageFeature(e.PackageId, e.FeatureId, e.State);
            ba.PlanComplete += OnPlanComplete;
            ba.Progress += OnProgress;
            ba.ApplyComplete += OnApplyComplete;

            State = InstallBundleState.Initializing;
        }

        public event EventHandler<MyBundleNotificationContext> Notification;

        public Engine Engine { get; private set; }
        public MyBundleDefinition Definition { get; private set; }
        public MyBundleSettings Settings { get; private set; }
        public MyBundleConfiguration Configuration { get; private set; }
        public MyInstallBundlePaths BundlePaths { get; private set; }
        public MyBundlePlan BundlePlan { get; private set; }
        public PackageParams BundleParams { get; private set; }

        public string ProductName
        {
            // The definition's product name wins; the WixBundleName variable is the fallback.
            get { return Definition.ProductName ?? Engine.StringVariables["WixBundleName"]; }
        }

        public Version Version
        {
            get { return Engine.VersionVariables["WixBundleVersion"]; }
        }

        public string BundleId
        {
            get { return Engine.StringVariables["WixBundleProviderKey"]; }
        }

        public string BundleTIC
        {
            get { return Engine.StringVariables["BundleTIC"]; }
        }

        public string Tag
        {
            get { return Engine.StringVariables["WixBundleTag"]; }
        }

        public string InstallPath
        {
            get
            {
                // A configured install directory from the settings wins over Burn's InstallFolder
                // variable; null and empty both fall through to the variable.
                if (!string.IsNullOrEmpty(Settings.EffectiveInstallDir))
                {
                    return Settings.EffectiveInstallDir;
                }
                return Engine.StringVariables["InstallFolder"];
            }
        }

        public bool IsInstalled { get; private set; }
        public LaunchAction InstallAction { get; set; }
        public RelatedOperation UpgradeAction { get; set; }
        public bool PartialUpgrade { get; private set; }
        public bool WUMode { get; private set; }
        public bool Strict { get; private set; }
        public bool RebootRequired { get; set; }
        public Display Display { get; private set; }
        public InstallBundleState State { get; private set; }
        public int ResultCode { get; private set; }
        public int Progress { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// With no id, the cached EffectiveConfig is taken, else the configuration of the detected
        /// hardware.
        /// </summary>
        public void SelectConfiguration(string configId)
        {
            // Null means use the stored id. An empty string, whether passed in or stored, triggers
            // hardware detection instead, so passing "" forces detection even when a configuration
            // was saved.
            if (configId == null)
            {
                configId = Settings.EffectiveConfigurationId;
            }
            if (string.IsNullOrEmpty(configId))
            {
                Settings.DetectConfiguration();
            }
            else
            {
                Settings.SelectConfiguration(configId);
            }
            // Configuration is set only here, so anything that reads it, such as SaveSettings in
            // the view model, needs this call first.
            Configuration = Settings.EffectiveConfiguration;
            Engine.Log(LogLevel.Standard, "Selected configuration '" + Configuration.Id + "'"
                + (Settings.DetectedHardwareId != null ? " for hardware '" + Settings.DetectedHardwareId + "'" : "")
                + (Settings.HardwareNotDetectedMessage != null ? " (" + Settings.HardwareNotDetectedMessage + ")" : "") + ".");
        }

        /// <summary>
        /// The first failing condition ends the run with its message and result 1603.
        /// </summary>
        public void EvaluateLaunchConditions()
        {
            LaunchConditions conditions = Definition.LaunchConditions;
            // A definition without launch conditions passes every check.
            if (conditions == null)
            {
                return;
            }

            string failure = null;
            // Checks run in this order and stop at the first failure: OS range, elevation, battery
            // (only when a minimum above zero is set), then a pending reboot. Each message goes
            // through GetLocalizedString and then Burn's FormatString.
            if (!_ignoreOS && !IsSupportedOS(conditions))
            {
                failure = conditions.UnsupportedOSErrorMessage ?? "Unsupported operating system.";
            }
            else if (conditions.RequirePrivileged && !Engine.EvaluateCondition("Privileged"))
            {
                failure = conditions.RequirePrivilegedErrorMessage ?? "Administrator rights are required.";
            }
            else if (conditions.MinBatteryLevel > 0 && !conditions.IsSufficientBattery(SystemInfo.GetBatteryLevel()))
            {
                failure = conditions.MinBatteryLevelErrorMessage ?? "The battery level is too low.";
            }
            else if (!_ignorePendingReboot && Engine.EvaluateCondition("RebootPending"))
            {
                failure = "IDS_RebootPendingMsg";
            }

            if (failure != null)
            {
                ErrorMessage = ResolveBurnVariables(GetLocalizedString(failure));
                Engine.Log(LogLevel.Error, "Launch condition failed: " + ErrorMessage);
                // The run is marked final and the UI is told through an Error notification. Unlike
                // Finish, this does not end the message loop.
                ResultCode = 1603;
                State = InstallBundleState.Finalize;
                Notify(MyBundleNotificationType.Error, ErrorMessage);
            }
        }

        public void DetectBundleInstallState()
        {
            // Earlier package detections are cleared before Burn starts a new detect; Burn answers
            // through the Detect handlers wired in the constructor.
            State = InstallBundleState.Detecting;
            BundlePlan.ResetDetection();
            Engine.Detect();
        }

        public void Plan(LaunchAction action)
        {
            // InstallAction is overwritten with the chosen action before Burn plans;
            // OnPlanComplete runs next.
            InstallAction = action;
            State = InstallBundleState.Planning;
            Engine.Plan(action);
        }

        public string GetLocalizedString(string id)
        {
            return WxlLocalization.GetString(id);
        }

        public string ResolveBurnVariables(string text)
        {
            return Engine.FormatString(text);
        }

        public List<string> GetLogFiles()
        {
            // For planned packages A and B it looks up WixBundleLog, WixBundleLog_A and
            // WixBundleLog_B. A name whose variable is unset, or whose file does not exist, is
            // left out, so the list can be empty.
            List<string> names = new List<string>();
            names.Add("WixBundleLog");
            foreach (string packageId in BundlePlan.PackagePlanNames)
            {
                names.Add("WixBundleLog_" + packageId);
            }

            List<string> files = new List<string>();
            foreach (string name in names)
            {
                if (Engine.StringVariables.Contains(name) && File.Exists(Engine.StringVariables[name]))
                {
                    files.Add(Engine.StringVariables[name]);
                }
            }
            return files;
        }

        /// <summary>
        /// Copies the logs into CommonApplicationData\(product name)\Logs; a log that cannot be
        /// copied is skipped.
        /// </summary>
        public void ArchiveLogFiles(List<string> files)
        {
            string logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, "Logs");
            foreach (string file in files)
            {
                try
                {
                    // Directory creation sits inside the per-file try, so an empty list creates
                    // nothing, and a failure to create the directory is logged once per file.
                    // Copies with the same file name are overwritten.
                    Directory.CreateDirectory(logsPath);
                    File.Copy(file, Path.Combine(logsPath, Path.GetFileName(file)), true);
                }
                catch (Exception ex)
                {
                    Engine.Log(LogLevel.Error, "Unable to archive log '" + file + "': " + ex.Message);
                }
            }
        }

        public void PostRunCleanup()
        {
            if (File.Exists(BundlePaths.BSUtilitySettingsPath))
            {
                File.Delete(BundlePaths.BSUtilitySettingsPath);
            }
        }

        private IEnumerable<ConditionalVariable> Enabled(List<ConditionalVariable> variables)
        {
            // A null list yields nothing, and an item with no condition is always yielded.
            if (variables == null)
            {
                yield break;
            }
            foreach (ConditionalVariable v in variables)
            {
                if (v.Condition == null || Engine.EvaluateCondition(v.Condition))
                {
                    yield return v;
                }
            }
        }

        private bool IsSupportedOS(LaunchConditions conditions)
        {
            // Both bounds are inclusive: only a VersionNT strictly below the minimum or above the
            // maximum fails, and a bound that is not set is not checked.
            Version os = Engine.VersionVariables["VersionNT"];
            if (conditions.MinOSVersion != null && os < Engine.NormalizeVersion(new Version(conditions.MinOSVersion)))
            {
                return false;
            }
            if (conditions.MaxOSVersion != null && os > Engine.NormalizeVersion(new Version(conditions.MaxOSVersion)))
            {
                return false;
            }
            return true;
        }

        private void Notify(MyBundleNotificationType type, string message)
        {
            // The handler is copied first, so a listener removed between the check and the call
            // cannot leave null to invoke.
            EventHandler<MyBundleNotificationContext> handler = Notification;
            if (handler != null)
            {
                handler(this, new MyBundleNotificationContext(type, message, ResultCode));
            }
        }

        private void OnDetectBegin(object sender, DetectBeginEventArgs e)
        {
            // Whether Burn found this bundle already installed; the UI shows it as IsInstalled.
            IsInstalled = e.Installed;
        }

        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Only major upgrades and downgrades are recorded; other operations leave
            // UpgradeAction as it was, starting from None. With several related bundles the last
            // one reported wins, and the legacy feature settings are applied again for each major
            // upgrade.
            if (e.Operation == RelatedOperation.MajorUpgrade)
            {
                UpgradeAction = e.Operation;
                if (Definition.UpgradeCompatibility != null)
                {
                    Definition.InitializeSelectableFeatureMigration();
                    BundlePlan.ApplyLegacyFeatureSettings(Definition.UpgradeCompatibility);
                }
            }
            else if (e.Operation == RelatedOperation.Downgrade)
            {
                UpgradeAction = e.Operation;
            }
        }

        /// <summary>
        /// With no full UI the command's action is planned at once; a modify needs the UI.
        /// </summary>
        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            BundlePlan.DetectionComplete(e.Status);
            State = InstallBundleState.Ready;
            Notify(MyBundleNotificationType.DetectComplete, null);
            // Example: passive with Install plans now, and so does passive with Modify. Full waits
            // for the user, and so does None with Modify.
            if (Display != Display.Full && !(Display == Display.None && InstallAction == LaunchAction.Modify))
            {
                Plan(InstallAction);
            }
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            BundlePlan.PlanComplete();
            // When the plan refuses to apply, Apply is never called and the run ends with result
            // code 112.
            if (BundlePlan.CheckApply())
            {
                State = InstallBundleState.Applying;
                Engine.Apply(IntPtr.Zero);
            }
            else
            {
                ResultCode = 112;
                Finish();
            }
        }

        private void OnProgress(object sender, ProgressEventArgs e)
        {
            // Burn's OverallPercentage is stored as reported.
            Progress = e.OverallPercentage;
            Notify(MyBundleNotificationType.Progress, null);
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // This handler only ever sets RebootRequired to true, so a true value set earlier
            // through the public setter is kept.
            if (e.Restart == ApplyRestart.RestartRequired)
            {
                RebootRequired = true;
            }
            if (HResult.Failed(e.Status))
            {
                // Only the low 16 bits of a failed HRESULT are kept: 0x80070643 becomes 0x643,
                // which is 1603.
                ResultCode = e.Status & 0xFFFF;
            }
            else
            {
                // On success the result is 3010 when a restart is needed, else 0.
                ResultCode = RebootRequired ? 3010 : 0;
            }
            Finish();
        }

        private void Finish()
        {
            State = InstallBundleState.Finalize;
            Notify(MyBundleNotificationType.ApplyComplete, null);
            // With the full window the loop keeps running until the user closes it; otherwise the
            // run exits here.
            if (Display != Display.Full)
            {
                EndMessageLoop();
            }
        }

        /// <summary>
        /// Ends the dispatcher loop that Run waits in; kept apart because MyBootstrapper is a WPF
        /// class.
        /// </summary>
        private void EndMessageLoop()
        {
            // BeginInvoke queues ExitAllFrames on the dispatcher, so it runs on the dispatcher's
            // own thread whichever thread calls Finish.
            MyBootstrapper.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(System.Windows.Threading.Dispatcher.ExitAllFrames));
        }
    }
}
