// Stand-in for the WiX Burn engine's host (see BurnEngine.cs). It takes Burn's switches, loads the
// bootstrapper named by BootstrapperCore.config through BootstrapperApplicationFactory, starts it and
// exits with the code the bootstrapper passes to Quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    static class Program
    {
        /// <summary>
        /// -quiet, -passive, -uninstall, -repair, -modify and -log FILE are Burn's; every other
        /// word is the bootstrapper's command line.
        /// </summary>
        static int Main(string[] args)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string config = Path.Combine(baseDirectory, "BootstrapperCore.config");
            if (AppDomain.CurrentDomain.SetupInformation.ConfigurationFile != config)
            {
                // As Burn does, the bootstrapper runs in a domain configured by BootstrapperCore.config.
                AppDomainSetup setup = new AppDomainSetup();
                setup.ApplicationBase = baseDirectory;
                setup.ConfigurationFile = config;
                return AppDomain.CreateDomain("Bootstrapper", null, setup).ExecuteAssembly(Assembly.GetExecutingAssembly().Location, args);
            }

            LaunchAction action = LaunchAction.Install;
            Display display = Display.Full;
            string log = Path.Combine(Path.GetTempPath(), "MyBundle.log");
            List<string> words = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-quiet":
                        display = Display.None;
                        break;
                    case "-passive":
                        display = Display.Passive;
                        break;
                    case "-uninstall":
                        action = LaunchAction.Uninstall;
                        break;
                    case "-repair":
                        action = LaunchAction.Repair;
                        break;
                    case "-modify":
                        action = LaunchAction.Modify;
                        break;
                    case "-log":
                        log = args[++i];
                        break;
                    default:
                        words.Add(args[i].Contains(" ") ? "\"" + args[i] + "\"" : args[i]);
                        break;
                }
            }

            BurnEngine engine = new BurnEngine(Path.Combine(baseDirectory, "BootstrapperApplicationData.xml"),
                Assembly.GetExecutingAssembly().Location, Path.Combine(baseDirectory, "BurnState.xml"), log);
            Command command = BurnEngine.CreateCommand(action, display, string.Join(" ", words));
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref command);
            engine.Application = application;
            application.OnStartup();
            int exitCode = engine.WaitForQuit();
            application.OnShutdown();
            return exitCode;
        }
    }
}
