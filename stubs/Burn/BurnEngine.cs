// Stand-in for the WiX Burn engine, the host program that loads a bootstrapper application on
// Windows and that these machines lack. It keeps Burn's variables, formats strings, evaluates
// conditions and writes the log; Detect, Plan and Apply call the bootstrapper's
// IBootstrapperApplication methods in Burn's order on an engine thread, over the packages and MSI
// features of BootstrapperApplicationData.xml. It installs nothing: what Apply "installed" is kept
// in a state file, which the next Detect reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class BurnEngine : IBootstrapperEngine
    {
        private const int S_OK = 0;
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);

        private class Package
        {
            public string Id;
            public string ProductCode;
            public Version Version;
            public List<string> Features = new List<string>();
        }

        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
        private readonly List<Package> _packages = new List<Package>();
        private readonly Dictionary<string, PackageState> _detected = new Dictionary<string, PackageState>();
        private readonly Dictionary<string, RequestState> _requested = new Dictionary<string, RequestState>();
        private readonly Dictionary<string, List<string>> _requestedFeatures = new Dictionary<string, List<string>>();
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly ManualResetEvent _quit = new ManualResetEvent(false);
        private readonly string _stateFile;
        private LaunchAction _plannedAction;
        private int _exitCode;

        /// <summary>
        /// bundlePath is where the bundle "is": its folder is WixBundleOriginalSourceFolder.
        /// </summary>
        public BurnEngine(string applicationDataPath, string bundlePath, string stateFile, string logFile)
        {
            _stateFile = stateFile;
            XmlDocument data = new XmlDocument();
            data.Load(applicationDataPath);
            XmlNamespaceManager ns = new XmlNamespaceManager(data.NameTable);
            ns.AddNamespace("x", data.DocumentElement.NamespaceURI);
            XmlElement bundle = (XmlElement)data.SelectSingleNode("//x:WixBundleProperties", ns);
            foreach (XmlElement node in data.SelectNodes("//x:WixPackageProperties", ns))
            {
                _packages.Add(new Package { Id = node.GetAttribute("Package"), ProductCode = node.GetAttribute("ProductCode"), Version = new Version(node.GetAttribute("Version")) });
            }
            foreach (XmlElement node in data.SelectNodes("//x:WixPackageFeatureInfo", ns))
            {
                _packages.First(p => p.Id == node.GetAttribute("Package")).Features.Add(node.GetAttribute("Feature"));
            }

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            _variables["WixBundleName"] = bundle.GetAttribute("DisplayName");
            // This is a fixed value. Burn takes WixBundleVersion from the bundle's own version.
            _variables["WixBundleVersion"] = new Version(1, 0, 0, 0);
            _variables["WixBundleTag"] = "";
            _variables["WixBundleProviderKey"] = bundle.GetAttribute("Id");
            _variables["WixBundleOriginalSource"] = bundlePath;
            _variables["WixBundleOriginalSourceFolder"] = Path.GetDirectoryName(bundlePath);
            _variables["WixBundleLog"] = logFile;
            _variables["InstallFolder"] = Path.Combine(programFiles == "" ? "/opt" : programFiles, bundle.GetAttribute("DisplayName"));
            // Burn sets Privileged when the process has administrator rights. Here it depends on
            // the user name alone.
            _variables["Privileged"] = Environment.UserName == "root" ? 1L : 0L;
            _variables["RebootPending"] = File.Exists("/var/run/reboot-required") ? 1L : 0L;
            // The stand-in reports Windows 10.
            _variables["VersionNT"] = new Version(10, 0, 0, 0);

            Thread engineThread = new Thread(RunEngineThread);
            engineThread.IsBackground = true;
            engineThread.Name = "Burn engine";
            engineThread.Start();
        }

        /// <summary>
        /// The bootstrapper application whose callbacks Detect, Plan and Apply call.
        /// </summary>
        public IBootstrapperApplication Application { get; set; }

        /// <summary>
        /// Burn's command for the bootstrapper; its fields are private, as Burn fills them natively.
        /// </summary>
        public static Command CreateCommand(LaunchAction action, Display display, string commandLine)
        {
            object command = new Command();
            typeof(Command).GetField("action", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, action);
            typeof(Command).GetField("display", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, display);
            typeof(Command).GetField("wzCommandLine", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, commandLine);
            return (Command)command;
        }

        /// <summary>
        /// Blocks until the bootstrapper calls Quit, and returns its exit code.
        /// </summary>
        public int WaitForQuit()
        {
            _quit.WaitOne();
            return _exitCode;
        }

        public void Quit(int dwExitCode)
        {
            _exitCode = dwExitCode;
            _quit.Set();
        }

        public void Log(LogLevel level, string wzMessage)
        {
            lock (_variables)
            {
                File.AppendAllText((string)_variables["WixBundleLog"], DateTime.Now.ToString("s") + " [" + level + "] " + wzMessage + Environment.NewLine);
            }
        }

        #region Variables

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value;
            if (!_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            string text = value.ToString() + '\0';
            if (wzValue == IntPtr.Zero || pcchValue < text.Length)
            {
                pcchValue = text.Length;
                return E_MOREDATA;
            }
            Marshal.Copy(text.ToCharArray(), 0, wzValue, text.Length);
            return S_OK;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            if (wzValue == IntPtr.Zero)
            {
                _variables.Remove(wzVariable);
            }
            else
            {
                _variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
            }
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            object value;
            pllValue = 0;
            if (!_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            return long.TryParse(value.ToString(), out pllValue) ? S_OK : E_INVALIDARG;
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            _variables[wzVariable] = llValue;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            object value;
            Version version;
            pqwValue = 0;
            if (!_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            if (!Version.TryParse(value.ToString().TrimStart('v', 'V'), out version))
            {
                return E_INVALIDARG;
            }
            pqwValue = Engine.VersionToLong(version);
            return S_OK;
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            _variables[wzVariable] = Engine.LongToVersion(qwValue);
        }

        /// <summary>
        /// Replaces each [Name] by the variable's value; an unknown name gives an empty string.
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string text = Regex.Replace(wzIn, "\\[([^\\[\\]]+)\\]", m => _variables.ContainsKey(m.Groups[1].Value) ? _variables[m.Groups[1].Value].ToString() : "");
            if (pcchOut < text.Length + 1)
            {
                pcchOut = text.Length + 1;
                return E_MOREDATA;
            }
            wzOut.Clear().Append(text);
            pcchOut = text.Length;
            return S_OK;
        }

        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            pf = BurnCondition.Evaluate(wzCondition, name => _variables.ContainsKey(name) ? _variables[name] : null);
        }

        #endregion

        #region Detect, Plan and Apply

        public void Detect(IntPtr hwndParent)
        {
            _work.Add(RunDetect);
        }

        public void Plan(LaunchAction action)
        {
            _work.Add(() => RunPlan(action));
        }

        public void Apply(IntPtr hwndParent)
        {
            _work.Add(RunApply);
        }

        private void RunEngineThread()
        {
            foreach (Action work in _work.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, "The bootstrapper application failed: " + ex);
                }
            }
        }

        private void RunDetect()
        {
            XmlElement state = LoadState();
            Version bundleVersion = Engine.LongToVersion(Engine.VersionToLong((Version)_variables["WixBundleVersion"]));
            string installedVersion = state.GetAttribute("BundleVersion");
            // In Detect, Plan and Apply, the Result a callback returns is ignored. So Cancel does
            // not stop the run here, as it would in Burn.
            Application.OnDetectBegin(installedVersion == bundleVersion.ToString(), _packages.Count);
            if (installedVersion != "" && installedVersion != bundleVersion.ToString())
            {
                Version related = new Version(installedVersion);
                Application.OnDetectRelatedBundle((string)_variables["WixBundleProviderKey"], RelationType.Upgrade, "", true,
                    Engine.VersionToLong(related), related < bundleVersion ? RelatedOperation.MajorUpgrade : RelatedOperation.Downgrade);
            }

            foreach (Package package in _packages)
            {
                Application.OnDetectPackageBegin(package.Id);
                XmlElement installed = (XmlElement)state.SelectSingleNode("Package[@Id='" + package.Id + "']");
                PackageState packageState = PackageState.Absent;
                if (installed != null && installed.GetAttribute("ProductCode") == package.ProductCode)
                {
                    packageState = PackageState.Present;
                }
                else if (installed != null)
                {
                    Version version = new Version(installed.GetAttribute("Version"));
                    Application.OnDetectRelatedMsiPackage(package.Id, installed.GetAttribute("ProductCode"), true, Engine.VersionToLong(version),
                        version < package.Version ? RelatedOperation.MajorUpgrade : RelatedOperation.Downgrade);
                }
                foreach (string feature in package.Features)
                {
                    bool local = packageState == PackageState.Present && installed.SelectSingleNode("Feature[@Id='" + feature + "']") != null;
                    Application.OnDetectMsiFeature(package.Id, feature, local ? FeatureState.Local : FeatureState.Absent);
                }
                _detected[package.Id] = packageState;
                Application.OnDetectPackageComplete(package.Id, S_OK, packageState);
            }
            Application.OnDetectComplete(S_OK);
        }

        private void RunPlan(LaunchAction action)
        {
            _plannedAction = action;
            Application.OnPlanBegin(_packages.Count);
            foreach (Package package in _packages)
            {
                PackageState state = _detected.ContainsKey(package.Id) ? _detected[package.Id] : PackageState.Absent;
                RequestState request = RequestState.None;
                if (action == LaunchAction.Install || (action == LaunchAction.Modify && state == PackageState.Present))
                {
                    request = RequestState.Present;
                }
                else if (action == LaunchAction.Repair && state == PackageState.Present)
                {
                    request = RequestState.Repair;
                }
                else if (action == LaunchAction.Uninstall)
                {
                    request = RequestState.Absent;
                }
                Application.OnPlanPackageBegin(package.Id, ref request);

                List<string> features = new List<string>();
                foreach (string feature in package.Features)
                {
                    FeatureState featureState = request == RequestState.Absent ? FeatureState.Absent : FeatureState.Local;
                    Application.OnPlanMsiFeature(package.Id, feature, ref featureState);
                    if (featureState == FeatureState.Local)
                    {
                        features.Add(feature);
                    }
                }
                _requested[package.Id] = request;
                _requestedFeatures[package.Id] = features;

                ActionState execute = ActionState.None;
                if ((request == RequestState.Present && state != PackageState.Present) || request == RequestState.Repair)
                {
                    execute = request == RequestState.Repair ? ActionState.Repair : ActionState.Install;
                }
                else if (request == RequestState.Absent && state == PackageState.Present)
                {
                    execute = ActionState.Uninstall;
                }
                // The rollback action is always None here, where Burn reports the package's
                // planned rollback.
                Application.OnPlanPackageComplete(package.Id, S_OK, state, request, execute, ActionState.None);
            }
            Application.OnPlanComplete(S_OK);
        }

        /// <summary>
        /// Records the planned packages and features as installed, or removes them, in the state
        /// file; an uninstall also unregisters the bundle.
        /// </summary>
        private void RunApply()
        {
            // Only OnApplyBegin, OnProgress and OnApplyComplete are called. Burn also reports
            // caching and each package's execution through their own callbacks.
            Application.OnApplyBegin();
            XmlElement state = LoadState();
            int done = 0;
            foreach (Package package in _packages)
            {
                RequestState request = _requested.ContainsKey(package.Id) ? _requested[package.Id] : RequestState.None;
                XmlNode installed = state.SelectSingleNode("Package[@Id='" + package.Id + "']");
                if (request == RequestState.Present || request == RequestState.Repair || request == RequestState.Absent)
                {
                    if (installed != null)
                    {
                        state.RemoveChild(installed);
                    }
                }
                if (request == RequestState.Present || request == RequestState.Repair)
                {
                    XmlElement node = state.OwnerDocument.CreateElement("Package");
                    node.SetAttribute("Id", package.Id);
                    node.SetAttribute("ProductCode", package.ProductCode);
                    node.SetAttribute("Version", package.Version.ToString());
                    foreach (string feature in _requestedFeatures[package.Id])
                    {
                        node.AppendChild(state.OwnerDocument.CreateElement("Feature")).Attributes.Append(state.OwnerDocument.CreateAttribute("Id")).Value = feature;
                    }
                    state.AppendChild(node);
                }
                done++;
                Application.OnProgress(done * 100 / _packages.Count, done * 100 / _packages.Count);
            }

            if (_plannedAction == LaunchAction.Uninstall)
            {
                state.RemoveAttribute("BundleVersion");
            }
            else
            {
                state.SetAttribute("BundleVersion", Engine.LongToVersion(Engine.VersionToLong((Version)_variables["WixBundleVersion"])).ToString());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile)));
            state.OwnerDocument.Save(_stateFile);
            // This always reports ApplyRestart.None. Burn reports a restart when the packages need
            // one.
            Application.OnApplyComplete(S_OK, ApplyRestart.None);
        }

        private XmlElement LoadState()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(_stateFile))
            {
                doc.Load(_stateFile);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("BurnState"));
            }
            return doc.DocumentElement;
        }

        #endregion

        #region Not used by the bootstrapper

        /// <summary>
        /// Each method below throws NotImplementedException, whereas Burn carries out the call.
        /// </summary>
        public void CloseSplashScreen()
        {
            throw new NotImplementedException();
        }

        public int Elevate(IntPtr hwndParent)
        {
            throw new NotImplementedException();
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotImplementedException();
        }

        public void GetPackageCount(out int pcPackages)
        {
            throw new NotImplementedException();
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            throw new NotImplementedException();
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            throw new NotImplementedException();
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            throw new NotImplementedException();
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            throw new NotImplementedException();
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            throw new NotImplementedException();
        }

        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
