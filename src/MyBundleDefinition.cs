/*
 * Loads a bundle definition from XML text or a file into in-memory tables. These are package
 * parameters keyed by package id, a tree of selectable features rooted in a dictionary of
 * top-level entries, launch conditions, upgrade compatibility, a few bundle-wide values, and four
 * lists of conditional variables. LoadXml reads the sections in a fixed order; because features
 * may appear before their parents, children are parked by parent id and attached once the parent
 * is placed. Feature lookups search depth-first from the top-level entries, and optional sections
 * leave their fields null when absent.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using Intel.My.Globalization;
using Intel.My.Bootstrapper.UX.Models;

namespace Intel.My.Bootstrapper.UX
{
    public class MyBundleDefinition
    {
        //FeatureDefinitions
        //This is a dictionary of all top-level SlectableFeatures defined in the package
        private Dictionary<string, SelectableFeature> _SelectableFeatures;
        //PackageParameters list
        //This is a table for mapping SelectableFeatures to Packages
        private Dictionary<string, PackageParams> _PackageParametersSet;
        //Launch Conditions
        private LaunchConditions _LaunchConditions;
        //Upgrade Compatibility
        //UpgradeCodes in this list mean that we can inherit user selection settings from the package installed and this installer can replace the one installed.
        private UpgradeCompatibility _UpgradeCompatibility;
        //Bundle Params
        private bool _ShowSaveSettings;
        private string _ProductName;
        //Cuttoff version - we will not bootstrap anything lower than this.
        private Version _PreBundleVersionCutoff = null;
        //Variable Definitions
        private List<ConditionalVariable> _Variables_L10NStrings = null;
        private List<ConditionalVariable> _Variables_EngineStrings = null;
        private List<ConditionalVariable> _Variables_EngineNumbers = null;
        private List<ConditionalVariable> _Variables_EngineVersions = null;

        /// <summary>
        /// Only the two dictionaries are created here; every other field is set by LoadXml.
        /// </summary>
        public MyBundleDefinition()
        {
            _SelectableFeatures = new Dictionary<string, SelectableFeature>();
            _PackageParametersSet = new Dictionary<string, PackageParams>();
        }

        public Dictionary<string,SelectableFeature> SelectableFeatures
        {
            get { return _SelectableFeatures; }
        }

        public Dictionary<string,PackageParams> PackageParameterSet
        {
            get { return _PackageParametersSet; }
        }

        /// <summary>
        /// Null when the definition has no LaunchConditions section; UpgradeCompatibility behaves
        /// the same way for its section.
        /// </summary>
        public LaunchConditions LaunchConditions
        {
            get { return _LaunchConditions; }
        }

        public UpgradeCompatibility UpgradeCompatibility
        {
            get { return _UpgradeCompatibility; }
        }

        public bool ShowSaveSettings
        {
            get { return _ShowSaveSettings; }
        }

        public string ProductName
        {
            get { return _ProductName; }
        }

        public Version PreBundleVersionCutoff
        {
            get { return _PreBundleVersionCutoff; }
        }

        /// <summary>
        /// This and the three variable properties below return null, not an empty list, when
        /// LoadXml accepted no entry of that kind.
        /// </summary>
        public List<ConditionalVariable> L10NStringVariables
        {
            get { return _Variables_L10NStrings; }
        }

        public List<ConditionalVariable> StringVariables
        {
            get { return _Variables_EngineStrings; }
        }

        public List<ConditionalVariable> NumericVariables
        {
            get { return _Variables_EngineNumbers; }
        }

        public List<ConditionalVariable> VersionVariables
        {
            get { return _Variables_EngineVersions; }
        }

        /// <summary>
        /// Checks top-level ids first, then asks each top-level feature, in dictionary order, to
        /// search its own subtree; the first hit is returned, and null means no placed feature has
        /// that id. During LoadXml, features still parked as orphans are not found.
        /// </summary>
        public SelectableFeature GetSelectableFeatureById(string id)
        {
            if (_SelectableFeatures.ContainsKey(id))
            {
                return _SelectableFeatures[id];
            }
            // This means the feature must be declared as a child of another feature somewhere in the manifest
            // or that the is a programming error.  None of these are visible to the endme (non-programmer) users.
            foreach (SelectableFeature feature in _SelectableFeatures.Values)
            {
                SelectableFeature childFeature = feature.GetSelectableFeatureById(id);
                if (childFeature != null)
                {
                    return childFeature;
                }
            }
            return null;
        }

        /// <summary>
        /// For each top-level feature, the feature itself is tested before its subtree. With
        /// featureId null, a feature of that package matches only if it lists no package features;
        /// otherwise its PackageFeatures must contain featureId. For example, ("P1", null) skips a
        /// P1 feature listing ["F1"], but ("P1", "F1") matches it.
        /// </summary>
        public SelectableFeature GetSelectableFeatureByPackageFeature(string packageId, string featureId)
        {
            SelectableFeature featureMatch = null;
            foreach (SelectableFeature feature in _SelectableFeatures.Values)
            {
                if (feature.PackageId == packageId)
                {
                    if (featureId == null && feature.PackageFeatures.Count == 0)
                    {
                        featureMatch = feature;
                    }
                    else if (featureId != null && feature.PackageFeatures.Contains(featureId))
                    {
                        featureMatch = feature;
                    }
                }
                if (featureMatch == null) 
                {
                    featureMatch = feature.GetSelectableFeatureByPackageFeature(packageId, featureId);
                }
                if (featureMatch != null)
                {
                    return featureMatch;
                }
            }
            return null;
        }

        public void LoadXml(string xmlStr)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // A null XmlResolver keeps the parser from fetching any external DTD or entity that
            // the text refers to.
            doc.XmlResolver = null;
            doc.LoadXml(xmlStr);

            //Localization
            XmlNode node = doc.SelectSingleNode("/MyBundleDefinition/WxlLocalization");
            WxlLocalization.LoadConfiguration(node);

            //Package Parameters
            XmlNode packageParameters = doc.SelectSingleNode("/MyBundleDefinition/PackageParams");
            // The definition must contain both PackageParams and SelectableFeatureDefinitions,
            // because SelectSingleNode returns null for a missing section and ChildNodes is read
            // from the result directly. Children with other names, such as comments, are skipped.
            foreach (XmlNode packageParam in packageParameters.ChildNodes)
            {
                if ("Package" == packageParam.Name)
                {
                    PackageParams package = new PackageParams(packageParam);
                    // Packages are keyed by the parsed id; a second Package with the same id makes
                    // Dictionary.Add throw, as does a second LoadXml call on the same instance.
                    _PackageParametersSet.Add(package.PackageId, package);
                }
            }

            //Bundle Parameters
            XmlNode item = doc.SelectSingleNode("/MyBundleDefinition/BundleParams");
            BundleParams bundleParams = new BundleParams(item);
            _ProductName = bundleParams.ProductName;
            _ShowSaveSettings = bundleParams.ShowSaveSettings;
            _PreBundleVersionCutoff = bundleParams.PreBundleVersionCutoff;

            //Selectable Features - it is possible that child SelectableFeatures are defined before their parents.
            // A temporary dictionary is needed to store the orphaned features until the parents have been added.
            List<string> featureIdList = new List<string>();
            Dictionary<string, List<SelectableFeature>> orphanedFeatures = new Dictionary<string, List<SelectableFeature>>();
            XmlNode features = doc.SelectSingleNode("/MyBundleDefinition/SelectableFeatureDefinitions");
            foreach (XmlNode featureItem in features.ChildNodes)
            {
                if ("SelectableFeatureDef" == featureItem.Name)
                {
                    SelectableFeature fi = new SelectableFeature(featureItem);
                    // Duplicate ids are rejected across the whole section, whether the features
                    // are top-level or nested.
                    if (featureIdList.Contains(fi.Id))
                    {
                        throw new ApplicationException("Invalid Package Definition: Non-Unique SelectableFeature ID: " + fi.Id);
                    }
                    featureIdList.Add(fi.Id);
                    // A null or empty ParentName makes a top-level feature; children already
                    // parked under its id are attached first, along with the ones parked under
                    // theirs.
                    if (fi.ParentName == null || fi.ParentName.Equals(""))
                    {
                        if (orphanedFeatures.ContainsKey(fi.Id))
                        {
                            foreach (SelectableFeature orphan in orphanedFeatures[fi.Id])
                            {
                                fi.AddChildFeature(orphan);
                                AdoptOrphanedFeatures(orphan, orphanedFeatures);
                            }
                            orphanedFeatures[fi.Id].Clear();
                            orphanedFeatures.Remove(fi.Id);
                        }
                        _SelectableFeatures.Add(fi.Id, fi);
                    }
                    else
                    {
                        // The parent is only found once it is placed in the tree; a parent that is
                        // itself still parked counts as missing, so this feature gets parked as
                        // well.
                        SelectableFeature parentFi = GetSelectableFeatureById(fi.ParentName);
                        if (parentFi != null)
                        {
                            if (orphanedFeatures.ContainsKey(fi.Id))
                            {
                                foreach (SelectableFeature orphan in orphanedFeatures[fi.Id])
                                {
                                    fi.AddChildFeature(orphan);
                                    AdoptOrphanedFeatures(orphan, orphanedFeatures);
                                }
                                orphanedFeatures[fi.Id].Clear();
                                orphanedFeatures.Remove(fi.Id);
                            }
                            parentFi.AddChildFeature(fi);
                        }
                        else
                        {
                            // Parks the feature under its parent's id. For the order C (parent B),
                            // B (parent A), A (top-level): C is parked under B, then B under A
                            // because A isn't placed yet; when A arrives it adopts B, and
                            // AdoptOrphanedFeatures lets B adopt C.
                            if (orphanedFeatures.ContainsKey(fi.ParentName))
                            {
                                orphanedFeatures[fi.ParentName].Add(fi);
                            }
                            else
                            {
                                List<SelectableFeature> parentFiList = new List<SelectableFeature>();
                                parentFiList.Add(fi);
                                orphanedFeatures.Add(fi.ParentName, parentFiList);
                            }
                        }
                    }
                }
            }
            // Anything still parked has a parent id that was never declared or whose chain never
            // reached a top-level feature, and the load fails.
            if (orphanedFeatures.Keys.Count > 0)
            {
                throw new ApplicationException("Invalid Package Definition: Orphaned SelectableFeatures");
            }

            //LaunchConditions
            XmlNode launchConditions = doc.SelectSingleNode("/MyBundleDefinition/LaunchConditions");
            if (launchConditions != null)
            {
                _LaunchConditions = new LaunchConditions(launchConditions);
            }

            //UpgradeCompatibility
            XmlNode upgradeCompatibility = doc.SelectSingleNode("/MyBundleDefinition/UpgradeCompatibility");
            if (upgradeCompatibility != null)
            {
                _UpgradeCompatibility = new UpgradeCompatibility(upgradeCompatibility);
            }

            //Process variable definitions
            XmlNode variableDefNode = doc.SelectSingleNode("/MyBundleDefinition/Variables");
            if (variableDefNode != null)
            {
                // Element names and the Id, Value and Condition attribute names are compared
                // case-insensitively; other elements and attributes are ignored, a missing
                // attribute stays null, and if both "Id" and "ID" are given, the later one wins.
                foreach (System.Xml.XmlNode varDef in variableDefNode.ChildNodes)
                {
                    if (string.Compare("L10NString", varDef.Name, true)==0)
                    {
                        string id = null;
                        string val = null;
                        string condition = null;
                        foreach(XmlAttribute att in varDef.Attributes)
                        {
                            if (string.Compare("Id", att.Name, true) == 0)
                            {
                                id = att.Value;
                            }
                            if (string.Compare("Value", att.Name, true) == 0)
                            {
                                val = att.Value;
                            }
                            if (string.Compare("Condition", att.Name, true) == 0)
                            {
                                condition = att.Value;
                            }
                        }
                        if (_Variables_L10NStrings == null)
                        {
                            _Variables_L10NStrings = new List<ConditionalVariable>();
                        }
                        // String variables are accepted with any value, including a null one when
                        // Value is missing.
                        _Variables_L10NStrings.Add(new ConditionalVariable(id, val, condition));
                    }
                    else if (string.Compare("EngineString", varDef.Name, true) == 0)
                    {
                        string id = null;
                        string val = null;
                        string condition = null;
                        foreach (XmlAttribute att in varDef.Attributes)
                        {
                            if (string.Compare("Id", att.Name, true) == 0)
                            {
                                id = att.Value;
                            }
                            if (string.Compare("Value", att.Name, true) == 0)
                            {
                                val = att.Value;
                            }
                            if (string.Compare("Condition", att.Name, true) == 0)
                            {
                                condition = att.Value;
                            }
                        }
                        if (_Variables_EngineStrings == null)
                        {
                            _Variables_EngineStrings = new List<ConditionalVariable>();
                        }
                        _Variables_EngineStrings.Add(new ConditionalVariable(id, val, condition));
                    }
                    else if (string.Compare("EngineNumeric", varDef.Name, true) == 0)
                    {
                        string id = null;
                        string val = null;
                        string condition = null;
                        bool valid = true;
                        foreach (XmlAttribute att in varDef.Attributes)
                        {
                            if (string.Compare("Id", att.Name, true) == 0)
                            {
                                id = att.Value;
                            }
                            if (string.Compare("Value", att.Name, true) == 0)
                            {
                                val = att.Value;
                            }
                            if (string.Compare("Condition", att.Name, true) == 0)
                            {
                                condition = att.Value;
                            }
                        }
                        // The value must parse as a signed 64-bit integer in the current culture;
                        // otherwise the entry is dropped with no log entry, including a missing
                        // Value or an overflow such as "9223372036854775808". The parsed number is
                        // discarded, and the original text is stored.
                        try
                        {
                            Int64.Parse(val);
                        }
                        catch(Exception)
                        {
                            valid = false;
                        }
                        if (valid)
                        {
                            if (_Variables_EngineNumbers == null)
                            {
                                _Variables_EngineNumbers = new List<ConditionalVariable>();
                            }
                            _Variables_EngineNumbers.Add(new ConditionalVariable(id, val, condition));
                        }
                    }
                    else if (string.Compare("EngineVersion", varDef.Name, true) == 0)
                    {
                        string id = null;
                        string val = null;
                        string condition = null;
                        bool valid = true;
                        foreach (XmlAttribute att in varDef.Attributes)
                        {
                            if (string.Compare("Id", att.Name, true) == 0)
                            {
                                id = att.Value;
                            }
                            if (string.Compare("Value", att.Name, true) == 0)
                            {
                                val = att.Value;
                            }
                            if (string.Compare("Condition", att.Name, true) == 0)
                            {
                                condition = att.Value;
                            }
                        }
                        // new Version needs two to four dot-separated numeric parts: "1.2.3" is
                        // kept, while "1", "1.a" or a missing Value make it throw and the entry is
                        // dropped silently; the text is stored, not the Version.
                        try
                        {
                            new Version(val);
                        }
                        catch(Exception)
                        {
                            valid = false;
                        }
                        if (valid)
                        {
                            if (_Variables_EngineVersions == null)
                            {
                                _Variables_EngineVersions = new List<ConditionalVariable>();
                            }
                            _Variables_EngineVersions.Add(new ConditionalVariable(id, val, condition));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the features parked under this feature's id, and theirs in turn, so that a child
        /// parked before its parent was placed joins it.
        /// </summary>
        private static void AdoptOrphanedFeatures(SelectableFeature parent, Dictionary<string, List<SelectableFeature>> orphanedFeatures)
        {
            if (orphanedFeatures.ContainsKey(parent.Id))
            {
                List<SelectableFeature> orphans = orphanedFeatures[parent.Id];
                // The list is removed from the table before its features are attached, so each
                // parked list is handled once and the empty-table check at the end of LoadXml can
                // pass.
                orphanedFeatures.Remove(parent.Id);
                foreach (SelectableFeature orphan in orphans)
                {
                    parent.AddChildFeature(orphan);
                    AdoptOrphanedFeatures(orphan, orphanedFeatures);
                }
            }
        }

        /// <summary>
        /// Reads the whole file as text, using StreamReader's default encoding detection, and
        /// passes it to LoadXml.
        /// </summary>
        public void LoadXmlFile(string Path)
        {
            StreamReader sr = new StreamReader(Path);
            string str = sr.ReadToEnd();
            sr.Close();
            LoadXml(str); 
        }

        /// <summary>
        /// Call this when we have initially acquired the user state, before going to the branding screen
        /// </summary>
        public void InitializeSelectableFeatureMigration()
        {
            // Only top-level features are visited, and only those with Display set are cleared;
            // hidden ones keep their Selected value.
            foreach (SelectableFeature feature in _SelectableFeatures.Values)
            {
                if (feature.Display)
                {
                    feature.Selected = false;
                }
            }
        }
    }
}
