/*
 * Adapts MyInstallBundle for the window. It exposes the model's name, progress, install state and
 * outcome as bindable properties, and it turns the four commands into a plan of the matching
 * action. It also keeps a tree of feature nodes taken from the plan. The model's Notification
 * events drive refreshes: completed detection loads the feature tree, and every notification
 * raises Progress and Message again. The same node dictionary feeds the view tree, the plan on
 * Apply, and the file written by SaveSettings.
 */
using System.Collections.Generic;
using Intel.My.Bootstrapper.UX.Models;
using Intel.My.MVVM;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.My.Bootstrapper.UX.ViewModel
{
    /// <summary>
    /// What the window shows of the model: the feature tree, progress and outcome, and the actions
    /// the user can take.
    /// </summary>
    public class MyBootstrapperViewModel : Observable
    {
        private MyInstallBundle _model;
        /// <summary>
        /// Empty until the features load, so Apply or SaveSettings before detection passes no
        /// selections.
        /// </summary>
        private Dictionary<string, SelectableFeatureStateSettingNode> _userFeatures;

        public MyBootstrapperViewModel(MyInstallBundle model)
        {
            _model = model;
            _userFeatures = new Dictionary<string, SelectableFeatureStateSettingNode>();
            Features = new SelectableFeatureViewModelNodeList();
            Install = new DelegateCommand(() => Apply(LaunchAction.Install));
            Modify = new DelegateCommand(() => Apply(LaunchAction.Modify));
            Repair = new DelegateCommand(() => Apply(LaunchAction.Repair));
            Uninstall = new DelegateCommand(() => Apply(LaunchAction.Uninstall));
            _model.Notification += OnNotification;
            // Run creates the view model after detection has started, so it may already be over.
            if (_model.State >= InstallBundleState.Ready && _model.ErrorMessage == null)
            {
                // Skipped when a launch condition failed, because ErrorMessage is then set and the
                // run is already final.
                LoadFeatures();
            }
        }

        public string Title
        {
            get { return _model.ProductName; }
        }

        /// <summary>
        /// The launch-condition message, else the outcome once the run is over.
        /// </summary>
        public string Message
        {
            get
            {
                // Example: at Finalize, ResultCode 1603 shows the failure text followed by "
                // 1603", and 3010 shows the restart text.
                if (_model.ErrorMessage != null)
                {
                    return _model.ErrorMessage;
                }
                if (_model.State != InstallBundleState.Finalize)
                {
                    return null;
                }
                if (_model.ResultCode == 0)
                {
                    return _model.GetLocalizedString("IDS_SuccessMsg");
                }
                if (_model.ResultCode == 3010)
                {
                    return _model.GetLocalizedString("IDS_RestartRequiredMsg");
                }
                return _model.GetLocalizedString("IDS_FailureMsg") + " " + _model.ResultCode;
            }
        }

        public int Progress
        {
            get { return _model.Progress; }
        }

        public bool IsInstalled
        {
            get { return _model.IsInstalled; }
        }

        public bool ShowSaveSettings
        {
            get { return _model.Definition.ShowSaveSettings; }
        }

        public SelectableFeatureViewModelNodeList Features { get; private set; }

        public DelegateCommand Install { get; private set; }
        public DelegateCommand Modify { get; private set; }
        public DelegateCommand Repair { get; private set; }
        public DelegateCommand Uninstall { get; private set; }

        /// <summary>
        /// Writes a settings file whose "default" configuration holds the tree's selections and the
        /// current configuration's package parameters.
        /// </summary>
        public void SaveSettings(string path)
        {
            // Needs the model's Configuration, which SelectConfiguration sets; the saved file
            // holds only this one configuration.
            MyBundleConfiguration config = new MyBundleConfiguration("default");
            AddSelections(config, _userFeatures);
            foreach (KeyValuePair<string, PackageParams> pair in _model.Configuration.PackageParameters)
            {
                config.PackageParameters.Add(pair.Key, pair.Value);
            }

            MyBundleSettings settings = new MyBundleSettings();
            settings.AddConfiguration(config);
            settings.SaveXmlFile(path, "MyInstallerSettings");
        }

        /// <summary>
        /// Acts only while detection is done and nothing is planned yet.
        /// </summary>
        private void Apply(LaunchAction action)
        {
            // Plan moves the state to Planning, so a second click while planning is ignored, as is
            // any click after a failed launch check.
            if (_model.State != InstallBundleState.Ready)
            {
                return;
            }
            // Selections reach the plan first, because Burn's plan events ask the plan for each
            // package's state.
            _model.BundlePlan.ApplyUserSelectableFeatures(_userFeatures);
            _model.Plan(action);
        }

        private void OnNotification(object sender, MyBundleNotificationContext e)
        {
            if (e.NotificationType == MyBundleNotificationType.DetectComplete)
            {
                LoadFeatures();
            }
            // Raised for every notification type, so Message also updates on Error and
            // ApplyComplete.
            SignalPropertyChanged("Progress");
            SignalPropertyChanged("Message");
        }

        private void LoadFeatures()
        {
            // The tree is replaced, not merged, each time detection completes.
            _userFeatures = _model.BundlePlan.GetUserSelectableFeatures();
            Features = BuildNodes(_userFeatures, null);
            SignalPropertyChanged("Features");
            SignalPropertyChanged("IsInstalled");
        }

        private static SelectableFeatureViewModelNodeList BuildNodes(Dictionary<string, SelectableFeatureStateSettingNode> nodes, SelectableFeatureViewModelNode parent)
        {
            SelectableFeatureViewModelNodeList list = new SelectableFeatureViewModelNodeList();
            foreach (SelectableFeatureStateSettingNode node in nodes.Values)
            {
                SelectableFeatureViewModelNode viewNode = new SelectableFeatureViewModelNode(node.Setting.Id, node.Name, node.Description, node);
                // Each view node is linked to its parent, and children are built recursively in
                // the plan's dictionary order.
                viewNode.Parent = parent;
                viewNode.Children.AddRange(BuildNodes(node.Children, viewNode));
                list.Add(viewNode);
            }
            return list;
        }

        private static void AddSelections(MyBundleConfiguration config, Dictionary<string, SelectableFeatureStateSettingNode> nodes)
        {
            foreach (SelectableFeatureStateSettingNode node in nodes.Values)
            {
                // Indexed assignment, so a repeated Id keeps the setting met last in the
                // depth-first walk.
                config.SelectableFeatures[node.Setting.Id] = node.Setting;
                AddSelections(config, node.Children);
            }
        }
    }
}
