/*
 * Checks the parsers that feed the model, each on small inline input rather than through the
 * engine: the definition's feature tree and typed variables, the manifest's drive-space sum under
 * exclusions, launch conditions, command-line options and package property strings. Only the
 * disk-space test reads a file, the sample manifest beside the test assembly, so its expected sums
 * follow that file's sizes.
 */
using System;
using System.IO;
using System.Xml;
using Intel.My.Bootstrapper.UX.Models;
using Xunit;

namespace Intel.My.Bootstrapper.UX.Tests
{
    /// <summary>
    /// Reading the bundle definition, the bundle manifest, launch conditions and command lines.
    /// </summary>
    public class DefinitionTests
    {
        /// <summary>
        /// Wraps the given feature and variable elements in a minimal definition whose only package
        /// is P, so each test states just the part it checks; variables default to none.
        /// </summary>
        private static MyBundleDefinition Load(string features, string variables = "")
        {
            MyBundleDefinition definition = new MyBundleDefinition();
            definition.LoadXml("<MyBundleDefinition><PackageParams><Package Id='P' /></PackageParams><BundleParams />"
                + "<SelectableFeatureDefinitions>" + features + "</SelectableFeatureDefinitions>"
                + "<Variables>" + variables + "</Variables></MyBundleDefinition>");
            return definition;
        }

        [Fact]
        public void FeaturesAreJoinedToParentsGivenInAnyOrder()
        {
            // The features are listed child first, so parents can only be joined once all are
            // read; the tree is expected to come out as if parents came first.
            MyBundleDefinition definition = Load("<SelectableFeatureDef Id='Grandchild' Parent='Child' PackageId='P' PackageFeatures='G1;G2' />"
                + "<SelectableFeatureDef Id='Child' Parent='Top' PackageId='P' PackageFeatures='C' />"
                + "<SelectableFeatureDef Id='Top' PackageId='P' Display='False' />");

            // Only features without a parent sit at the top level; Child and Grandchild are
            // reached through Top.
            Assert.Equal(new[] { "Top" }, definition.SelectableFeatures.Keys);
            SelectableFeature grandchild = definition.GetSelectableFeatureById("Grandchild");
            Assert.Equal("Top", grandchild.Parent.Parent.Id);
            // Lookup by package feature finds the feature whose semicolon list holds the name,
            // here the second entry of G1;G2.
            Assert.Same(grandchild, definition.GetSelectableFeatureByPackageFeature("P", "G2"));
            // Top declares no PackageFeatures, and a lookup on package P with a null feature name
            // is expected to find it.
            Assert.Equal("Top", definition.GetSelectableFeatureByPackageFeature("P", null).Id);
            Assert.False(definition.SelectableFeatures["Top"].Display);
            // Grandchild has no Selected attribute, so a feature starts selected by default.
            Assert.True(grandchild.Selected);
        }

        [Fact]
        public void OrphanedAndDuplicateFeaturesAreRefused()
        {
            Assert.Throws<ApplicationException>(() => Load("<SelectableFeatureDef Id='A' Parent='Missing' />"));
            // Id B appears twice, once as a child of A and once at the top; the duplicate is
            // refused wherever it sits.
            Assert.Throws<ApplicationException>(() => Load("<SelectableFeatureDef Id='A' /><SelectableFeatureDef Id='B' Parent='A' /><SelectableFeatureDef Id='B' />"));
        }

        [Fact]
        public void VariablesWithBadValuesAreDropped()
        {
            // N2's value is not a number and V2's single component '1' is not accepted as a
            // version, so both are expected to be dropped rather than failing the load.
            MyBundleDefinition definition = Load("", "<EngineNumeric Id='N1' Value='42' Condition='VersionNT' /><EngineNumeric Id='N2' Value='x' />"
                + "<EngineVersion Id='V1' Value='1.2' /><EngineVersion Id='V2' Value='1' /><EngineString Id='S' Value='s' /><L10NString Id='L' Value='IDS_X' />");

            Assert.Equal(new[] { "N1" }, definition.NumericVariables.ConvertAll(v => v.Id));
            Assert.Equal("VersionNT", definition.NumericVariables[0].Condition);
            Assert.Equal(new[] { "V1" }, definition.VersionVariables.ConvertAll(v => v.Id));
            Assert.Equal("s", definition.StringVariables[0].Value);
            Assert.Equal("IDS_X", definition.L10NStringVariables[0].Value);
        }

        [Fact]
        public void RequiredDiskSpaceLeavesOutExcludedPackagesAndFeatures()
        {
            BootstrapperApplicationData data = new BootstrapperApplicationData();
            data.LoadXmlFile(Path.Combine(BundleFixture.StartupPath, "BootstrapperApplicationData.xml"));
            // Package and download sizes of all packages (14 MB), WiFi's Driver and Tools features
            // (12 MB), and the installed sizes of the two packages without features (9 MB).
            Assert.Equal(35000000, data.RequiredDriveSpace);

            // Tools alone accounts for 4 MB: 35 - 31.
            data.AddFeatureExclusion("Tools");
            Assert.Equal(31000000, data.RequiredDriveSpace);
            // Excluding the BT package as well removes another 10 MB, leaving 21 MB.
            data.AddPackageExclusion("BT");
            Assert.Equal(21000000, data.RequiredDriveSpace);
            // Clearing resets both kinds of exclusion, so the next figure measures Driver alone.
            data.ClearAllExclusions();
            data.AddFeatureExclusion("Driver");
            // Excluding Driver takes off 12 MB, as much as Driver and Tools together, though Tools
            // alone took only 4 MB.
            Assert.Equal(23000000, data.RequiredDriveSpace);
            Assert.Equal("Utility.msi", data.GetPayloadFilename("Utility"));
        }

        [Fact]
        public void LaunchConditionsAndTheBatteryRule()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<LaunchConditions><SupportOs minVersion='6.1' maxVersion='' Message='IDS_OS' />"
                + "<MinBatteryLevel Message='IDS_Battery'>20</MinBatteryLevel><requireprivileged message='IDS_Admin' /></LaunchConditions>");
            LaunchConditions conditions = new LaunchConditions(doc.DocumentElement);

            Assert.Equal("6.1", conditions.MinOSVersion);
            Assert.Null(conditions.MaxOSVersion);
            Assert.Equal("IDS_OS", conditions.UnsupportedOSErrorMessage);
            // The lower-case requireprivileged element with a lower-case message attribute is
            // still recognised.
            Assert.True(conditions.RequirePrivileged);
            Assert.Equal("IDS_Admin", conditions.RequirePrivilegedErrorMessage);
            // The level must be above the minimum, not equal to it: 20 fails against 20 and 21
            // passes.
            Assert.False(conditions.IsSufficientBattery(20));
            Assert.True(conditions.IsSufficientBattery(21));
            conditions.MinBatteryLevel = 0;
            // With the minimum at 0, a level of 0 passes although it is not above 0, so zero is
            // treated apart from the strict comparison.
            Assert.True(conditions.IsSufficientBattery(0));
        }

        [Fact]
        public void CommandLineOptions()
        {
            CommandLineOptions opts = new CommandLineOptions();
            opts.AddValue("config", "-c|-config");
            opts.AddValue("out", "-out");
            opts.AddSwitch("strict", "-strict");
            opts.AddSwitch("debug", "-dbg");
            // The line mixes a property (NAME=1), the upper-case alias -CONFIG with a quoted
            // value, a mixed-case switch, a stray word and a trailing -out with nothing after it.
            opts.Parse("NAME=1 -CONFIG \"my config\" -Strict stray -out");

            // Matching ignores case and the quotes are stripped from the value.
            Assert.Equal("my config", opts.GetValue("config"));
            Assert.True(opts.GetSwitch("strict"));
            Assert.False(opts.GetSwitch("debug"));
            // A value option at the end of the line, with nothing to take, reads as null.
            Assert.Null(opts.GetValue("out"));
        }

        [Fact]
        public void PackagePropertyStrings()
        {
            // Spaces at both ends are trimmed; C=x=y has two equals signs, and the empty entry and
            // bare D have none, so only A and B survive, each ending in a semicolon.
            PackageParams package = new PackageParams("P", " A=1;B=2;C=x=y;;D ", true, false);
            Assert.Equal("A=1;B=2;", package.PropertyString);

            PackageParams derived = new PackageParams("P", "B=3;E=5", true, true);
            package.Inherit(derived);
            // Inherit lets the other package's values win: B becomes 3 and E is appended after the
            // existing entries.
            Assert.Equal("A=1;B=3;E=5;", package.PropertyString);
            Assert.Null(package.GetProperty("C"));
        }
    }
}
