/*
 * Keeps named sequences of setup utility actions, reads them from and writes them to XML rooted at
 * BootstrapperUtilitySettings, and runs a whole sequence on request. The constructor fixes which
 * XML element names map to which action classes, and LoadXml uses that map to rebuild the sequence
 * table. PlanAction adds actions in code instead. SaveXmlFile writes the table back, with each
 * action serializing itself under its Sequence element. Install, Uninstall and Repair walk one
 * sequence's list in stored order and call the matching method on each action.
 */
namespace Intel.My.Bootstrapper.UX
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.IO;

    public class BootstrapperUtilityActionPlan
    {
        /// <summary>
        /// Maps each action's TypeId, which is also the XML element name LoadXml looks for, to the
        /// class to instantiate.
        /// </summary>
        private Dictionary<string, Type> _actionTypeMap;
        /// <summary>
        /// Maps a sequence name to its actions in the order they were loaded or planned, and that
        /// list order is the run order.
        /// </summary>
        private Dictionary<string, List<BootstrapperUtilityAction>> _sequenceTable;

        /// <summary>
        /// Builds one throwaway instance of each known action type only to read its TypeId.
        /// Dictionary.Add throws ArgumentException if two types report the same TypeId, so a new
        /// action type needs a distinct one.
        /// </summary>
        public BootstrapperUtilityActionPlan()
        {
            BSUtilityCacheSettingsFile cacheSettingsFileAction = new BSUtilityCacheSettingsFile();
            BSUtilityPublishTorritixSettings publishTorritixSettingsAction = new BSUtilityPublishTorritixSettings();
            BSUtilityPublishARPSettings publishARPSettingsAction = new BSUtilityPublishARPSettings();

            BSUtilityRemoveRelatedOrphan removedOrphanAction = new BSUtilityRemoveRelatedOrphan();

            BSUtility1560UpgradeCleanup oemCleanupAction = new BSUtility1560UpgradeCleanup();

            BSUtilityWindowsUpdateCleanup windowsUpdateCleanupAction = new BSUtilityWindowsUpdateCleanup();
            BSUtilityPublishDellSettings publishDellSettingsAction = new BSUtilityPublishDellSettings();

            _actionTypeMap = new Dictionary<string, Type>();
            _actionTypeMap.Add(cacheSettingsFileAction.TypeId, cacheSettingsFileAction.GetType());
            _actionTypeMap.Add(publishTorritixSettingsAction.TypeId, publishTorritixSettingsAction.GetType());
            _actionTypeMap.Add(publishARPSettingsAction.TypeId, publishARPSettingsAction.GetType());
            _actionTypeMap.Add(removedOrphanAction.TypeId, removedOrphanAction.GetType());
            _actionTypeMap.Add(oemCleanupAction.TypeId, oemCleanupAction.GetType());
            _actionTypeMap.Add(windowsUpdateCleanupAction.TypeId, windowsUpdateCleanupAction.GetType());
            _actionTypeMap.Add(publishDellSettingsAction.TypeId, publishDellSettingsAction.GetType());

            _sequenceTable = new Dictionary<string, List<BootstrapperUtilityAction>>();
        }

        /// <summary>
        /// Returns the live dictionary, so a caller's changes alter what Install, Uninstall, Repair
        /// and SaveXmlFile see.
        /// </summary>
        public Dictionary<string, List<BootstrapperUtilityAction>> SequenceTable
        {
            get
            {
                return _sequenceTable;
            }
        }

        /// <summary>
        /// Reads the whole file as text and hands it to LoadXml, so the same rules apply.
        /// </summary>
        public void LoadXmlFile(string Path)
        {
            StreamReader stream = new StreamReader(Path);
            string xmlstr = stream.ReadToEnd();
            stream.Close();

            this.LoadXml(xmlstr);
        }
        public void LoadXml(string xmlStr)
        {
            // Clearing first means each load replaces every sequence instead of merging. If
            // parsing then fails, the table is left empty or partly filled.
            _sequenceTable.Clear();

            XmlDocument document = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched during parsing.
            document.XmlResolver = null;
            document.LoadXml(xmlStr);

            XmlNode rootNode = document.SelectSingleNode("/BootstrapperUtilitySettings");
            // A document without this root loads nothing and leaves the table empty.
            if (rootNode != null)
            {
                foreach (XmlNode node in rootNode.ChildNodes)
                {
                    if ("Sequence" == node.Name)
                    {
                        // A Sequence element without a Name attribute throws
                        // NullReferenceException here.
                        string sequence = node.Attributes["Name"].Value;

                        List<BootstrapperUtilityAction> actions = new List<BootstrapperUtilityAction>();
                        foreach (XmlNode actionNode in node.ChildNodes)
                        {
                            // Element names are matched exactly against the TypeId keys. Unknown
                            // elements and comment nodes are skipped silently.
                            if (_actionTypeMap.ContainsKey(actionNode.Name))
                            {
                                // Construct action of appropriate type and load XML data
                                BootstrapperUtilityAction action = (BootstrapperUtilityAction)Activator.CreateInstance(_actionTypeMap[actionNode.Name]);
                                action.LoadXml(actionNode);
                                actions.Add(action);
                            }
                        }
                        // Dictionary.Add throws if two Sequence elements share a Name, which stops
                        // the load after the earlier sequences were added.
                        _sequenceTable.Add(sequence, actions);
                    }

                }
            }
        }


        public void SaveXmlFile(string filename)
        {
            XmlDocument document = new XmlDocument();
            XmlElement rootNode = document.CreateElement("BootstrapperUtilitySettings");
            XmlNode xmlnode = document.AppendChild(rootNode);

            // Sequences are written in dictionary enumeration order. Within a sequence, actions
            // keep list order, which LoadXml restores.
            foreach (string sequence in _sequenceTable.Keys)
            {
                XmlElement seqNode = document.CreateElement("Sequence");
                seqNode.SetAttribute("Name", sequence);
                XmlNode x = xmlnode.AppendChild(seqNode);
                
                foreach (BootstrapperUtilityAction action in _sequenceTable[sequence])
                {
                    action.SaveXml(document, x);
                }
            }
            document.Save(filename);
        }
        
        /// <summary>
        /// Creates the sequence on first use and appends the action to its end. A null
        /// executeBefore or executeAfter leaves the action's existing value. Nothing in this class
        /// reorders by these values, so run order is the order of PlanAction calls.
        /// </summary>
        public void PlanAction(BootstrapperUtilityAction action, string sequence, string executeBefore, string executeAfter)
        {
            if (!_sequenceTable.ContainsKey(sequence))
            {
                _sequenceTable.Add(sequence, new List<BootstrapperUtilityAction>());
            }

            if (executeBefore != null)
            {
                action.ExecuteBefore = executeBefore;
            }

            if (executeAfter != null)
            {
                action.ExecuteAfter = executeAfter;
            }

            List<BootstrapperUtilityAction> actionList = _sequenceTable[sequence];
            actionList.Add(action);
        }

        /// <summary>
        /// An unknown sequence name does nothing. An exception from one action propagates and skips
        /// the rest.
        /// </summary>
        public void Install(string sequenceName)
        {
            if (_sequenceTable.ContainsKey(sequenceName))
            {
                foreach (BootstrapperUtilityAction action in _sequenceTable[sequenceName])
                {
                    action.Install();
                }
            }
        }

        /// <summary>
        /// Runs in the same forward order as Install, not reversed, and an unknown name does
        /// nothing.
        /// </summary>
        public void Uninstall(string sequenceName)
        {
            if (_sequenceTable.ContainsKey(sequenceName))
            {
                foreach (BootstrapperUtilityAction action in _sequenceTable[sequenceName])
                {
                    action.Uninstall();
                }
            }
        }

        public void Repair(string sequenceName)
        {
            if (_sequenceTable.ContainsKey(sequenceName))
            {
                foreach (BootstrapperUtilityAction action in _sequenceTable[sequenceName])
                {
                    action.Repair();
                }
            }
        }
    }
}
