/*
 * Tracks the install plan for a WiX bootstrapper engine bundle, one entry per package and per
 * feature, and turns detection results, the user's choices and the launch action into the request
 * states the engine asks for. The constructor loads bootstrapper application data and seeds a plan
 * for each configured package. Detection callbacks then record paths, upgrade relations and
 * states, and they select, unselect or disable the SelectableFeature objects owned by the bundle
 * definition. The planning callbacks read those shared objects to answer per-package and
 * per-feature requests, and they queue utility actions that PlanComplete writes to disk.
 * CheckApply runs last; it turns unselected or disabled items into exclusions and checks free
 * drive space. ResetDetection has to run before each detection pass, and detection has to finish
 * before planning, because every stage reads flags the earlier one set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using WixWrapper;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;
using Microsoft.Deployment.WindowsInstaller;


namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// Holds the mutable plan for one bundle. Package plans are keyed by package id and are never
    /// removed, so later callbacks for the same id update the same MyPackagePlan instance.
    /// </summary>
    public class MyBundlePlan
    {
        /// <summary>
        /// Source of the definition, configuration, engine, paths and mode flags (WUMode,
        /// PartialUpgrade, IsInstalled, InstallAction) that every stage reads.
        /// </summary>
        private MyInstallBundle _bundle;
        /// <summary>
        /// Package plans keyed by package id. The constructor fills it from PackageParameterSet,
        /// and any detection callback adds an entry for an id it has not seen.
        /// </summary>
        private Dictionary<string, MyPackagePlan> _packages;

        /// <summary>
        /// Loaded once in the constructor. CheckApply clears its exclusions and rebuilds them on
        /// every call before reading RequiredDriveSpace.
        /// </summary>
        private BootstrapperApplicationData _bootstrapperAppData;
        /// <summary>
        /// Collects utility actions queued by PlanPackage and PlanComplete. Nothing in this class
        /// clears it, and PlanComplete saves whatever it holds at that moment.
        /// </summary>
        private BootstrapperUtilityActionPlan _bootstrapperUtilityActions;

        /// <summary>
        /// Fails with ApplicationException before any package plan exists if the application data
        /// file is missing. Otherwise it seeds one plan per configured package with state Unknown
        /// and action None.
        /// </summary>
        public MyBundlePlan(MyInstallBundle bundle)
        {
            _bundle = bundle;
            _packages = new Dictionary<string, MyPackagePlan>();

            _bootstrapperAppData = new BootstrapperApplicationData();

            string bootstrapperAppData = bundle.BundlePaths.BootstrapperApplicationDataPath;
            if (!File.Exists(bootstrapperAppData))
            {
                throw new ApplicationException("Configuration Error: Unable to open bootstrapper application data.");
            }
            _bootstrapperAppData.LoadXmlFile(bootstrapperAppData);

            _bootstrapperUtilityActions = new BootstrapperUtilityActionPlan();

            // Only packages seeded here get EnableRepair and EnableUninstall from the definition.
            // Packages first added by a detection callback keep whatever MyPackagePlan starts
            // with.
            foreach (string packageId in _bundle.Definition.PackageParameterSet.Keys)
            {
                MyPackagePlan bspack = new MyPackagePlan();
                bspack.PackageID = packageId;
                bspack.State = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Unknown;
                bspack.Action = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
                bspack.EnableRepair = _bundle.Definition.PackageParameterSet[packageId].EnableRepair;
                bspack.EnableUninstall = _bundle.Definition.PackageParameterSet[packageId].EnableUninstall;
                _packages.Add(packageId, bspack);
            }
        }

        /// <summary>
        /// Builds a new list on every call, so a caller can change it without touching _packages.
        /// The order follows the dictionary's enumeration.
        /// </summary>
        public List<string> PackagePlanNames
        {
            get
            {
                List<string> ids = new List<string>();
                foreach (string id in _packages.Keys)
                {
                    ids.Add(id);
                }
                return ids;
            }
        }

        /// <summary>
        /// Returns the live instance, so actions planned by a caller land in the same file that
        /// PlanComplete saves.
        /// </summary>
        public BootstrapperUtilityActionPlan BootstrapperUtilityActions
        {
            get { return _bootstrapperUtilityActions; }
        }

        /// <summary>
        /// Call this at the start of every detection pass. It resets State, Disabled and Features
        /// on each package, but leaves PackagePath, UpgradeAction, UpgradeFromProductCode and
        /// SelectableFeatureState untouched, and these keep their values from the previous pass.
        /// </summary>
        public void ResetDetection()
        {
            foreach (MyPackagePlan packagePlan in _packages.Values)
            {
                packagePlan.State = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Unknown;
                packagePlan.Disabled = false;
                // Without this, a second detection pass would report the same feature ids again,
                // and Dictionary.Add in DetectedPackageFeature would throw ArgumentException.
                packagePlan.Features.Clear();
            }

            // Applying selectable feature settings
            foreach (SelectableFeature sf in _bundle.Definition.SelectableFeatures.Values)
            {
                // Re-enables the whole selectable feature tree, children included, so that
                // conditions and package disabling are evaluated afresh in this pass.
                ResetSelectableFeatureDisable(sf);
            }

            // Reapplies the configured Display and Selected values as the baseline that the
            // detection callbacks then override. In Strict mode an unknown feature id throws here.
            ApplySelectableFeatureSettingsList(_bundle.Configuration.SelectableFeatures.Values);
        }

        /// <summary>
        /// Records where the package payload lives. If no path is known, the package is disabled,
        /// except in WUMode, where it stays enabled and PlanPackage deals with the missing path
        /// later.
        /// </summary>
        public void DetectedPackage(string packageId)
        {
            MyPackagePlan packagePlan = null;

            if (!_packages.Keys.Contains(packageId))
            {
                packagePlan = new MyPackagePlan();
                packagePlan.PackageID = packageId;
                _packages.Add(packageId, packagePlan);
            }
            else
            {
                packagePlan = _packages[packageId];
            }

            string packagePath = _bundle.BundlePaths.GetPackagePath(packageId);
            if (packagePath != null)
            {
                packagePlan.PackagePath = packagePath;
            }
            else
            {
                // This is the only place in the class that sets Disabled from a missing payload.
                // DetectedPackageState passes the flag on to the package's selectable feature only
                // if this call came first in the same pass.
                if (_bundle.WUMode == false)
                {
                    packagePlan.Disabled = true;
                }
            }
        }

        /// <summary>
        /// Stores the related operation and the product code being upgraded from. PlanPackage reads
        /// them to suppress downgrades and to queue orphan cleanup. ResetDetection does not clear
        /// them.
        /// </summary>
        public void DetectPackageUpgrade(string packageId, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation upgradeOp, string upgradingFromProductCode)
        {
            MyPackagePlan packagePlan;

            if (!_packages.ContainsKey(packageId))
            {
                packagePlan = new MyPackagePlan();
                packagePlan.PackageID = packageId;
                _packages.Add(packageId, packagePlan);
            }
            else
            {
                packagePlan = _packages[packageId];
            }

            packagePlan.UpgradeAction = upgradeOp;
            packagePlan.UpgradeFromProductCode = upgradingFromProductCode;
        }

        /// <summary>
        /// Records the detected state and reconciles it with the package-level selectable feature,
        /// the one looked up with a null feature id. The steps run in order: disabling flows
        /// between package and feature, then visible features are forced to match what is
        /// installed, then hidden but present features are kept selected where removing them would
        /// uninstall them.
        /// </summary>
        public void DetectedPackageState(string packageId, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState state)
        {
            MyPackagePlan packagePlan;
            if (!_packages.ContainsKey(packageId))
            {
                packagePlan = new MyPackagePlan();
                packagePlan.PackageID = packageId;
                _packages.Add(packageId, packagePlan);
            }
            else
            {
                packagePlan = _packages[packageId];
            }

            packagePlan.State = state;
            // The changes below are made to the definition's own SelectableFeature, so they also
            // show up in GetUserSelectableFeatures, PlanPackage and CheckApply.
            packagePlan.SelectableFeatureState = _bundle.Definition.GetSelectableFeatureByPackageFeature(packageId, null); // just pointing to an existing instance.

            if (packagePlan.SelectableFeatureState != null)
            {
                // A package that DetectedPackage disabled, for a missing payload, disables its
                // feature, and the feature's condition is then not evaluated at all.
                if (packagePlan.Disabled)
                {
                    packagePlan.SelectableFeatureState.Disabled = true;
                }
                else
                {
                    // Evaluate SelectableFeature condition if not Disabled
                    string cond = packagePlan.SelectableFeatureState.Condition;
                    // A null condition means the feature is always eligible. A condition the
                    // engine evaluates to false disables the feature but does not unselect it.
                    if (cond != null)
                    {
                        bool selected = _bundle.Engine.EvaluateCondition(cond);
                        if (!selected)
                        {
                            packagePlan.SelectableFeatureState.Disabled = true;
                        }
                    }

                    // Disabling also flows back to the package, whether the feature was disabled
                    // just above by its condition or earlier by another package that shares the
                    // same SelectableFeature instance.
                    if (packagePlan.SelectableFeatureState.Disabled)
                    {
                        packagePlan.Disabled = true;
                    }
                }

                if (packagePlan.SelectableFeatureState.Display)
                {
                    // For an installed bundle: Present forces the feature selected. Absent forces
                    // it unselected, unless PartialUpgrade is set, in which case the configured or
                    // user selection stays.
                    if (_bundle.IsInstalled)
                    {
                        // If the package is actually there, select it...
                        if (packagePlan.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present)
                        {
                            packagePlan.SelectableFeatureState.Selected = true;
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Bundle Installed, and Package '" + packagePlan.PackageID + "' is present, forcing selected.");
                        }
                        else if (_bundle.PartialUpgrade == false)
                        {
                            packagePlan.SelectableFeatureState.Selected = false;
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Bundle Installed, and Package '" + packagePlan.PackageID + "' is NOT present, forcing unselected.");
                        }
                    }

                    // Runs after the installed-bundle block, so for a major upgrade a Present
                    // package always ends up selected, and an absent one keeps whatever value the
                    // earlier steps left.
                    if (_bundle.UpgradeAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.MajorUpgrade)
                    {
                        // Forcing selection because we're doing an upgrade... But don't force if it's absent
                        if (packagePlan.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present)
                        {
                            packagePlan.SelectableFeatureState.Selected = true;
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Upgrade and Package '" + packagePlan.PackageID + "' is present, forcing selected.");
                        }
                        else
                        {
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Upgrade and Package '" + packagePlan.PackageID + "' is NOT present, selected unchanged.");
                        }
                    }
                }
                else
                {
                    // if the package is hidden, and it's present, and it hasn't been set to "Selected" (though part of upgrade/install we start defaults un-selected, therefore if still unselected... we shouldn't do anything to it...
                    if (packagePlan.SelectableFeatureState.Selected == false && packagePlan.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present)
                    {
                        if (_bundle.PartialUpgrade == true)
                        {
                            // if doing a partial upgrade, if the product is present, even though we're not upgrading this particular package, we need to have it selected.
                            //  Otherwise, it'll get removed...
                            packagePlan.SelectableFeatureState.Selected = true;
                        }

                        // Both this branch and the PartialUpgrade branch can apply. A Repair or
                        // Modify run also sets Display to true, so the feature then appears in
                        // GetUserSelectableFeatures.
                        if (_bundle.InstallAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Repair
                            || _bundle.InstallAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Modify)
                        {
                            // force display when doing a repair or modify
                            packagePlan.SelectableFeatureState.Display = true; // so the "clean" feature shows up during modify and repair operations
                            packagePlan.SelectableFeatureState.Selected = true; // don't make it un-selected during a repair/modify, that'll cause it to uninstall... which is not the intention
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This only happens for packages that are discovered to be present, hense we're planning to uninstall features that are no longer applicable
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="featureId"></param>
        /// <param name="state"></param>
        public void DetectedPackageFeature(string packageId, string featureId, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState state)
        {
            // Unlike DetectedPackageState, a disabled feature here does not disable its package,
            // and the engine's feature state alone decides whether the feature is forced selected.
            MyPackagePlan packagePlan;

            if (!_packages.ContainsKey(packageId))
            {
                packagePlan = new MyPackagePlan();
                packagePlan.PackageID = packageId;
                _packages.Add(packageId, packagePlan);
            }
            else
            {
                packagePlan = _packages[packageId];
            }

            MyFeaturePlan featPlan = new MyFeaturePlan();
            featPlan.Name = featureId;
            featPlan.State = state;
            // Dictionary.Add throws if the same feature id is reported twice for a package within
            // one pass. ResetDetection clears Features so that the next pass can add it again.
            _packages[packageId].Features.Add(featureId, featPlan);
            // May be null when the feature has no selectable counterpart. In that case none of the
            // selection logic below runs, and PlanPackageFeature leaves the engine's state
            // unchanged.
            featPlan.SelectableFeatureState = _bundle.Definition.GetSelectableFeatureByPackageFeature(packageId, featureId);

            if (featPlan.SelectableFeatureState != null)
            {
                // The feature condition is skipped when the package is already disabled, because
                // the feature becomes disabled either way.
                if (packagePlan.Disabled)
                {
                    featPlan.SelectableFeatureState.Disabled = true;
                }
                else
                {
                    // Evaluate SelectableFeature condition if not Disabled
                    if (featPlan.SelectableFeatureState.Condition != null)
                    {
                        bool selected = _bundle.Engine.EvaluateCondition(featPlan.SelectableFeatureState.Condition);
                        if (!selected)
                        {
                            featPlan.SelectableFeatureState.Disabled = true;
                        }
                    }
                }

                // A visible feature that is Local is always forced selected. One that is not Local
                // is forced unselected for an installed bundle, and for a fresh install it keeps
                // its configured selection.
                if (featPlan.SelectableFeatureState.Display)
                {
                    if (_bundle.IsInstalled)
                    {
                        // If the package is actually there, select it...
                        if (featPlan.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Local)
                        {
                            featPlan.SelectableFeatureState.Selected = true;
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Selection Forced Selected: Bundle installed and package '" + packageId + "' -> feature '" + featureId + "' is present.");
                        }
                        else
                        {
                            featPlan.SelectableFeatureState.Selected = false;
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Selection Forced Unselected: Bundle installed but package '" + packageId + "' -> feature '" + featureId + "' is NOT present.");
                        }
                    }
                    else
                    {
                        // If the package is actually there, select it...
                        if (featPlan.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Local)
                        {
                            featPlan.SelectableFeatureState.Selected = true;
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Selected Forced Selected: Bundle NOT installed and package '" + packageId + "' -> feature '" + featureId + "' is present.");
                        }
                        else
                        {
                            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Selection Unchanged: Bundle NOT installed and package '" + packageId + "' -> feature '" + featureId + "' is NOT present.");
                        }
                    }
                }

                // Apply legacy feature migration settings...
                if (_bundle.Definition.UpgradeCompatibility != null)
                foreach (KeyValuePair<string, LegacyFeatureState> pair in _bundle.Definition.UpgradeCompatibility.MigrateLegacyFeatures)
                {
                    SelectableFeature loopSF = _bundle.Definition.GetSelectableFeatureById(pair.Key);
                    if (loopSF != null && featPlan.SelectableFeatureState.Id == loopSF.Id)
                    {
                        // Any LegacyFeatureState other than Selected or Unselected leaves the
                        // selection unchanged.
                        if (pair.Value == LegacyFeatureState.Selected)
                        {
                            loopSF.Selected = true;
                        }
                        else if (pair.Value == LegacyFeatureState.Unselected)
                        {
                            loopSF.Selected = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing; the status is ignored, and all detection results are already stored by the
        /// earlier callbacks.
        /// </summary>
        public void DetectionComplete(int status)
        {
        }

        /// <summary>
        /// Does two things for each package the engine plans. It publishes the MSI property string
        /// into an engine variable, and it turns the package's disabled and selected flags plus the
        /// launch action into a RequestState. For a package id unknown to _packages, the engine's
        /// proposed state comes back unchanged.
        /// </summary>
        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState PlanPackage(string packageId, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState state)
        {
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState result = state;

            // Properties are applied in a fixed order: definition parameters, then configuration
            // parameters, then every bundle property. Later sources are layered over earlier ones.
            Models.PackageParams pparam = new Models.PackageParams();
            if (_bundle.Definition.PackageParameterSet.ContainsKey(packageId))
            {
                pparam.Inherit(_bundle.Definition.PackageParameterSet[packageId]);
            }
            if (_bundle.Configuration.PackageParameters.ContainsKey(packageId))
            {
                pparam.Inherit(_bundle.Configuration.PackageParameters[packageId]);
            }

            // Add any bundle properties that should be passed to the nested installer
            foreach (string propertyName in _bundle.BundleParams.Properties.Keys)
            {
                pparam.SetProperty(propertyName, _bundle.BundleParams.GetProperty(propertyName));
            }

            // For example, package id "Core" produces the engine variable "WixMsiProperties_Core".
            // It is set even for packages that have no plan entry.
            string variableName = "WixMsiProperties_" + packageId;
            _bundle.Engine.StringVariables[variableName] = pparam.PropertyString;

            if (_packages.ContainsKey(packageId))
            {
                MyPackagePlan packagePlan = _packages[packageId];

                // Defaults to selected. A package that has neither a package-level selectable
                // feature nor any feature-level one is installed according to the launch action
                // alone.
                bool bSelected = true;
                if (packagePlan.SelectableFeatureState != null)
                {
                    bSelected = packagePlan.SelectableFeatureState.Selected;
                }
                else
                {
                    // Only root selectable features (Parent null) from this package's detected
                    // features go into the set. Its combined Disabled and Selected values then
                    // stand in for the package.
                    SelectableFeatureSet sfset = new SelectableFeatureSet();
                    foreach (MyFeaturePlan feature in packagePlan.Features.Values)
                    {
                        if (feature.SelectableFeatureState != null)
                        {
                            if (feature.SelectableFeatureState.Parent == null) // Get the parent selectable feature... handlers will add the children if necessary
                            {
                                sfset.AddSelectableFeature(feature.SelectableFeatureState);
                            }
                        }
                    }
                    // An empty set leaves bSelected true and does not touch Disabled.
                    if (sfset.SelectableFeatures.Count > 0)
                    {
                        if (sfset.Disabled)
                        {
                            packagePlan.Disabled = true;
                        }
                        bSelected = sfset.Selected;

                    }
                }

                //hack fix for WUseMode
                if (_bundle.WUMode == true && packagePlan.PackagePath == null && Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Present == state && Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Absent == packagePlan.State)
                {
                    _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Since this is WU Mode, the package for '" + packageId + "' is missing, and it's meant to be upgraded, forcing request to 'None'.");
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
                }
                else
                {
                    result = InstallActionPackageRequest(state, packagePlan.Disabled, bSelected, packagePlan.EnableRepair, packagePlan.EnableUninstall, packagePlan.UpgradeAction);
                }

                // Special action center upgrade case because we disabled the BTHS prompt.
                if (_bundle.PartialUpgrade && packageId == "BTHS")
                {
                    _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Special Action Center case...Forcing BTHS to be installed/upgraded... doing it live!!!");
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Present;
                }

                // Hack to clean up remove related orphaned product codes
                if (packagePlan.Disabled == false
                    && Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent == result
                    && Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Downgrade != packagePlan.UpgradeAction
                    && packagePlan.UpgradeFromProductCode != null)
                {
                    _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Planning a remove related orphan action, reboot will be forced. PackageId=" + packageId);
                    BSUtilityRemoveRelatedOrphan ra = new BSUtilityRemoveRelatedOrphan("RemoveRelatedOrphan_" + packagePlan.PackageID, packagePlan.UpgradeFromProductCode);
                    _bootstrapperUtilityActions.PlanAction(ra, "PreInstall", null, null);
                    _bundle.RebootRequired = true;
                }

            }

            return result;
        }
        /// <summary>
        /// Returns the engine's proposed feature state unless DetectedPackageFeature recorded this
        /// feature in the current pass and linked it to a selectable feature.
        /// </summary>
        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState PlanPackageFeature(string packageId, string featureId, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState state)
        {
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState result = state;

            MyPackagePlan packagePlan = null;
            MyFeaturePlan featurePlan = null;

            if (_packages.ContainsKey(packageId))
            {
                packagePlan = _packages[packageId];
                if (packagePlan.Features.ContainsKey(featureId))
                {
                    featurePlan = packagePlan.Features[featureId];
                }
            }

            if (featurePlan != null)
            {

                if (featurePlan.SelectableFeatureState != null)
                {
                    // packagePlan cannot be null here, because featurePlan is only found through a
                    // package plan.
                    result = InstallActionFeatureRequest(state, packagePlan.Disabled, featurePlan.SelectableFeatureState.Selected, packagePlan.UpgradeAction);
                }
            }
            return result;
        }

        /// <summary>
        /// Must run after every PlanPackage call, because orphan cleanup actions queued there only
        /// reach disk through the save at the end of this method.
        /// </summary>
        public void PlanComplete()
        {
            // Set a custom ARP entry, if we're not currently installed...
            if (_bundle.IsInstalled == false)
            {
                // Publishes the ARP entry as a PostInstall action, using the bundle's TIC, id and
                // version string.
                BSUtilityPublishARPSettings pa = new BSUtilityPublishARPSettings("ARPSettings", _bundle.BundleTIC, _bundle.BundleId, _bundle.Version.ToString());
                _bootstrapperUtilityActions.PlanAction(pa, "PostInstall", null, null);

                // If a settings file was preselected, it will go here (no settings file if online)...
                if (File.Exists(_bundle.BundlePaths.SettingsPath) == true)
                {
                    BSUtilityCacheSettingsFile ba = new BSUtilityCacheSettingsFile("CacheSettings", _bundle.BundlePaths.SettingsPath, _bundle.BundlePaths.BundleCachePath, _bundle.Configuration.Id, _bundle.InstallPath);
                    _bootstrapperUtilityActions.PlanAction(ba, "PreInstall", null, null);
                }

                // Requires non-WUMode and a PreInstallHook whose lowercase form contains the
                // literal in the condition. A null hook skips the check before ToLower could
                // throw.
                if (_bundle.WUMode == false // MUST BE OFFLINE/INTERNAL
                    && _bundle.Configuration.SetupFlags.PreInstallHook != null 
                    && _bundle.Configuration.SetupFlags.PreInstallHook.ToLower().Contains("dell") == true)
                {
                    BSUtilityPublishDellSettings da = new BSUtilityPublishDellSettings("PublishDellSettings");
                    _bootstrapperUtilityActions.PlanAction(da, "PreInstall", null, null);
                }

                // Tag is compared case-insensitively with String.Compare(..., true). For example,
                // "wifi" matches, and the cleanup is queued only when the folder below already
                // exists on the system drive.
                if (_bundle.WUMode == false // MUST BE OFFLINE/INTERNAL
                    && _bundle.PartialUpgrade == false // MUST BE INSTALL
                    && String.Compare(_bundle.Tag, "WiFi", true) == 0) // MUST BE WIFI
                {
                    // Find system drive.
                    string systemDrive = System.IO.Path.GetPathRoot(System.Environment.SystemDirectory);
                    string wirelessInstallPath = System.IO.Path.Combine(systemDrive, "Intel\\Wireless");

                    if (System.IO.Directory.Exists(wirelessInstallPath))
                    {
                        BSUtilityWindowsUpdateCleanup wusc = new BSUtilityWindowsUpdateCleanup("CleanupWindowsUpdate");
                        _bootstrapperUtilityActions.PlanAction(wusc, "PostInstall", null, null);
                    }
                }

            }

            // Saved on every call, even when no actions were queued. The engine variable
            // BSUtilConfigPath then points at that file.
            _bootstrapperUtilityActions.SaveXmlFile(_bundle.BundlePaths.BSUtilitySettingsPath);
            _bundle.Engine.StringVariables["BSUtilConfigPath"] = _bundle.BundlePaths.BSUtilitySettingsPath;
        }

        /// <summary>
        /// Rebuilds the exclusion list from scratch and then compares RequiredDriveSpace with the
        /// free space on the install drive. It returns false, after showing a warning and logging
        /// an error, only when the space is too small.
        /// </summary>
        public bool CheckApply()
        {
            bool bOk = true;

            // Check for appropriate drive space here...
            _bootstrapperAppData.ClearAllExclusions();

            // Make sure we're supposed to proceed with the individual packages and features
            foreach (string packageId in _packages.Keys)
            {
                MyPackagePlan plan = _packages[packageId];
                // A package is excluded if it is disabled or if its package-level selectable
                // feature is unselected. Its features are then not excluded one by one.
                if (plan.Disabled || (plan.SelectableFeatureState != null && plan.SelectableFeatureState.Selected == false))
                {
                    _bootstrapperAppData.AddPackageExclusion(plan.PackageID);
                }
                else
                {
                    foreach (string featureId in plan.Features.Keys)
                    {
                        MyFeaturePlan fplan = plan.Features[featureId];
                        // Features are excluded by feature id alone, with no package id attached.
                        // Features without a selectable counterpart are never excluded.
                        if (fplan.SelectableFeatureState != null && fplan.SelectableFeatureState.Selected == false)
                        {
                            _bootstrapperAppData.AddFeatureExclusion(featureId);
                        }
                    }
                }
            }

            // Path.GetPathRoot returns null for a null path and an empty string for a path with no
            // root. In both cases the space check below is skipped and the method returns true.
            string driveLetter = Path.GetPathRoot(_bundle.InstallPath);
            _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Check space on drive: '" + driveLetter + "'.");

            if (!String.IsNullOrEmpty(driveLetter))
            {
                if (_bootstrapperAppData.RequiredDriveSpace > SystemInfo.GetAvailableDriveSpace(driveLetter))
                {
                    bOk = false;
                    System.Windows.MessageBox.Show(_bundle.ResolveBurnVariables(_bundle.GetLocalizedString("IDS_DiskCostMsg")),
                        _bundle.ProductName, System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK,
                        Intel.My.Globalization.WxlLocalization.MessageBoxFlow);
                    // The "{0:N0}" format adds group separators, so 1234567 is logged as
                    // "1,234,567" under a culture that uses commas.
                    _bundle.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Installation Blocked [CheckApply]: Not enough available drive space, requires: " + String.Format("{0:N0}", _bootstrapperAppData.RequiredDriveSpace) + " bytes");
                }
            }
            return bOk;
        }

        /// <summary>
        /// Applies every migration entry unconditionally, unlike the per-feature loop in
        /// DetectedPackageFeature. Ids that do not resolve are skipped silently, and values other
        /// than Selected or Unselected change nothing.
        /// </summary>
        public void ApplyLegacyFeatureSettings(UpgradeCompatibility upgrades)
        {
            foreach (KeyValuePair<string, LegacyFeatureState> pair in upgrades.MigrateLegacyFeatures)
            {
                SelectableFeature sf = _bundle.Definition.GetSelectableFeatureById(pair.Key);
                if (sf != null)
                {
                    if (pair.Value == LegacyFeatureState.Selected)
                    {
                        sf.Selected = true;
                    }
                    else if (pair.Value == LegacyFeatureState.Unselected)
                    {
                        sf.Selected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the tree of features the user can see and toggle. With no selectable features
        /// defined, it returns an empty dictionary.
        /// </summary>
        public Dictionary<string, Models.SelectableFeatureStateSettingNode> GetUserSelectableFeatures()
        {
            Dictionary<string, Models.SelectableFeatureStateSettingNode> userSelectableFeatures = new Dictionary<string, Models.SelectableFeatureStateSettingNode>();
            if (_bundle.Definition.SelectableFeatures.Values.Count > 0)
            {
                AddUserSelectableFeatures(null, _bundle.Definition.SelectableFeatures.Values, userSelectableFeatures);
            }
            return userSelectableFeatures;
        }

        /// <summary>
        /// Walks the settings tree recursively and copies only Selected back onto the definition's
        /// features. Display and Disabled are not changed.
        /// </summary>
        public void ApplyUserSelectableFeatures(Dictionary<string, Models.SelectableFeatureStateSettingNode> userSettings)
        {
            foreach (Models.SelectableFeatureStateSettingNode featureSetting in userSettings.Values)
            {
                SelectableFeature sf = _bundle.Definition.GetSelectableFeatureById(featureSetting.Setting.Id);
                sf.Selected = featureSetting.Setting.Selected;

                if (featureSetting.Children.Count > 0)
                {
                    ApplyUserSelectableFeatures(featureSetting.Children);
                }
            }
        }

        /// <summary>
        /// Copies Display and Selected for each setting. An unknown id throws in Strict mode and is
        /// skipped otherwise, and settings applied before a throw stay applied.
        /// </summary>
        public void ApplySelectableFeatureSettingsList(IEnumerable<Models.SelectableFeatureStateSetting> settingsList)
        {
            // Applying selectable feature settings
            foreach (Models.SelectableFeatureStateSetting settings in settingsList)
            {
                SelectableFeature sf = _bundle.Definition.GetSelectableFeatureById(settings.Id);
                if (sf == null)
                {
                    if (_bundle.Strict)
                    {
                        throw new ApplicationException(_bundle.GetLocalizedString("IDS_Error_InvalidSelectableFeature") + " " + settings.Id);
                    }
                }
                else
                {
                    sf.Display = settings.Display;
                    sf.Selected = settings.Selected;
                }
            }
        }

        #region Private SelectableFeature state

        /// <summary>
        /// Clears Disabled depth-first across the whole subtree. The recursion depth equals the
        /// depth of the feature tree.
        /// </summary>
        private void ResetSelectableFeatureDisable(SelectableFeature sf)
        {
            sf.Disabled = false;
            foreach (SelectableFeature csf in sf.Children.Values)
            {
                ResetSelectableFeatureDisable(csf);
            }
        }

        #endregion

        #region Requests

        /// <summary>
        /// Decision table for a package. Install or Modify: disabled gives Absent, a downgrade
        /// gives None, selected gives Present, otherwise Absent. Uninstall: Absent if uninstall is
        /// enabled, else None. Repair: disabled or unselected gives Absent, selected gives Repair
        /// if repair is enabled, else None. Any other launch action gives None. Every branch
        /// overwrites result, so the incoming state is never returned. For example, Repair with
        /// selected true and bRepairEnabled false gives None.
        /// </summary>
        private Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState InstallActionPackageRequest(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState state, bool bDisabled, bool bSelected, bool bRepairEnabled, bool bUninstallEnabled, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation upgradeAction)
        {
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState result = state;

            if (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install == _bundle.InstallAction
                || Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Modify == _bundle.InstallAction)
            {
                if (bDisabled == false)
                {
                    if (upgradeAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Downgrade)
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
                    }
                    else if (bSelected)
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Present;
                    }
                    else
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
                    }
                }
                else
                {
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
                }
            }
            else if (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall == _bundle.InstallAction)
            {
                if (bUninstallEnabled)
                {
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
                }
                else
                {
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
                }
            }
            else if (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Repair == _bundle.InstallAction)
            {
                if (bDisabled == false)
                {
                    if (bSelected)
                    {
                        if (bRepairEnabled)
                        {
                            result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Repair;
                        }
                        else
                        {
                            result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
                        }
                    }
                    else
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
                    }
                }
                else
                {
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
                }
            }
            else
            {
                result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
            }

            return result;
        }

        /// <summary>
        /// Same pattern for features, except that Repair is handled like Install and yields Local,
        /// because there is no repair feature state. A downgrade gives Unknown, Uninstall always
        /// gives Absent, and any other action gives Unknown. The incoming state is always replaced.
        /// </summary>
        private Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState InstallActionFeatureRequest(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState state, bool bDisabled, bool bSelected, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation upgradeAction)
        {
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState result = state;
            if (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install == _bundle.InstallAction
                || Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Modify == _bundle.InstallAction
                || Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Repair == _bundle.InstallAction)
            {
                if (bDisabled == false)
                {
                    if (upgradeAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Downgrade)
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Unknown;
                    }
                    else if (bSelected)
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Local;
                    }
                    else
                    {
                        result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Absent;
                    }
                }
                else
                {
                    result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Absent;
                }
            }
            else if (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall == _bundle.InstallAction)
            {
                result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Absent;
            }
            else
            {
                result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Unknown;
            }
            return result;
        }

        #endregion


        #region private helper methods

        /// <summary>
        /// Recursively adds a node, with localized name and description, for each enabled and
        /// visible feature at the current level, and nests its children under it. The children of a
        /// disabled or hidden feature are lifted to the current level with the same parent. A
        /// duplicate id at one level makes Dictionary.Add throw.
        /// </summary>
        private void AddUserSelectableFeatures(Models.SelectableFeatureStateSettingNode parent, IEnumerable<SelectableFeature> featureList, Dictionary<string, Models.SelectableFeatureStateSettingNode> userSelectableFeatures)
        {
            foreach (SelectableFeature sf in featureList)
            {
                if (sf.Disabled == false
                    && sf.Display == true)
                {
                    Models.SelectableFeatureStateSetting featureSetting = new Models.SelectableFeatureStateSetting(sf.Id, sf.Display, sf.Selected);
                    Models.SelectableFeatureStateSettingNode featureNode = new Models.SelectableFeatureStateSettingNode(_bundle.GetLocalizedString(sf.Name), _bundle.GetLocalizedString(sf.Description), featureSetting);
                    featureNode.Parent = parent;
                    // The key is the feature id, so ApplyUserSelectableFeatures can later look
                    // each node up again through GetSelectableFeatureById.
                    userSelectableFeatures.Add(sf.Id, featureNode);

                    if (sf.Children.Values.Count > 0)
                    {
                        AddUserSelectableFeatures(featureNode, sf.Children.Values, featureNode.Children);
                    }
                }
                else
                {
                    // This is here to handle the special case where a disabled selectable feature has children, and children do need to show up
                    //  does not handle a visible child with a hidden parent...
                    if (sf.Children.Values.Count > 0)
                    {
                        // The lifted children go into the same dictionary and get the same parent
                        // as their skipped feature would have had, so the hierarchy loses one
                        // level.
                        AddUserSelectableFeatures(parent, sf.Children.Values, userSelectableFeatures);
                    }
                }
            }
        }


        #endregion
    }

    /// <summary>
    /// Carries no message, inner exception or data; only its type tells callers anything.
    /// </summary>
    public class MyBundleException : Exception
    {
        public MyBundleException()
        {
        }
    }

    /// <summary>
    /// Holds the notification type, message and return code. The parameterless constructor leaves
    /// Message null and ReturnCode zero until the properties are set.
    /// </summary>
    public class MyBundleNotificationContext
    {
        public MyBundleNotificationContext() { }
        public MyBundleNotificationContext(MyBundleNotificationType type, string message, int retcode)
        {
            NotificationType = type;
            Message = message;
            ReturnCode = retcode;
        }

        public MyBundleNotificationType NotificationType { get; set; }
        public string Message { get; set; }
        public int ReturnCode { get; set; }

    }
}
