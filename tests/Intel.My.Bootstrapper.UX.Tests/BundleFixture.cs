using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Burn;
using Intel.My.Bootstrapper.UX;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.My.Bootstrapper.UX.Tests
{
    /// <summary>
    /// A plain bootstrapper application, joined to the Burn stand-in as Burn's factory would join
    /// it, that records what the model asks of the engine and signals when detect and plan end.
    /// </summary>
    public class TestApplication : BootstrapperApplication
    {
        public readonly ManualResetEvent Detected = new ManualResetEvent(false);
        public readonly ManualResetEvent Planned = new ManualResetEvent(false);
        public readonly ManualResetEvent Applied = new ManualResetEvent(false);
        public readonly Dictionary<string, RequestState> Requests = new Dictionary<string, RequestState>();
        public readonly Dictionary<string, FeatureState> FeatureRequests = new Dictionary<string, FeatureState>();

        protected override void Run()
        {
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            base.OnDetectComplete(args);
            Detected.Set();
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            base.OnPlanPackageBegin(args);
            Requests[args.PackageId] = args.State;
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
        {
            base.OnPlanMsiFeature(args);
            FeatureRequests[args.FeatureId] = args.State;
        }

        /// <summary>
        /// The model's CheckApply needs WPF, which Mono lacks, so it fails here after the plan is
        /// saved.
        /// </summary>
        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            try
            {
                base.OnPlanComplete(args);
            }
            catch (Exception)
            {
            }
            Planned.Set();
        }

        /// <summary>
        /// Ending a silent run stops MyBootstrapper's dispatcher, a WPF class that Mono cannot load.
        /// </summary>
        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            try
            {
                base.OnApplyComplete(args);
            }
            catch (Exception)
            {
            }
            Applied.Set();
        }
    }

    /// <summary>
    /// A bundle folder of its own, the Burn stand-in and a test application for each test.
    /// </summary>
    public class BundleFixture : IDisposable
    {
        public readonly string BundleFolder = Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid().ToString("N"));
        public readonly BurnEngine Burn;

        public BundleFixture()
        {
            Directory.CreateDirectory(BundleFolder);
            Burn = new BurnEngine(Path.Combine(StartupPath, "BootstrapperApplicationData.xml"), Path.Combine(BundleFolder, "MyBundle.exe"),
                Path.Combine(BundleFolder, "BurnState.xml"), Path.Combine(BundleFolder, "MyBundle.log"));
        }

        public static string StartupPath
        {
            get { return Path.GetDirectoryName(new Uri(typeof(MyInstallBundle).Assembly.CodeBase).LocalPath); }
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(BundleFolder, "MyBundle.log")); }
        }

        /// <summary>
        /// Joins a new application to the engine with Burn's command, and builds the model from it
        /// the way MyBootstrapper.Run does.
        /// </summary>
        public MyInstallBundle CreateModel(LaunchAction action, Display display, string commandLine, out TestApplication application)
        {
            application = new TestApplication();
            Engine engine = (Engine)Activator.CreateInstance(typeof(Engine), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Burn }, null);
            typeof(BootstrapperApplication).GetProperty("Engine").GetSetMethod(true).Invoke(application, new object[] { engine });
            typeof(BootstrapperApplication).GetProperty("Command").GetSetMethod(true).Invoke(application, new object[] { BurnEngine.CreateCommand(action, display, commandLine) });
            Burn.Application = application;

            CommandLineOptions opts = new CommandLineOptions();
            opts.AddValue("config", "-c|-config");
            opts.AddSwitch("displayfull", "-displayfull");
            opts.AddSwitch("strict", "-strict");
            opts.AddSwitch("ignoreos", "-ignoreos");
            opts.AddSwitch("wumode", "-wumode");
            opts.AddSwitch("ignorependingreboot", "-ignorereboot|-ignorependingreboot");
            opts.AddSwitch("partialupgrade", "-actioncenter|-partialupgrade");
            opts.Parse(commandLine);
            MyInstallBundle model = new MyInstallBundle(application, opts);
            if (opts.GetSwitch("partialupgrade"))
            {
                model.InstallAction = LaunchAction.Install;
                model.UpgradeAction = RelatedOperation.MajorUpgrade;
            }
            model.SelectConfiguration(opts.GetValue("config"));
            return model;
        }

        /// <summary>
        /// A silent run of Run's steps up to the plan: launch conditions, detect, and the plan that
        /// the model starts by itself.
        /// </summary>
        public MyInstallBundle RunSilently(LaunchAction action, string commandLine, out TestApplication application)
        {
            MyInstallBundle model = CreateModel(action, Display.None, commandLine, out application);
            model.EvaluateLaunchConditions();
            if (model.State == InstallBundleState.Initializing)
            {
                model.DetectBundleInstallState();
                Assert.True(application.Planned.WaitOne(20000), "the plan did not complete");
            }
            return model;
        }

        /// <summary>
        /// A silent install that the stand-in applies, as it would once CheckApply lets it.
        /// </summary>
        public MyInstallBundle InstallSilently(string commandLine)
        {
            TestApplication application;
            MyInstallBundle model = RunSilently(LaunchAction.Install, commandLine, out application);
            Burn.Apply(IntPtr.Zero);
            Assert.True(application.Applied.WaitOne(20000), "apply did not complete");
            return model;
        }

        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(BundleFolder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(BundleFolder, true);
            File.Delete(Path.Combine(StartupPath, "BSUtilitySettings.xml"));
        }
    }
}
