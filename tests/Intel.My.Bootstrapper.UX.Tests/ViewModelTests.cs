/*
 * Drives MyBootstrapperViewModel over a model that BundleFixture builds, waiting on the Detected,
 * Planned and Applied signals of TestApplication. The Detect helper evaluates launch conditions,
 * runs detection only while the model is still Initializing, and then wraps the model. The tests
 * cover the feature tree's shape, how tree choices become feature and package requests, a failed
 * launch condition that blocks planning, settings saved for a later silent run, and parent-child
 * selection. Each fixture is disposed through using.
 */
using System;
using System.IO;
using Intel.My.Bootstrapper.UX.ViewModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Intel.My.Bootstrapper.UX.Tests
{
    /// <summary>
    /// The window's view model on the model, driven through the Burn stand-in.
    /// </summary>
    public class ViewModelTests
    {
        /// <summary>
        /// Run's order: launch conditions, detection when they pass, then the view model.
        /// </summary>
        private static MyBootstrapperViewModel Detect(BundleFixture bundle, string commandLine, out TestApplication app)
        {
            // Launch action and display level are fixed, and only the command line changes between
            // tests.
            MyInstallBundle model = bundle.CreateModel(LaunchAction.Install, Display.Full, commandLine, out app);
            model.EvaluateLaunchConditions();
            // A failed launch condition moves the state off Initializing, so detection is skipped
            // and no wait on Detected times out.
            if (model.State == InstallBundleState.Initializing)
            {
                model.DetectBundleInstallState();
                // WaitOne returns false after 20000 ms, which fails the test with a message
                // instead of hanging.
                Assert.True(app.Detected.WaitOne(20000), "detection did not complete");
            }
            return new MyBootstrapperViewModel(model);
        }

        [Fact]
        public void AfterDetectionTheTreeLiftsTheChildrenOfAHiddenFeature()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                // The command line "-c lean" selects this configuration, which hides WiFiDriver
                // with Display='False'.
                bundle.WriteFile("MyInstallerSettings.xml", "<MyInstallerSettings><SetupConfigurations><Configuration Id='lean'><SelectableFeatures>"
                    + "<SelectableFeature Id='WiFiDriver' Display='False' Selected='True' /></SelectableFeatures></Configuration></SetupConfigurations></MyInstallerSettings>");
                TestApplication app;
                MyBootstrapperViewModel viewModel = Detect(bundle, "-c lean", out app);

                Assert.Equal("My Wireless Software", viewModel.Title);
                // The hidden WiFiDriver is absent from the top level, and its child WiFiTools
                // takes its place before Bluetooth, with no Parent.
                Assert.Equal(new[] { "WiFiTools", "Bluetooth" }, viewModel.Features.ConvertAll(n => n.Id));
                Assert.Equal("Wi-Fi Tools", viewModel.Features["WiFiTools"].Name);
                Assert.Null(viewModel.Features["WiFiTools"].Parent);
                Assert.False(viewModel.IsInstalled);
            }
        }

        [Fact]
        public void InstallPlansTheTreesChoicesAndShowsTheOutcome()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                TestApplication app;
                MyBootstrapperViewModel viewModel = Detect(bundle, "", out app);
                // WiFiTools is a child of WiFiDriver by default, so it is found by a search of the
                // tree rather than by the top-level indexer.
                SelectableFeatureViewModelNode.FindItemInListById(viewModel.Features, "WiFiTools").IsSelected = false;

                viewModel.Install.Execute(null);
                Assert.True(app.Planned.WaitOne(20000), "the plan did not complete");
                // Clearing only the tools node yields Absent for the Tools feature, while Driver
                // stays Local and the BT package stays Present.
                Assert.Equal(FeatureState.Absent, app.FeatureRequests["Tools"]);
                Assert.Equal(FeatureState.Local, app.FeatureRequests["Driver"]);
                Assert.Equal(RequestState.Present, app.Requests["BT"]);

                // Apply is called with a zero window handle, and the outcome message is read after
                // Applied signals.
                bundle.Burn.Apply(IntPtr.Zero);
                Assert.True(app.Applied.WaitOne(20000), "apply did not complete");
                Assert.Equal("Setup completed successfully.", viewModel.Message);
            }
        }

        [Fact]
        public void AfterAFailedLaunchConditionInstallPlansNothing()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                // Setting VersionNT to 6.0 through VersionToLong makes the launch condition fail,
                // which gives the message and an empty tree checked below.
                bundle.Burn.SetVariableVersion("VersionNT", Engine.VersionToLong(new Version(6, 0, 0, 0)));
                TestApplication app;
                MyBootstrapperViewModel viewModel = Detect(bundle, "", out app);
                Assert.Equal("My Wireless Software does not support this version of Windows.", viewModel.Message);
                Assert.Empty(viewModel.Features);

                viewModel.Install.Execute(null);
                // The shorter 1000 ms wait is used because no signal is expected.
                Assert.False(app.Planned.WaitOne(1000), "a plan was asked for");
            }
        }

        [Fact]
        public void SavedSettingsSelectTheSameFeaturesInALaterRun()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                TestApplication app;
                MyBootstrapperViewModel viewModel = Detect(bundle, "", out app);
                Assert.True(viewModel.ShowSaveSettings);
                viewModel.Features["Bluetooth"].IsSelected = false;
                // The file goes into the bundle folder under the name the model reads on a later
                // run.
                viewModel.SaveSettings(Path.Combine(bundle.BundleFolder, "MyInstallerSettings.xml"));

                // In the second, silent run the saved choice holds: the configuration is
                // "default", BT is Absent because Bluetooth was cleared, and WiFi stays Present.
                MyInstallBundle model = bundle.RunSilently(LaunchAction.Install, "", out app);
                Assert.Equal("default", model.Configuration.Id);
                Assert.Equal(RequestState.Absent, app.Requests["BT"]);
                Assert.Equal(RequestState.Present, app.Requests["WiFi"]);
            }
        }

        [Fact]
        public void AClearedParentReadsItsChildrenUnselected()
        {
            using (BundleFixture bundle = new BundleFixture())
            {
                TestApplication app;
                MyBootstrapperViewModel viewModel = Detect(bundle, "", out app);
                SelectableFeatureViewModelNode driver = viewModel.Features["WiFiDriver"];
                SelectableFeatureViewModelNode tools = driver.Children[0];

                // Clearing the parent makes its child read unselected and collapsed, and selecting
                // the parent again makes the child read selected.
                driver.IsSelected = false;
                Assert.False(tools.IsSelected);
                Assert.False(tools.IsExpanded);
                driver.IsSelected = true;
                Assert.True(tools.IsSelected);
            }
        }
    }
}
