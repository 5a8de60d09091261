/*
 * Checks the utility action plan by planning actions into named sequences, writing the plan to XML
 * and reading it back, skipping unrecognized elements on load, and running a settings-cache action
 * for install and uninstall. Each test builds a fresh plan and inspects SequenceTable, which holds
 * the loaded actions for each sequence name in planning or reading order. Temporary files and
 * folders are removed in finally blocks, so a failed assertion leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.My.Bootstrapper.UX.Models;
using Xunit;

namespace Intel.My.Bootstrapper.UX.Tests
{
    /// <summary>
    /// The utility plan that the bootstrapper saves and the elevated helper loads and runs.
    /// </summary>
    public class UtilityActionTests
    {
        [Fact]
        public void PlannedActionsSurviveSaveAndLoad()
        {
            BootstrapperUtilityActionPlan plan = new BootstrapperUtilityActionPlan();
            // The third and fourth arguments come back as ExecuteBefore and ExecuteAfter. Here
            // cache names arp to run after, yet after loading, cache still sits at index 0 and arp
            // at index 1, in planning order.
            plan.PlanAction(new BSUtilityCacheSettingsFile("cache", "s.xml", "cache", "corp", "C:\\Wireless"), "PostInstall", null, "arp");
            plan.PlanAction(new BSUtilityPublishARPSettings("arp", "TIC", "{B}", "1.2"), "PostInstall", "cache", null);
            plan.PlanAction(new BSUtilityRemoveRelatedOrphan("orphan", "{P}"), "PreInstall", null, null);
            plan.PlanAction(new BSUtilityPublishDellSettings("dell"), "PreInstall", null, null);
            plan.PlanAction(new BSUtilityWindowsUpdateCleanup("wu"), "PreInstall", null, null);
            // These two types are built with object initializers that set Name, not with
            // constructors.
            plan.PlanAction(new BSUtilityPublishTorritixSettings { Name = "torritix" }, "PreInstall", null, null);
            plan.PlanAction(new BSUtility1560UpgradeCleanup { Name = "1560" }, "PreInstall", null, null);

            // GetTempFileName creates an empty file, which SaveXmlFile then overwrites.
            string path = Path.GetTempFileName();
            try
            {
                plan.SaveXmlFile(path);
                // A separate plan instance makes every value checked below come from the file
                // rather than from the planned objects.
                BootstrapperUtilityActionPlan loaded = new BootstrapperUtilityActionPlan();
                loaded.LoadXmlFile(path);

                List<BootstrapperUtilityAction> pre = loaded.SequenceTable["PreInstall"];
                Assert.Equal(new[] { "orphan", "dell", "wu", "torritix", "1560" }, pre.ConvertAll(a => a.Name));
                // For each of these types, TypeId equals the class name.
                Assert.Equal(new[] { "BSUtilityRemoveRelatedOrphan", "BSUtilityPublishDellSettings", "BSUtilityWindowsUpdateCleanup",
                    "BSUtilityPublishTorritixSettings", "BSUtility1560UpgradeCleanup" }, pre.ConvertAll(a => a.TypeId));
                Assert.Equal("{P}", ((BSUtilityRemoveRelatedOrphan)pre[0]).ProductCode);

                BSUtilityCacheSettingsFile cache = (BSUtilityCacheSettingsFile)loaded.SequenceTable["PostInstall"][0];
                // The null entry checks that an unset ExecuteBefore stays null after the round
                // trip instead of becoming an empty string.
                Assert.Equal(new[] { "s.xml", "cache", "corp", "C:\\Wireless", "arp", null },
                    new[] { cache.SettingsPath, cache.CachePath, cache.ConfigurationId, cache.InstallPath, cache.ExecuteAfter, cache.ExecuteBefore });
                BSUtilityPublishARPSettings arp = (BSUtilityPublishARPSettings)loaded.SequenceTable["PostInstall"][1];
                Assert.Equal(new[] { "TIC", "{B}", "1.2", "cache" }, new[] { arp.BundleTIC, arp.BundleId, arp.BundleVersion, arp.ExecuteBefore });
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UnknownActionsAreSkippedAndASequenceNeedsAName()
        {
            BootstrapperUtilityActionPlan plan = new BootstrapperUtilityActionPlan();
            // The element name picks the action type, and BSUtilityUnknown matches none.
            plan.LoadXml("<BootstrapperUtilitySettings><Sequence Name='PreInstall'><BSUtilityUnknown Name='x' />"
                + "<BSUtilityPublishDellSettings Name='dell' /></Sequence></BootstrapperUtilitySettings>");
            // The unknown element is dropped without an exception, and the action after it in the
            // same sequence still loads.
            Assert.Equal(new[] { "dell" }, plan.SequenceTable["PreInstall"].ConvertAll(a => a.Name));

            // A Sequence element with no Name attribute makes LoadXml throw, and the test pins
            // that exact exception type.
            Assert.Throws<NullReferenceException>(() => plan.LoadXml("<BootstrapperUtilitySettings><Sequence /></BootstrapperUtilitySettings>"));
        }

        [Fact]
        public void CachedSettingsKeepTheirEncryptionAndGiveBackTheConfiguration()
        {
            // Format N gives 32 hex digits with no hyphens. The folder is not created here, so the
            // cache action must produce it for the reads below to succeed.
            string folder = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            string settingsPath = Path.GetTempFileName();
            try
            {
                File.WriteAllText(settingsPath, "<MyInstallerSettings><SetupConfigurations><Configuration Id='corp' /></SetupConfigurations></MyInstallerSettings>");
                // The source is encrypted before caching, and the check on the cached copy shows
                // it still holds EncryptedData.
                XmlManager.EncryptFile(settingsPath);
                BootstrapperUtilityActionPlan plan = new BootstrapperUtilityActionPlan();
                plan.PlanAction(new BSUtilityCacheSettingsFile("cache", settingsPath, folder, "corp", "C:\\Wireless"), "PostInstall", null, null);

                plan.Install("PostInstall");
                // The cached copy gets a fixed file name, whatever the temporary source file was
                // called.
                string cached = Path.Combine(folder, "MyInstallerSettings.xml");
                Assert.Contains("EncryptedData", File.ReadAllText(cached));
                MyBundleSettings settings = new MyBundleSettings();
                settings.LoadXmlFile(cached);
                Assert.Equal("corp", settings.EffectiveConfigurationId);
                // The install path appears only in the action's arguments, not in the source XML,
                // so the cached file must carry it.
                Assert.Equal("C:\\Wireless", settings.EffectiveInstallDir);

                // Uninstalling the same sequence deletes the cached file.
                plan.Uninstall("PostInstall");
                Assert.False(File.Exists(cached));
            }
            finally
            {
                File.Delete(settingsPath);
                // If Install failed before creating the folder, it does not exist, hence the check
                // before the recursive delete.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
