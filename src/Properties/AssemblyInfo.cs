using System.Reflection;
using Intel.My.Bootstrapper.UX;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: AssemblyTitle("Intel.My.Bootstrapper.UX")]
[assembly: AssemblyVersion("1.0.0.0")]

// The class Burn's BootstrapperApplicationFactory creates.
[assembly: BootstrapperApplication(typeof(MyBootstrapper))]
