/*
 * Holds a set of named setup configurations and a table that maps hardware-id substrings to
 * configuration ids, both filled from XML by ParseXmlNode. To resolve the effective configuration,
 * it runs hardware detection through a dynamically loaded library and takes the first detected
 * device id that contains a mapped substring. That configuration is selected, with a fallback to
 * "default" when nothing matches or detection fails. A configuration that inherits from others is
 * built as a fresh object that its base chain is applied onto. The result is cached in
 * _effectiveConfig, so parsing must finish before the first read of EffectiveConfiguration.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

namespace Intel.My.Bootstrapper.UX.Models
{
    public class MyBundleSettings : XmlConfiguredObject
    {
        /// <summary>
        /// A mapping of the hardware ids (which contain a matching substring) and the configuration to set when that hardware is detected
        /// </summary>
        private Dictionary<string, string> _HardwareIdToConfigIdMap;
        /// <summary>
        /// The list of known configurations
        /// </summary>
        private Dictionary<string, MyBundleConfiguration> _ConfigurationSet;
        /// <summary>
        /// The lazily resolved configuration based on the Id
        /// </summary>
        private MyBundleConfiguration _effectiveConfig;
        /// <summary>
        /// Id of the configuration last chosen through SelectConfiguration's lookup branch; it
        /// starts as "default" and only changes when the requested id exists in _ConfigurationSet.
        /// </summary>
        private string _ConfigurationId;

        public MyBundleSettings()
        {
            // Both collections start empty so detection and lookups work before any XML is parsed;
            // with an empty map, detection returns null and the "default" configuration is
            // selected.
            _ConfigurationId = "default";
            _HardwareIdToConfigIdMap = new Dictionary<string, string>();
            _ConfigurationSet = new Dictionary<string, MyBundleConfiguration>();
        }

        public string ConfigurationId
        {
            get
            {
                return _ConfigurationId;
            }
        }

        /// <summary>
        /// Set only from the optional EffectiveInstallDir element in ParseXmlNode, and null when
        /// that element is absent.
        /// </summary>
        public string EffectiveInstallDir
        {
            get;
            private set;
        }

        /// <summary>
        /// Resolved lazily: a read with nothing selected yet runs DetectConfiguration, which calls
        /// the detection library and selects a configuration; later reads return the cached object
        /// until SelectConfiguration replaces it. A read before ParseXmlNode has filled the
        /// configurations and hardware map caches "default".
        /// </summary>
        public MyBundleConfiguration EffectiveConfiguration
        {
            get
            {
                if (_effectiveConfig == null)
                {
                    DetectConfiguration();
                }
                return _effectiveConfig;
            }
        }

        /// <summary>
        /// Set only from the optional EffectiveConfig element in ParseXmlNode; SelectConfiguration
        /// and detection neither read nor write it.
        /// </summary>
        public string EffectiveConfigurationId
        {
            get;
            private set;
        }

        /// <summary>
        /// The Hardware ID (which contained a matching substring) of whatever hardware was initially detected
        /// </summary>
        public string DetectedHardwareId
        {
            get;
            private set;
        }

        /// <summary>
        /// If there was problems detecting HW, this will contain a message about why HW detection failed
        /// </summary>
        public string HardwareNotDetectedMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Inherit settings from the chained bases from the given config, into the given derivedConfig (if set)
        /// </summary>
        private void InheritSettings(MyBundleConfiguration derivedConfig, MyBundleConfiguration baseConfig)
        {
            //build the inheritance order, since nodes are visited in preorder
            Stack<MyBundleConfiguration> PostOrderConfigStack = new Stack<MyBundleConfiguration>();
            //add 'null' to the stack, so that when we're done we can pop the fake entry off, and start processing the real bases
            PostOrderConfigStack.Push(null);
            string inherit = null;
            // Walks from the selected configuration up its InheritsFrom chain, pushing each link;
            // for example, C inherits B and B inherits A gives the stack null, C, B, A with A on
            // top.
            MyBundleConfiguration currConfig = baseConfig;
            while (currConfig != null)
            {
                PostOrderConfigStack.Push(currConfig);
                inherit = currConfig.InheritsFrom;
                if (!String.IsNullOrEmpty(inherit) && _ConfigurationSet.Keys.Contains(inherit))
                {
                    currConfig = _ConfigurationSet[inherit];
                }
                else
                {
                    // A non-empty InheritsFrom that names no known configuration aborts the whole
                    // selection with an exception; only a null or empty value ends the chain
                    // normally.
                    if (!String.IsNullOrEmpty(inherit))
                    {
                        throw new ApplicationException("Invalid Configuration inheritance specification: " + inherit);
                    }
                    currConfig = null;
                }
            }
            //clear the fake entry off the stack
            currConfig = PostOrderConfigStack.Pop();
            // The Pop above returns the top of the stack, the root-most base (A in the example),
            // so the chain is applied root first: A, then B, then the selected C itself; the null
            // pushed first comes off last and ends this loop. Because the selected configuration
            // is part of the chain, SelectConfiguration can pass a new configuration that carries
            // only the id as derivedConfig.
            while (currConfig != null)
            {
                derivedConfig.Inherit(currConfig);
                currConfig = PostOrderConfigStack.Pop();
            }
        }

        /// <summary>
        /// Exact, case-sensitive key test; unlike SelectConfiguration it gives "default" no special
        /// treatment, so it returns false for "default" until that id has been declared or
        /// auto-created.
        /// </summary>
        public bool ContainsConfiguration(string sConfigId)
        {
            if (_ConfigurationSet.Keys.Contains(sConfigId))
            {
                return true;
            }
            return false;
        }

        public void SelectConfiguration(string sConfigId)
        {
            if (_ConfigurationSet.Keys.Contains(sConfigId))
            {
                _ConfigurationId = sConfigId;
                // Without inheritance, the stored object itself becomes the effective
                // configuration, so changes made through EffectiveConfiguration are changes to the
                // entry in _ConfigurationSet.
                if (_ConfigurationSet[_ConfigurationId].InheritsFrom == null || _ConfigurationSet[_ConfigurationId].InheritsFrom.Equals(""))
                {
                    _effectiveConfig = _ConfigurationSet[_ConfigurationId];
                }
                else
                {
                    // With inheritance, a new configuration holding only the selected id receives
                    // the chain, so the merged result is a separate object from the stored
                    // configurations.
                    MyBundleConfiguration selectedcfg = _ConfigurationSet[_ConfigurationId];
                    _effectiveConfig = new MyBundleConfiguration(selectedcfg.Id);
                    InheritSettings(_effectiveConfig, selectedcfg);
                }
            }
            else if (string.Compare("default", sConfigId) == 0)
            {
                // Asking for "default" when no configuration with that id was declared creates an
                // empty one and registers it. A later request for "default" then takes the lookup
                // branch, and GenerateXmlDocToSave writes the new entry too. _ConfigurationId is
                // left as it was here.
                MyBundleConfiguration defConfig = new MyBundleConfiguration();
                _ConfigurationSet.Add("default", defConfig);
                _effectiveConfig = defConfig;
            }
            else
            {
                //shouldn't happen
                throw new ApplicationException("Configuration Error: Unable to apply configuration: " + sConfigId);
            }
        }

        /// <summary>
        /// Returns the configuration id mapped to the first matching detected device. It returns
        /// null when the library can't be loaded or called, when it returns no ids, when the map is
        /// empty, or when nothing matches. On failure, HardwareNotDetectedMessage tells a missing
        /// library file apart from any other exception.
        /// </summary>
        public string DetectHardwareConfiguration()
        {
            //Hardware Detection
            //Dont load this, all the functions that call this should call DetectConfiguration instead, but will call this method eventually
            string detectedConfig = null;
            List<string> hardwareIds = null;
            try
            {
                // Any exception from loading or calling the library is caught below and leaves
                // hardwareIds null, so the method returns null instead of propagating the error.
                DynamicObject.LoadLibrary(MyInstallBundlePaths.HardwareDefinitionLibPath, "hwdetection");
                hardwareIds = (List<string>)DynamicObject.Call("hwdetection", "MyHardwareDetection.PnPDevices", "GetAllIntelDeviceIDs", null);
            }
            catch (Exception e)
            {
                if (File.Exists(MyInstallBundlePaths.HardwareDefinitionLibPath))
                {
                    //there was a real problem
                    HardwareNotDetectedMessage = e.Message;
                }
                else
                {
                    //this is expected, we will use default settings in this case
                    HardwareNotDetectedMessage = "Hardware detection library doesn't exist.";
                }
            }

            //look for the first matching configuration
            if (hardwareIds != null && hardwareIds.Count > 0 && _HardwareIdToConfigIdMap != null && _HardwareIdToConfigIdMap.Count > 0)
            {
                // Detected ids are tried in the order the library returned them, and for each one
                // the map keys in dictionary order; a key matches when it is a case-sensitive
                // substring of the device id, e.g. device id "XYZ_1234_REV" matches key "1234".
                // The first hit ends both loops, so an earlier device wins over a later one even
                // when a later key is more specific.
                bool match = false;
                foreach (string hardwareId in hardwareIds)
                {
                    foreach (string hwid in _HardwareIdToConfigIdMap.Keys)
                    {
                        if (hardwareId.Contains(hwid))
                        {
                            // DetectedHardwareId receives the matching map key, not the full
                            // device id.
                            detectedConfig = _HardwareIdToConfigIdMap[hwid];
                            //save this for logging later
                            DetectedHardwareId = hwid;
                            match = true;
                            break;
                        }
                    }
                    if (match)
                    {
                        break;
                    }
                }
            }

            // DetectedHardwareId is only assigned on a match, so a value from an earlier call
            // remains when a later call matches nothing.
            return detectedConfig;
        }

        /// <summary>
        /// Selects the detected id, or "default" for null or empty. ParseXmlNode only maps ids that
        /// exist in _ConfigurationSet, and nothing here removes configurations, so a detected id is
        /// always selectable.
        /// </summary>
        public void DetectConfiguration()
        {
            string detectedConfig = DetectHardwareConfiguration();
            if (string.IsNullOrEmpty(detectedConfig))
            {
                //reset to default
                SelectConfiguration("default");
            }
            else
            {
                SelectConfiguration(detectedConfig);
            }
        }
 
        /// <summary>
        /// Reads configurations first, then the hardware mapping, then the two override values.
        /// This order is required because both forms of hardware mapping check
        /// TargetConfigurationId against _ConfigurationSet, which must already be loaded.
        /// </summary>
        protected override void ParseXmlNode(System.Xml.XmlNode MyInstallerSettings)
        {
            if (MyInstallerSettings == null)
            {
                Log.Warning("Root XML node is null");
                return;
            }

            XmlValidator.SetValidChildNodes(MyInstallerSettings, new string[] { "HardwareDetection", "SetupConfigurations", "EffectiveConfig", "EffectiveInstallDir" });

            XmlNode SetupConfigurationsNode = XmlValidator.GetChildNode(MyInstallerSettings, "SetupConfigurations", true);
            if (SetupConfigurationsNode != null)
            {
                XmlValidator.SetValidChildNodes(SetupConfigurationsNode, new string[] { "Configuration" } );
                // configNameSet catches ids repeated within this section; a repeat is logged and
                // skipped, so the first declaration of an id is the one kept.
                HashSet<string> configNameSet = new HashSet<string>();
                //Add all configurations
                List<XmlNode> ConfigurationNodes = XmlValidator.GetChildNodes(SetupConfigurationsNode, "Configuration", true);
                foreach (XmlNode ConfigNode in ConfigurationNodes)
                {
                    MyBundleConfiguration cfg = new MyBundleConfiguration(ConfigNode);
                    if (!configNameSet.Contains(cfg.Id))
                    {
                        configNameSet.Add(cfg.Id);
                        _ConfigurationSet.Add(cfg.Id, cfg);
                    }
                    else
                    {
                        Log.Error("Configuration '{0}' has already been declared, all configurations should have a unique id.", cfg.Id);
                    }
                }
            }

            //Hardware detection section has been optionally supplied, so we will proceed to detect the hardware to set the default configuration
            XmlNode HardwareDetectionNode = XmlValidator.GetChildNode(MyInstallerSettings, "HardwareDetection", false /*non-mandatory*/);
            //Parse Hardware Detection, if it exists
            if (HardwareDetectionNode != null)
            {
                XmlValidator.SetValidChildNodes(HardwareDetectionNode, new string[] { "HardwareSet", "HWID" });
                // parent (preferred 'TargetConfigurationId=hwcfg1') 
                List<XmlNode> HardwareSetList = XmlValidator.GetChildNodes(HardwareDetectionNode, "HardwareSet", false);
                foreach (XmlNode HardwareSet in HardwareSetList)
                {
                    XmlValidator.SetValidAttributes(HardwareSet, new string[] { "TargetConfigurationId" });
                    string sConfigId = XmlValidator.GetAttribute(HardwareSet, "TargetConfigurationId", true, null);
                    if (!string.IsNullOrEmpty(sConfigId))
                    {
                        // A HardwareSet whose target is unknown is logged, and its HWIDs are not
                        // mapped.
                        if (_ConfigurationSet.ContainsKey(sConfigId))
                        {
                            XmlValidator.SetValidChildNodes(HardwareSet, new string[] { "HWID" });
                            List<XmlNode> hwidList = XmlValidator.GetChildNodes(HardwareSet, "HWID", false);
                            foreach (XmlNode hwidNode in hwidList)
                            {
                                string id = XmlValidator.GetValue(hwidNode, null, true, null);
                                if (!string.IsNullOrEmpty(id))
                                {
                                    // Dictionary.Add throws ArgumentException when the same HWID
                                    // text was already mapped by an earlier set.
                                    _HardwareIdToConfigIdMap.Add(id, sConfigId);
                                }
                            }

                        }
                        else
                        {
                            Log.Error("TargetConfigurationId '{0}' does not match any Configuration ID", sConfigId);
                        }
                    }
                }

                //child ('<HWID TargetConfigurationId=???>1234</HWID>')
                List<XmlNode> hwidNodeList = XmlValidator.GetChildNodes(HardwareDetectionNode, "HWID", false);
                foreach (XmlNode hwidNode in hwidNodeList)
                {
                    XmlValidator.SetValidAttributes(hwidNode, new string[] { "TargetConfigurationId" });
                    string sConfigId = XmlValidator.GetAttribute(hwidNode, "TargetConfigurationId", true, null);
                    string id = XmlValidator.GetValue(hwidNode, null, true, null);
                    // Unlike HardwareSet, a loose HWID with an empty or unknown target, or with
                    // empty text, is skipped with no log entry; an id text already in the map
                    // makes Add throw.
                    if (!string.IsNullOrEmpty(sConfigId) && !string.IsNullOrEmpty(id) && _ConfigurationSet.ContainsKey(sConfigId))
                    {
                        //this is okay, but not as readable, and may not make sense to an installer maintainer if they see HWID's that aren't inside a "HardwareSet"
                        _HardwareIdToConfigIdMap.Add(id, sConfigId);
                    }
                }
            }

            //Other settings for power users only
            XmlNode configNode = XmlValidator.GetChildNode(MyInstallerSettings, "EffectiveConfig", false);
            if (configNode != null)
            {
                EffectiveConfigurationId = XmlValidator.GetValue(configNode, null, true, "" );
            }

            XmlNode installDirNode = XmlValidator.GetChildNode(MyInstallerSettings, "EffectiveInstallDir", false);
            if (installDirNode != null)
            {
                EffectiveInstallDir = XmlValidator.GetValue(installDirNode, null, true, "" );
            }
        }

        public override void GenerateXmlDocToSave(System.Xml.XmlDocument saveDoc, System.Xml.XmlNode MyInstallerSettings)
        {
            // The map is written flattened, as one loose HWID element per key with the id in a
            // CDATA section; HardwareSet grouping from the input is not reproduced, and
            // ParseXmlNode reads the loose form back.
            if (_HardwareIdToConfigIdMap.Count > 0)
            {
                XmlElement HwUpgradeNode = saveDoc.CreateElement("HardwareDetection");
                XmlNode hwdeclNode = MyInstallerSettings.AppendChild(HwUpgradeNode);
                foreach (string id in _HardwareIdToConfigIdMap.Keys)
                {
                    // child ('<HWID TargetConfigurationId="???">1234</HWID>')
                    XmlElement HwidNode = saveDoc.CreateElement("HWID");
                    XmlCDataSection HwidData = saveDoc.CreateCDataSection(id);
                    HwidNode.SetAttribute("TargetConfigurationId", _HardwareIdToConfigIdMap[id]);
                    HwidNode.AppendChild(HwidData);
                    hwdeclNode.AppendChild(HwidNode);
                }
            }

            // Each configuration appends its own element under SetupConfigurations, in dictionary
            // order.
            if (_ConfigurationSet.Count > 0)
            {
                XmlElement ConfigurationsNode = saveDoc.CreateElement("SetupConfigurations");
                XmlNode ConfigurationsRoot = MyInstallerSettings.AppendChild(ConfigurationsNode);
                foreach (MyBundleConfiguration cfg in _ConfigurationSet.Values)
                {
                    cfg.GenerateXmlDocToSave(saveDoc, ConfigurationsRoot);
                }
            }
        }

        /// <summary>
        /// Returns false and keeps the existing entry when the id is already taken; unlike
        /// ParseXmlNode, nothing is logged.
        /// </summary>
        public bool AddConfiguration(MyBundleConfiguration upgradeConfig)
        {
            if (!_ConfigurationSet.Keys.Contains(upgradeConfig.Id))
            {
                _ConfigurationSet.Add(upgradeConfig.Id, upgradeConfig);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for unknown ids, including "default" before it has been declared or
        /// auto-created.
        /// </summary>
        public MyBundleConfiguration GetConfiguration(string configId)
        {
            if (_ConfigurationSet.ContainsKey(configId))
            {
                return _ConfigurationSet[configId];
            }
            return null;
        }

        /// <summary>
        /// Returns a new list in dictionary order, so callers may change the list itself, but its
        /// elements are the stored configuration objects.
        /// </summary>
        public List<MyBundleConfiguration> GetAllConfigurations()
        {
            List<MyBundleConfiguration> configList = new List<MyBundleConfiguration>();
            foreach (KeyValuePair<string, MyBundleConfiguration> kvp in _ConfigurationSet)
            {
                configList.Add(kvp.Value);
            }
            return configList;
        }
    }
}
