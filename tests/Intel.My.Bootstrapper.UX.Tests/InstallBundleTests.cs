/*
 * Drives the model end to end through BundleFixture: each test gets a fresh bundle folder, may
 * write a settings file, BurnState.xml or devices into it, runs the silent steps up to the plan
 * and reads back what the test application recorded for packages and features, the engine's string
 * variables and the plan saved as BSUtilitySettings.xml beside the test assembly. State left by an
 * apply or set on the engine carries into later runs in the same fixture, so several tests chain
 * runs. Tests run one at a time, which the shared plan file, the definition edit and the
 * environment variable rely on.
 */
using System;
using System.IO;
using System.Xml;
using Intel.My.Bootstrapper.UX.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Intel.My.Bootstrapper.UX.Tests
{
    /// <summary>
    /// The model driven through the Burn stand-in, with the sample definition and manifest.
    /// </summary>
    public class InstallBundleTests
    {
        /// <summary>
        /// Three configurations: corp inherits base, overrides B and adds a pre-install hook; hw
        /// has nothing of its own but is the target of a hardware set matching DEV_2723; base
        /// unselects the Bluetooth feature.
        /// </summary>
        private const string Settings = @"<MyInstallerSettings>
  <SetupConfigurations>
    <Configuration Id='base'>
      <SelectableFeatures><SelectableFeature Id='Bluetooth' Display='True' Selected='False' /></SelectableFeatures>
      <PackageParams><Package Id='WiFi'><Properties>A=1;B=1;</Properties></Package></PackageParams>
    </Configuration>
    <Configuration Id='corp' InheritsFrom='base'>
      <PackageParams><Package Id='WiFi'><Properties>B=2;</Properties></Package></PackageParams>
      <SetupFlags PreInstallHook='DellHook.exe' />
    </Configuration>
    <Configuration Id='hw' />
  </SetupConfigurations>
  <HardwareDetection><HardwareSet TargetConfigurationId='hw'><HWID>DEV_2723</HWID></HardwareSet></HardwareDetection>
</MyInstallerSettings>";

        /// <summary>
        /// Reads the plan file the model saves beside the test assembly while planning; the fixture
        /// deletes it on dispose.
        /// </summary>
        private static XmlDocument UtilityPlan()
        {
            XmlDocument plan = new XmlDocument();
            plan.Load(Path.Combine(BundleFixture.StartupPath, "BSUtilitySettings.xml"));
            return plan;
        }

        [Fact]
        public void SilentInstallPlansSelectedPackagesSavesTheUtilityPlanAndApplies()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                TestApplication app;
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "", out app);

                Assert.Equal(RequestState.Present, app.Requests["WiFi"]);
                Assert.Equal(RequestState.Present, app.Requests["BT"]);
                // Utility.msi is not beside the bundle, so the package cannot be installed.
                Assert.Equal(RequestState.Absent, app.Requests["Utility"]);
                Assert.Equal(FeatureState.Local, app.FeatureRequests["Tools"]);
                // WiFi's MSI properties hold only REBOOT=ReallySuppress here, and the engine
                // variable BSUtilConfigPath points at the saved plan file.
                Assert.Equal("REBOOT=ReallySuppress;", model.Engine.StringVariables["WixMsiProperties_WiFi"]);
                Assert.Equal(Path.Combine(BundleFixture.StartupPath, "BSUtilitySettings.xml"), model.Engine.StringVariables["BSUtilConfigPath"]);
                // The PostInstall sequence carries the BSUtilityPublishARPSettings step with the
                // bundle's TIC and version from the manifest.
                XmlElement arp = (XmlElement)UtilityPlan().SelectSingleNode("//Sequence[@Name='PostInstall']/BSUtilityPublishARPSettings");
                Assert.Equal("TIC-WIRELESS", arp.GetAttribute("BundleTIC"));
                Assert.Equal("1.0.0.0", arp.GetAttribute("BundleVersion"));

                // Clears the event before applying so the wait below can only pass on this Apply's
                // completion.
                app.Applied.Reset();
                bundle.Burn.Apply(IntPtr.Zero);
                Assert.True(app.Applied.WaitOne(20000));
                Assert.Equal(0, model.ResultCode);
                Assert.Equal(InstallBundleState.Finalize, model.State);
            }
        }

        [Fact]
        public void SilentUninstallAndRepairFollowThePackagesFlags()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                // An empty Utility.msi beside the bundle is enough for the Utility package to be
                // installable, unlike the first test where it is absent.
                bundle.WriteFile("Utility.msi", "");
                // The applied install leaves state behind, so the following runs see the bundle as
                // installed.
                bundle.InstallSilently("");

                TestApplication app;
                // RunSilently hands out a new test application each time, so app only holds the
                // requests of the latest run.
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Repair, "", out app);
                Assert.True(model.IsInstalled);
                Assert.Equal(RequestState.Repair, app.Requests["WiFi"]);
                Assert.Equal(RequestState.None, app.Requests["BT"]);

                bundle.RunSilently(LaunchAction.Uninstall, "", out app);
                // Uninstall removes WiFi and its Driver feature but requests nothing for Utility.
                Assert.Equal(RequestState.Absent, app.Requests["WiFi"]);
                Assert.Equal(RequestState.None, app.Requests["Utility"]);
                Assert.Equal(FeatureState.Absent, app.FeatureRequests["Driver"]);
            }
        }

        [Fact]
        public void NamedConfigurationFromAnEncryptedSettingsFileReachesThePlan()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                string settings = bundle.WriteFile("MyInstallerSettings.xml", Settings);
                // Encrypted in place, so the model must decrypt the file to find the corp
                // configuration.
                XmlManager.EncryptFile(settings);

                TestApplication app;
                // -c names the configuration; PROXY="a b" is a property whose quoted value holds a
                // space.
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "-c corp PROXY=\"a b\"", out app);

                Assert.Equal("corp", model.Configuration.Id);
                // Bluetooth is unselected in base and corp inherits that, so BT is not installed.
                Assert.Equal(RequestState.Absent, app.Requests["BT"]);
                // WiFi gets REBOOT first, then A=1 from base, B=2 where corp overrides base's B=1,
                // then the command-line property without its quotes; BT has no configured
                // properties and gets only the command-line one.
                Assert.Equal("REBOOT=ReallySuppress;A=1;B=2;PROXY=a b;", model.Engine.StringVariables["WixMsiProperties_WiFi"]);
                Assert.Equal("PROXY=a b;", model.Engine.StringVariables["WixMsiProperties_BT"]);
                XmlDocument plan = UtilityPlan();
                // The cached settings record the configuration used, and corp's PreInstallHook
                // adds a publish step to the PreInstall sequence.
                Assert.Equal("corp", ((XmlElement)plan.SelectSingleNode("//BSUtilityCacheSettingsFile")).GetAttribute("ConfigurationId"));
                Assert.NotNull(plan.SelectSingleNode("//Sequence[@Name='PreInstall']/BSUtilityPublishDellSettings"));
            }
        }

        [Fact]
        public void WithoutANameTheCachedOrTheDetectedConfigurationIsUsed()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                // One device laid out like /sys/bus/pci/devices; PnPDevices reads it as
                // PCI\VEN_8086&DEV_2723&SUBSYS_00848086 (subsystem device before subsystem
                // vendor), which contains the DEV_2723 of the hw hardware set.
                string devices = Path.Combine(bundle.BundleFolder, "devices");
                Directory.CreateDirectory(Path.Combine(devices, "0000:00:14.3"));
                foreach (string[] id in new[] { new[] { "vendor", "0x8086" }, new[] { "device", "0x2723" }, new[] { "subsystem_vendor", "0x8086" }, new[] { "subsystem_device", "0x0084" } })
                {
                    // Each id ends in a newline as sysfs writes it; ReadId trims it and strips the
                    // 0x.
                    File.WriteAllText(Path.Combine(devices, "0000:00:14.3", id[0]), id[1] + "\n");
                }
                bundle.WriteFile("MyInstallerSettings.xml", Settings);
                // The variable is process-wide, so finally clears it to keep it from steering
                // later tests.
                Environment.SetEnvironmentVariable("MY_PCI_DEVICES_PATH", devices);
                try
                {
                    TestApplication app;
                    // No -c and no cached choice, so the hardware match picks hw.
                    Assert.Equal("hw", bundle.CreateModel(LaunchAction.Install, Display.None, "", out app).Configuration.Id);

                    // With EffectiveConfig and EffectiveInstallDir added, the cached choice wins
                    // over the still-matching hardware and sets the install path.
                    bundle.WriteFile("MyInstallerSettings.xml", Settings.Replace("</MyInstallerSettings>",
                        "<EffectiveConfig>corp</EffectiveConfig><EffectiveInstallDir>/opt/wireless</EffectiveInstallDir></MyInstallerSettings>"));
                    MyInstallBundle model = bundle.CreateModel(LaunchAction.Install, Display.None, "", out app);
                    Assert.Equal("corp", model.Configuration.Id);
                    Assert.Equal("/opt/wireless", model.InstallPath);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("MY_PCI_DEVICES_PATH", null);
                }
            }
        }

        [Fact]
        public void FailedLaunchConditionsEndTheRunUnlessIgnored()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                // VersionNT 6.0 is passed as the packed long from Engine.VersionToLong; the sample
                // launch conditions reject it, so the run ends in Finalize with code 1603 and the
                // OS message.
                bundle.Burn.SetVariableVersion("VersionNT", Engine.VersionToLong(new Version(6, 0, 0, 0)));
                TestApplication app;
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "", out app);
                Assert.Equal(InstallBundleState.Finalize, model.State);
                Assert.Equal(1603, model.ResultCode);
                Assert.Equal("My Wireless Software does not support this version of Windows.", model.ErrorMessage);

                // RebootPending and the old VersionNT both stay on the engine for the next runs;
                // -ignoreos skips only the OS check, so the pending restart still fails.
                bundle.Burn.SetVariableNumeric("RebootPending", 1);
                model = bundle.RunSilently(LaunchAction.Install, "-ignoreos", out app);
                Assert.Equal(1603, model.ResultCode);
                Assert.Contains("restart is pending", model.ErrorMessage);

                // Skipping both checks lets detect and plan run, and the error message stays null.
                model = bundle.RunSilently(LaunchAction.Install, "-ignoreos -ignorependingreboot", out app);
                Assert.Equal(RequestState.Present, app.Requests["WiFi"]);
                Assert.Null(model.ErrorMessage);
            }
        }

        [Fact]
        public void MajorUpgradeMigratesLegacyFeaturesAndRemovesTheOrphanedProduct()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                // An earlier bundle version with WiFi installed under an old product code makes
                // this run a major upgrade.
                bundle.WriteFile("BurnState.xml", "<BurnState BundleVersion='0.9.0.0'><Package Id='WiFi' ProductCode='{OLD-WIFI}' Version='1.0.0.0' /></BurnState>");
                // Both WiFi features are unselected, so the upgrade leaves WiFi out.
                bundle.WriteFile("MyInstallerSettings.xml", "<MyInstallerSettings><SetupConfigurations><Configuration Id='default'><SelectableFeatures>"
                    + "<SelectableFeature Id='WiFiDriver' Selected='False' /><SelectableFeature Id='WiFiTools' Selected='False' />"
                    + "</SelectableFeatures></Configuration></SetupConfigurations></MyInstallerSettings>");
                TestApplication app;
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "", out app);

                Assert.Equal(RelatedOperation.MajorUpgrade, model.UpgradeAction);
                // The upgrade starts the visible top-level features unselected; the legacy rule selects Bluetooth.
                Assert.Equal(RequestState.Present, app.Requests["BT"]);
                Assert.Equal(RequestState.Absent, app.Requests["WiFi"]);
                // The model asks for a reboot, and the plan carries a BSUtilityRemoveRelatedOrphan
                // step for the old product code.
                Assert.True(model.RebootRequired);
                Assert.Equal("{OLD-WIFI}", ((XmlElement)UtilityPlan().SelectSingleNode("//BSUtilityRemoveRelatedOrphan")).GetAttribute("ProductCode"));
            }
        }

        [Fact]
        public void ADefinitionWithoutUpgradeCompatibilityDetectsAndPlans()
        {
            // Edits the shared definition beside the test assembly, so finally writes the original
            // text back whatever the outcome.
            string path = Path.Combine(BundleFixture.StartupPath, "MyBundleDefinition.xml");
            string definition = File.ReadAllText(path);
            try
            {
                // Cuts from the UpgradeCompatibility element up to, but not including, Variables.
                File.WriteAllText(path, definition.Remove(definition.IndexOf("<UpgradeCompatibility>"),
                    definition.IndexOf("<Variables>") - definition.IndexOf("<UpgradeCompatibility>")));
                using (BundleFixture bundle = new BundleFixture())
                {
                    TestApplication app;
                    MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "", out app);
                    Assert.Null(model.Definition.UpgradeCompatibility);
                    Assert.Equal(FeatureState.Local, app.FeatureRequests["Tools"]);
                }
            }
            finally
            {
                File.WriteAllText(path, definition);
            }
        }

        [Fact]
        public void ModeSwitchesChangeThePlan()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                TestApplication app;
                // -wumode leaves the Utility package untouched.
                bundle.RunSilently(LaunchAction.Install, "-wumode", out app);
                Assert.Equal(RequestState.None, app.Requests["Utility"]);

                bundle.WriteFile("BurnState.xml", "<BurnState BundleVersion='1.0.0.0'>"
                    + "<Package Id='WiFi' ProductCode='{A1B2C3D4-0001-4000-8000-000000000001}' Version='2.0.0.0' /></BurnState>");
                bundle.RunSilently(LaunchAction.Install, "", out app);
                Assert.Equal(RequestState.Absent, app.Requests["BT"]);
                bundle.RunSilently(LaunchAction.Install, "-actioncenter", out app);
                Assert.Equal(RequestState.Present, app.Requests["BT"]);

                bundle.WriteFile("MyInstallerSettings.xml", "<MyInstallerSettings><SetupConfigurations><Configuration Id='default'>"
                    + "<SelectableFeatures><SelectableFeature Id='Unknown' /></SelectableFeatures></Configuration></SetupConfigurations></MyInstallerSettings>");
                // -strict with a configuration naming a feature the definition lacks makes detect
                // throw.
                MyInstallBundle model = bundle.CreateModel(LaunchAction.Install, Display.None, "-strict", out app);
                Assert.Throws<ApplicationException>(() => model.DetectBundleInstallState());
            }
        }

        [Fact]
        public void LogsAreCollectedArchivedAndThePlanFileRemoved()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                TestApplication app;
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "", out app);
                // Points the package logs at one real file and one that does not exist.
                model.Engine.StringVariables["WixBundleLog_WiFi"] = bundle.WriteFile("wifi.log", "wifi");
                model.Engine.StringVariables["WixBundleLog_BT"] = Path.Combine(bundle.BundleFolder, "missing.log");

                // The bundle log comes first, and the missing BT log is left out.
                Assert.Equal(new[] { Path.Combine(bundle.BundleFolder, "MyBundle.log"), Path.Combine(bundle.BundleFolder, "wifi.log") }, model.GetLogFiles());

                // Logs are archived under CommonApplicationData in a folder named after the
                // product; finally removes it since it lies outside the bundle folder.
                string archive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), model.ProductName);
                try
                {
                    model.ArchiveLogFiles(model.GetLogFiles());
                    Assert.Equal("wifi", File.ReadAllText(Path.Combine(archive, "Logs", "wifi.log")));
                }
                finally
                {
                    Directory.Delete(archive, true);
                }

                // PostRunCleanup deletes the plan file.
                model.PostRunCleanup();
                Assert.False(File.Exists(Path.Combine(BundleFixture.StartupPath, "BSUtilitySettings.xml")));
            }
        }
    }
}
