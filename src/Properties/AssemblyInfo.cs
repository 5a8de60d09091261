using System.Reflection;
using System.Runtime.CompilerServices;
using Intel.My.Bootstrapper.UX;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: AssemblyTitle("Intel.My.Bootstrapper.UX")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("Intel.My.Bootstrapper.UX.Tests")]

// The class Burn's BootstrapperApplicationFactory creates.
[assembly: BootstrapperApplication(typeof(MyBootstrapper))]
