/*
 * Reads the MigrateLegacyFeature children of an UpgradeCompatibility node into a map from legacy
 * feature Id to the state that feature takes in this bundle.
 */
using System.Collections.Generic;
using System.Xml;
using Intel.My.Bootstrapper.UX.Models;

namespace Intel.My.Bootstrapper.UX
{
    public enum LegacyFeatureState
    {
        Unchanged,
        Selected,
        Unselected
    }

    /// <summary>
    /// How the features of an installed older bundle carry over to this one.
    /// </summary>
    public class UpgradeCompatibility
    {
        public UpgradeCompatibility(XmlNode UpgradeCompatibilityNode)
        {
            MigrateLegacyFeatures = new Dictionary<string, LegacyFeatureState>();
            foreach (XmlNode node in XmlValidator.GetChildNodes(UpgradeCompatibilityNode, "MigrateLegacyFeature", false))
            {
                string id = XmlValidator.GetAttribute(node, "Id", true, null);
                // An entry whose Id cannot be read is skipped.
                if (id == null)
                {
                    continue;
                }
                // Any State other than Selected or Unselected, including a missing one, maps to
                // Unchanged; a repeated Id keeps its last entry.
                switch (XmlValidator.GetAttribute(node, "State", false, null))
                {
                    case "Selected":
                        MigrateLegacyFeatures[id] = LegacyFeatureState.Selected;
                        break;
                    case "Unselected":
                        MigrateLegacyFeatures[id] = LegacyFeatureState.Unselected;
                        break;
                    default:
                        MigrateLegacyFeatures[id] = LegacyFeatureState.Unchanged;
                        break;
                }
            }
        }

        public Dictionary<string, LegacyFeatureState> MigrateLegacyFeatures { get; private set; }
    }
}
