/*
 * Checks MyBundleSettings on its own, loading inline XML through a temporary file: resolving a
 * configuration through an inheritance chain, the default when none is declared, a save and reload
 * round trip, and encrypted files. Chain holds a three-level chain plus one configuration whose
 * parent is not declared.
 */
using System;
using System.IO;
using Intel.My.Bootstrapper.UX.Models;
using Xunit;

namespace Intel.My.Bootstrapper.UX.Tests
{
    /// <summary>
    /// The settings file: configurations and their inheritance, saving, and encryption.
    /// </summary>
    public class SettingsTests
    {
        private const string Chain = @"<MyInstallerSettings><SetupConfigurations>
  <Configuration Id='root'>
    <SelectableFeatures><SelectableFeature Id='F1' Display='False' Selected='False' /><SelectableFeature Id='F2' Selected='False' /></SelectableFeatures>
    <PackageParams><Package Id='P'><Properties>A=1;B=1;</Properties></Package></PackageParams>
    <SetupFlags PreInstallHook='root.exe' />
  </Configuration>
  <Configuration Id='middle' InheritsFrom='root'>
    <PackageParams><Package Id='P'><Properties>B=2;</Properties></Package></PackageParams>
  </Configuration>
  <Configuration Id='leaf' InheritsFrom='middle'>
    <SelectableFeatures><SelectableFeature Id='F2' Selected='True' /></SelectableFeatures>
  </Configuration>
  <Configuration Id='broken' InheritsFrom='missing' />
</SetupConfigurations></MyInstallerSettings>";

        /// <summary>
        /// The temporary file is deleted right after loading; the settings keep what they read.
        /// </summary>
        private static MyBundleSettings Load(string xml)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, xml);
                MyBundleSettings settings = new MyBundleSettings();
                settings.LoadXmlFile(path);
                return settings;
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void InheritedConfigurationsLetTheDerivedValuesWin()
        {
            MyBundleSettings settings = Load(Chain);
            // Selecting leaf resolves middle and root beneath it.
            settings.SelectConfiguration("leaf");
            MyBundleConfiguration leaf = settings.EffectiveConfiguration;

            Assert.Equal("leaf", leaf.Id);
            // Leaf's own F2 Selected=True wins over root's; F1, which leaf does not mention, keeps
            // root's Display=False.
            Assert.True(leaf.SelectableFeatures["F2"].Selected);
            Assert.False(leaf.SelectableFeatures["F1"].Display);
            // A comes from root, B=2 from middle over root's B=1, and the hook from root through
            // two levels.
            Assert.Equal("A=1;B=2;", leaf.PackageParameters["P"].PropertyString);
            Assert.Equal("root.exe", leaf.SetupFlags.PreInstallHook);
            // A configuration whose parent is not declared fails when selected, as an unknown id
            // does.
            Assert.Throws<ApplicationException>(() => settings.SelectConfiguration("broken"));
            Assert.Throws<ApplicationException>(() => settings.SelectConfiguration("unknown"));
        }

        [Fact]
        public void DefaultIsSelectedWhenNothingIsDeclared()
        {
            MyBundleSettings settings = Load("<MyInstallerSettings><SetupConfigurations /></MyInstallerSettings>");
            // With no configurations declared, detection falls back to one named default with no
            // features.
            settings.DetectConfiguration();
            Assert.Equal("default", settings.EffectiveConfiguration.Id);
            Assert.Empty(settings.EffectiveConfiguration.SelectableFeatures);
        }

        [Fact]
        public void SavedSettingsReadBackTheSame()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Saving writes every configuration, including broken, whose missing parent only
                // fails when selected, so four come back.
                Load(Chain).SaveXmlFile(path, "MyInstallerSettings");
                MyBundleSettings settings = Load(File.ReadAllText(path));

                MyBundleConfiguration root = settings.GetConfiguration("root");
                Assert.False(root.SelectableFeatures["F1"].Display);
                Assert.False(root.SelectableFeatures["F1"].Selected);
                Assert.Equal("A=1;B=1;", root.PackageParameters["P"].PropertyString);
                Assert.Equal("root.exe", root.SetupFlags.PreInstallHook);
                // InheritsFrom survives the round trip unresolved, and root's values read back as
                // written rather than merged.
                Assert.Equal("middle", settings.GetConfiguration("leaf").InheritsFrom);
                Assert.Equal(4, settings.GetAllConfigurations().Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void EncryptedSettingsAreReadAndNotEncryptedTwice()
        {
            string plain = Path.GetTempFileName();
            string encrypted = Path.GetTempFileName();
            try
            {
                File.WriteAllText(plain, Chain);
                // Encrypts into a second file; the result holds an EncryptedData element and none
                // of the plain text.
                XmlManager.EncryptFile(plain, encrypted);
                string cipherText = File.ReadAllText(encrypted);
                Assert.Contains("EncryptedData", cipherText);
                Assert.DoesNotContain("root.exe", cipherText);

                // Encrypting an already encrypted file in place leaves its text unchanged.
                XmlManager.EncryptFile(encrypted);
                Assert.Equal(cipherText, File.ReadAllText(encrypted));

                MyBundleSettings settings = new MyBundleSettings();
                // LoadXmlFile reads the encrypted file as it would a plain one.
                settings.LoadXmlFile(encrypted);
                Assert.Equal("root.exe", settings.GetConfiguration("root").SetupFlags.PreInstallHook);
            }
            finally
            {
                File.Delete(plain);
                File.Delete(encrypted);
            }
        }
    }
}
