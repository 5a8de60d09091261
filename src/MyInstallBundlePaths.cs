using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// Where the bundle's files are: beside the bootstrapper assembly, beside the bundle, and in the
    /// package cache.
    /// </summary>
    public class MyInstallBundlePaths
    {
        private Engine _engine;
        private BootstrapperApplicationData _applicationData;

        public MyInstallBundlePaths(Engine engine)
        {
            _engine = engine;
        }

        public static string HardwareDefinitionLibPath
        {
            get { return Path.Combine(AssemblyFolder, "MyHardwareDetection.dll"); }
        }

        public string StartupPath
        {
            get { return AssemblyFolder; }
        }

        /// <summary>
        /// The folder the bootstrapper assembly was loaded from, also when it runs from a shadow copy.
        /// </summary>
        private static string AssemblyFolder
        {
            get { return Path.GetDirectoryName(new Uri(typeof(MyInstallBundlePaths).Assembly.CodeBase).LocalPath); }
        }

        public string BundleDefinitionPath
        {
            get { return Path.Combine(StartupPath, "MyBundleDefinition.xml"); }
        }

        public string BootstrapperApplicationDataPath
        {
            get { return Path.Combine(StartupPath, "BootstrapperApplicationData.xml"); }
        }

        public string SourcePath
        {
            get { return _engine.StringVariables["WixBundleOriginalSourceFolder"]; }
        }

        public string BundleCachePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache", _engine.StringVariables["WixBundleProviderKey"]); }
        }

        /// <summary>
        /// The settings file beside the bundle, else the copy cached by an earlier install.
        /// </summary>
        public string SettingsPath
        {
            get
            {
                string path = Path.Combine(SourcePath, "MyInstallerSettings.xml");
                if (File.Exists(path))
                {
                    return path;
                }
                return Path.Combine(BundleCachePath, "MyInstallerSettings.xml");
            }
        }

        public string BSUtilitySettingsPath
        {
            get { return Path.Combine(StartupPath, "BSUtilitySettings.xml"); }
        }

        /// <summary>
        /// A compressed package is inside the bundle; an external one is its payload beside the
        /// bundle, when that file exists. Otherwise there is no local path.
        /// </summary>
        public string GetPackagePath(string packageId)
        {
            if (_applicationData == null)
            {
                _applicationData = new BootstrapperApplicationData();
                _applicationData.LoadXmlFile(BootstrapperApplicationDataPath);
            }

            WixPackageProperty package = _applicationData.Packages.Find(p => p.Package == packageId);
            if (package == null)
            {
                return null;
            }
            if (package.Compressed)
            {
                return _engine.StringVariables["WixBundleOriginalSource"];
            }

            string payloadName = _applicationData.GetPayloadFilename(packageId);
            if (payloadName != null && File.Exists(Path.Combine(SourcePath, payloadName)))
            {
                return Path.Combine(SourcePath, payloadName);
            }
            return null;
        }
    }
}
