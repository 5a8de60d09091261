/*
 * Mutable record of one package's planned action, state, upgrade details, parameters and features,
 * with no behaviour beyond its defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.My.Bootstrapper.UX
{
    public class MyPackagePlan
    {
        private Dictionary<string, string> _params;
        private Dictionary<string, MyFeaturePlan> _features;

        /// <summary>
        /// A new plan is enabled, has no related upgrade operation, and allows both repair and
        /// uninstall until a caller changes them.
        /// </summary>
        public MyPackagePlan()
        {
            _params = new Dictionary<string, string>();
            _features = new Dictionary<string, MyFeaturePlan>();
            this.Disabled = false;
            this.UpgradeAction = RelatedOperation.None;

			EnableRepair = true;
			EnableUninstall = true;
        }

        public bool Disabled { get; set; }

        public RelatedOperation UpgradeAction { get; set; }

        public string UpgradeFromProductCode { get; set; }

        public string PackageID { get; set; }

        public string PackagePath { get; set; }

        public PackageState State { get; set; }

        public RequestState Action { get; set; }

        public SelectableFeature SelectableFeatureState { get; set; }

        public bool EnableRepair { get; set; }

        public bool EnableUninstall { get; set; }

        /// <summary>
        /// Returns the live dictionary, so callers add or change parameters in place.
        /// </summary>
        public Dictionary<string, string> Parameters
        {
            get
            {
                return _params;
            }
        }

        /// <summary>
        /// Also returned live, so features are added to this dictionary directly.
        /// </summary>
        public Dictionary<string, MyFeaturePlan> Features
        {
            get
            {
                return _features;
            }
        }

    }
}
