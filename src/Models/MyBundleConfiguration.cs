/*
 * Reads and writes one Configuration element of the settings file and merges configurations along
 * InheritsFrom. ParseXmlNode, run by the XmlNode constructor, fills the feature states, the
 * package parameters keyed by PackageId and the pre-install hook, with XmlValidator logging any
 * unknown or missing items. GenerateXmlDocToSave writes the same shape back under a parent node
 * and omits empty sections. Inherit is called on the inheriting configuration with its base.
 */
using System.Collections.Generic;
using System.Xml;

namespace Intel.My.Bootstrapper.UX.Models
{
    /// <summary>
    /// Flags that change how setup runs for a configuration.
    /// </summary>
    public class SetupFlags
    {
        /// <summary>
        /// Null means no hook: both Inherit and saving skip it, while an empty string counts as
        /// set.
        /// </summary>
        public string PreInstallHook { get; set; }
    }

    /// <summary>
    /// One named setup configuration of the settings file: selectable feature states, package
    /// parameters and setup flags, optionally inheriting from another configuration.
    /// </summary>
    public class MyBundleConfiguration : XmlConfiguredObject
    {
        /// <summary>
        /// Gives an Id of "default" and empty collections.
        /// </summary>
        public MyBundleConfiguration()
            : this("default")
        {
        }

        public MyBundleConfiguration(string id)
        {
            Id = id;
            SelectableFeatures = new Dictionary<string, SelectableFeatureStateSetting>();
            PackageParameters = new Dictionary<string, PackageParams>();
            SetupFlags = new SetupFlags();
        }

        /// <summary>
        /// The cast selects the string constructor, since a bare null would be ambiguous with this
        /// one; the collections then exist before parsing.
        /// </summary>
        public MyBundleConfiguration(XmlNode ConfigurationNode)
            : this((string)null)
        {
            ParseXmlNode(ConfigurationNode);
        }

        public string Id { get; private set; }

        public string InheritsFrom { get; private set; }

        public Dictionary<string, SelectableFeatureStateSetting> SelectableFeatures { get; private set; }

        public Dictionary<string, PackageParams> PackageParameters { get; private set; }

        public SetupFlags SetupFlags { get; private set; }

        /// <summary>
        /// Copies the base's entries over this configuration's own; package properties are merged.
        /// </summary>
        public void Inherit(MyBundleConfiguration baseConfig)
        {
            // Base feature states replace entries with the same id, e.g. an own Selected of false
            // for X ends as the base's true.
            foreach (KeyValuePair<string, SelectableFeatureStateSetting> pair in baseConfig.SelectableFeatures)
            {
                SelectableFeatures[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, PackageParams> pair in baseConfig.PackageParameters)
            {
                // A package id present in both is merged by that entry's Inherit; otherwise a
                // PackageParams built from the base's entry is added.
                if (PackageParameters.ContainsKey(pair.Key))
                {
                    PackageParameters[pair.Key].Inherit(pair.Value);
                }
                else
                {
                    PackageParameters.Add(pair.Key, new PackageParams(pair.Value));
                }
            }
            // The hook is taken only when the base has one, so a null base hook keeps this
            // configuration's own.
            if (baseConfig.SetupFlags.PreInstallHook != null)
            {
                SetupFlags.PreInstallHook = baseConfig.SetupFlags.PreInstallHook;
            }
        }

        protected override void ParseXmlNode(XmlNode ConfigurationNode)
        {
            // Unknown attributes and children are only logged; parsing goes on.
            XmlValidator.SetValidAttributes(ConfigurationNode, new string[] { "Id", "InheritsFrom" });
            XmlValidator.SetValidChildNodes(ConfigurationNode, new string[] { "SelectableFeatures", "PackageParams", "SetupFlags" });
            // A missing Id logs an error and becomes "".
            Id = XmlValidator.GetAttribute(ConfigurationNode, "Id", true, "");
            InheritsFrom = XmlValidator.GetAttribute(ConfigurationNode, "InheritsFrom", false, null);

            // GetChildNode returns the first match, so only the first SelectableFeatures,
            // PackageParams or SetupFlags element is read.
            XmlNode featuresNode = XmlValidator.GetChildNode(ConfigurationNode, "SelectableFeatures", false);
            if (featuresNode != null)
            {
                XmlValidator.SetValidChildNodes(featuresNode, new string[] { "SelectableFeature" });
                foreach (XmlNode featureNode in XmlValidator.GetChildNodes(featuresNode, "SelectableFeature", false))
                {
                    XmlValidator.SetValidAttributes(featureNode, new string[] { "Id", "Display", "Selected" });
                    // A null default lets a feature without an Id be logged and skipped.
                    string id = XmlValidator.GetAttribute(featureNode, "Id", true, null);
                    if (id != null)
                    {
                        // Display and Selected default to true when absent or not a boolean; a
                        // repeated Id keeps the last one.
                        SelectableFeatures[id] = new SelectableFeatureStateSetting(id,
                            XmlValidator.GetBooleanAttribute(featureNode, "Display", false, true),
                            XmlValidator.GetBooleanAttribute(featureNode, "Selected", false, true));
                    }
                }
            }

            XmlNode packagesNode = XmlValidator.GetChildNode(ConfigurationNode, "PackageParams", false);
            if (packagesNode != null)
            {
                XmlValidator.SetValidChildNodes(packagesNode, new string[] { "Package" });
                foreach (XmlNode packageNode in XmlValidator.GetChildNodes(packagesNode, "Package", false))
                {
                    PackageParams package = new PackageParams(packageNode);
                    // A later Package with the same PackageId replaces the earlier one.
                    PackageParameters[package.PackageId] = package;
                }
            }

            XmlNode flagsNode = XmlValidator.GetChildNode(ConfigurationNode, "SetupFlags", false);
            if (flagsNode != null)
            {
                XmlValidator.SetValidAttributes(flagsNode, new string[] { "PreInstallHook" });
                SetupFlags.PreInstallHook = XmlValidator.GetAttribute(flagsNode, "PreInstallHook", false, null);
            }
        }

        /// <summary>
        /// Booleans are written with bool.ToString as True or False, which GetBooleanAttribute
        /// reads back through bool.TryParse; an empty InheritsFrom is omitted.
        /// </summary>
        public override void GenerateXmlDocToSave(XmlDocument saveDoc, XmlNode ConfigurationsNode)
        {
            XmlElement ConfigurationNode = saveDoc.CreateElement("Configuration");
            ConfigurationNode.SetAttribute("Id", Id);
            if (!string.IsNullOrEmpty(InheritsFrom))
            {
                ConfigurationNode.SetAttribute("InheritsFrom", InheritsFrom);
            }

            // Empty sections are skipped, and parsing an absent section leaves an empty
            // collection, so saving and reloading gives the same state.
            if (SelectableFeatures.Count > 0)
            {
                XmlElement featuresNode = saveDoc.CreateElement("SelectableFeatures");
                foreach (SelectableFeatureStateSetting setting in SelectableFeatures.Values)
                {
                    XmlElement featureNode = saveDoc.CreateElement("SelectableFeature");
                    featureNode.SetAttribute("Id", setting.Id);
                    featureNode.SetAttribute("Display", setting.Display.ToString());
                    featureNode.SetAttribute("Selected", setting.Selected.ToString());
                    featuresNode.AppendChild(featureNode);
                }
                ConfigurationNode.AppendChild(featuresNode);
            }

            if (PackageParameters.Count > 0)
            {
                XmlElement packagesNode = saveDoc.CreateElement("PackageParams");
                foreach (PackageParams package in PackageParameters.Values)
                {
                    package.GenerateXmlDocToSave(saveDoc, packagesNode);
                }
                ConfigurationNode.AppendChild(packagesNode);
            }

            if (SetupFlags.PreInstallHook != null)
            {
                XmlElement flagsNode = saveDoc.CreateElement("SetupFlags");
                flagsNode.SetAttribute("PreInstallHook", SetupFlags.PreInstallHook);
                ConfigurationNode.AppendChild(flagsNode);
            }

            // Appended only after all of its children are built.
            ConfigurationsNode.AppendChild(ConfigurationNode);
        }
    }
}
