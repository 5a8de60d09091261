/*
 * Runs the utility actions of the plan: each subclass reads its own attributes in LoadXml after
 * the base reads Name, ExecuteBefore and ExecuteAfter, and writes them in SaveXml onto the element
 * the base just appended. Install does the work. In the settings-cache and Add/Remove Programs
 * actions, Repair re-runs Install. Only the settings-cache action overrides Uninstall, deleting
 * its cached file. The actions touch a settings file in the package cache, machine-wide registry
 * values, the Windows Installer state of a product and a folder on the system drive.
 */
using System;
using System.IO;
using System.Xml;
using Intel.My.Bootstrapper.UX.Models;
using Microsoft.Deployment.WindowsInstaller;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// Copies the settings file into the package cache, recording the chosen configuration and
    /// install folder, so that later runs (modify, repair, uninstall) use them.
    /// </summary>
    public class BSUtilityCacheSettingsFile : BootstrapperUtilityAction
    {
        /// <summary>
        /// Leaves every property null until LoadXml sets them.
        /// </summary>
        public BSUtilityCacheSettingsFile()
        {
        }

        /// <summary>
        /// Sets the same five values that LoadXml reads, so an action built in code matches one
        /// read back from SaveXml's output.
        /// </summary>
        public BSUtilityCacheSettingsFile(string name, string settingsPath, string cachePath, string configurationId, string installPath)
        {
            Name = name;
            SettingsPath = settingsPath;
            CachePath = cachePath;
            ConfigurationId = configurationId;
            InstallPath = installPath;
        }

        public string SettingsPath { get; set; }
        public string CachePath { get; set; }
        public string ConfigurationId { get; set; }
        public string InstallPath { get; set; }

        /// <summary>
        /// Rebuilt from CachePath on each read, so Install and Uninstall target the same file, e.g.
        /// a CachePath of C:\Cache gives C:\Cache\MyInstallerSettings.xml.
        /// </summary>
        private string CachedSettingsPath
        {
            get { return Path.Combine(CachePath, "MyInstallerSettings.xml"); }
        }

        /// <summary>
        /// An attribute missing from the element leaves its property null, not empty.
        /// </summary>
        public override void LoadXml(XmlNode node)
        {
            base.LoadXml(node);
            SettingsPath = GetAttribute(node, "SettingsPath");
            CachePath = GetAttribute(node, "CachePath");
            ConfigurationId = GetAttribute(node, "ConfigurationId");
            InstallPath = GetAttribute(node, "InstallPath");
        }

        /// <summary>
        /// parent.LastChild is the element that base.SaveXml has just appended, so the base call
        /// must come first; a null property is left out rather than written as an empty attribute.
        /// </summary>
        public override void SaveXml(XmlDocument doc, XmlNode parent)
        {
            base.SaveXml(doc, parent);
            SetAttribute(parent.LastChild, "SettingsPath", SettingsPath);
            SetAttribute(parent.LastChild, "CachePath", CachePath);
            SetAttribute(parent.LastChild, "ConfigurationId", ConfigurationId);
            SetAttribute(parent.LastChild, "InstallPath", InstallPath);
        }

        /// <summary>
        /// An encrypted settings file is decrypted to set the values and cached encrypted again.
        /// </summary>
        public override void Install()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(SettingsPath);
            // The test looks only at the root's local name, so any prefix or namespace passes.
            bool encrypted = doc.DocumentElement.LocalName == "EncryptedData";
            if (encrypted)
            {
                // The values are set on the plaintext so their elements can be found by name; the
                // same flag re-encrypts afterwards, so the cached copy keeps the source's form.
                XmlManager.Decrypt(doc);
            }

            // A null ConfigurationId or InstallPath is written as an empty element (see SetValue).
            SetValue(doc, "EffectiveConfig", ConfigurationId);
            SetValue(doc, "EffectiveInstallDir", InstallPath);

            if (encrypted)
            {
                XmlManager.Encrypt(doc);
            }
            // Creates any missing parent folders and does nothing if the folder exists, so Save
            // does not fail on a fresh cache path.
            Directory.CreateDirectory(CachePath);
            // Overwrites any earlier cached copy, which lets Repair simply run Install again.
            doc.Save(CachedSettingsPath);
        }

        public override void Repair()
        {
            Install();
        }

        public override void Uninstall()
        {
            // A missing cached file is not an error; only the file is removed, and the cache
            // folder stays.
            if (File.Exists(CachedSettingsPath))
            {
                File.Delete(CachedSettingsPath);
            }
        }

        /// <summary>
        /// Uses the first direct child of the root with that name, or appends one at the end of the
        /// root, then replaces its text, so repeated runs update one element instead of adding
        /// copies; e.g. a null value on a root without EffectiveConfig yields an empty
        /// EffectiveConfig element.
        /// </summary>
        private static void SetValue(XmlDocument doc, string name, string value)
        {
            XmlNode node = doc.DocumentElement[name];
            if (node == null)
            {
                node = doc.DocumentElement.AppendChild(doc.CreateElement(name));
            }
            node.InnerText = value ?? "";
        }
    }

    /// <summary>
    /// Publishes the bundle's TIC and version in its Add/Remove Programs entry.
    /// </summary>
    public class BSUtilityPublishARPSettings : BootstrapperUtilityAction
    {
        public BSUtilityPublishARPSettings()
        {
        }

        public BSUtilityPublishARPSettings(string name, string bundleTIC, string bundleId, string bundleVersion)
        {
            Name = name;
            BundleTIC = bundleTIC;
            BundleId = bundleId;
            BundleVersion = bundleVersion;
        }

        /// <summary>
        /// BundleTIC and BundleVersion become registry values; BundleId only names the key.
        /// </summary>
        public string BundleTIC { get; set; }
        public string BundleId { get; set; }
        public string BundleVersion { get; set; }

        public override void LoadXml(XmlNode node)
        {
            base.LoadXml(node);
            BundleTIC = GetAttribute(node, "BundleTIC");
            BundleId = GetAttribute(node, "BundleId");
            BundleVersion = GetAttribute(node, "BundleVersion");
        }

        public override void SaveXml(XmlDocument doc, XmlNode parent)
        {
            base.SaveXml(doc, parent);
            SetAttribute(parent.LastChild, "BundleTIC", BundleTIC);
            SetAttribute(parent.LastChild, "BundleId", BundleId);
            SetAttribute(parent.LastChild, "BundleVersion", BundleVersion);
        }

        public override void Install()
        {
            // The bundle's entry under the machine's Uninstall key, e.g. a BundleId of {ABC} gives
            // SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ABC}.
            string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + BundleId;
            // Both values go under HKEY_LOCAL_MACHINE, which the elevated helper can write.
            InvokeRegistry.RegistryWriteValue(InvokeRegistry.RegHive.HKEY_LOCAL_MACHINE, key, "BundleTIC", BundleTIC);
            InvokeRegistry.RegistryWriteValue(InvokeRegistry.RegHive.HKEY_LOCAL_MACHINE, key, "BundleVersion", BundleVersion);
        }

        /// <summary>
        /// Rewrites both values; with no Uninstall override, uninstall leaves them in place.
        /// </summary>
        public override void Repair()
        {
            Install();
        }
    }

    /// <summary>
    /// Removes the MSI product that an upgraded package leaves behind.
    /// </summary>
    public class BSUtilityRemoveRelatedOrphan : BootstrapperUtilityAction
    {
        public BSUtilityRemoveRelatedOrphan()
        {
        }

        public BSUtilityRemoveRelatedOrphan(string name, string productCode)
        {
            Name = name;
            ProductCode = productCode;
        }

        public string ProductCode { get; set; }

        public override void LoadXml(XmlNode node)
        {
            base.LoadXml(node);
            ProductCode = GetAttribute(node, "ProductCode");
        }

        public override void SaveXml(XmlDocument doc, XmlNode parent)
        {
            base.SaveXml(doc, parent);
            SetAttribute(parent.LastChild, "ProductCode", ProductCode);
        }

        public override void Install()
        {
            // Requesting InstallState.Absent removes the product; install level 0 is the default
            // level, and the empty command line adds no properties. A failure surfaces as an
            // exception from the installer library.
            Installer.ConfigureProduct(ProductCode, 0, InstallState.Absent, "");
        }
    }

    /// <summary>
    /// Marks the machine as set up with Dell's settings.
    /// </summary>
    public class BSUtilityPublishDellSettings : BootstrapperUtilityAction
    {
        public BSUtilityPublishDellSettings()
        {
        }

        public BSUtilityPublishDellSettings(string name)
        {
            Name = name;
        }

        public override void Install()
        {
            // Writes the value 1 under the product's own HKLM key; there is no Uninstall override,
            // so the marker remains after uninstall.
            InvokeRegistry.RegistryWriteValue(InvokeRegistry.RegHive.HKEY_LOCAL_MACHINE, "SOFTWARE\\Intel\\My", "DellSettings", 1);
        }
    }

    /// <summary>
    /// Deletes the files that a Windows Update install left in (system drive)\Intel\Wireless.
    /// </summary>
    public class BSUtilityWindowsUpdateCleanup : BootstrapperUtilityAction
    {
        public BSUtilityWindowsUpdateCleanup()
        {
        }

        public BSUtilityWindowsUpdateCleanup(string name)
        {
            Name = name;
        }

        public override void Install()
        {
            // The root of the system folder is its drive, e.g. C:\Windows\system32 gives C:\, so
            // the target is C:\Intel\Wireless.
            string path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Intel\\Wireless");
            if (Directory.Exists(path))
            {
                // The recursive delete removes all files and subfolders; the Exists check above
                // avoids an exception when the folder is absent.
                Directory.Delete(path, true);
            }
        }
    }

    /// <summary>
    /// Known to the plan's file format; nothing plans it.
    /// </summary>
    public class BSUtilityPublishTorritixSettings : BootstrapperUtilityAction
    {
    }

    /// <summary>
    /// Known to the plan's file format; nothing plans it.
    /// </summary>
    public class BSUtility1560UpgradeCleanup : BootstrapperUtilityAction
    {
    }
}
