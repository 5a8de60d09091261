/*
 * Builds a tree of user-selectable features from SelectableFeatureDef XML nodes. Each node's
 * attributes are checked against a fixed list and read into properties, and AddChildFeature links
 * a child under its parent by Id. The two lookups walk the tree below a feature, either by Id or
 * by the package and MSI feature a feature is bound to, and return the first hit or null.
 * SelectableFeatureSet flattens trees into one list, so selected and disabled state can be judged
 * across all of them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Intel.My.Bootstrapper.UX.Models;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// A feature the user can select, from a SelectableFeatureDef of the bundle definition, bound to
    /// a package or to some of its MSI features, with its child features.
    /// </summary>
    public class SelectableFeature
    {
        /// <summary>
        /// Children are keyed by Id, so a second child with the same Id makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, SelectableFeature> _children;

        public SelectableFeature(XmlNode SelectableFeatureDef)
        {
            _children = new Dictionary<string, SelectableFeature>();
            PackageFeatures = new List<string>();

            XmlValidator.SetValidAttributes(SelectableFeatureDef, new string[] { "Id", "Name", "Description", "Parent", "PackageId", "PackageFeatures", "Display", "Selected", "Condition" });
            Id = XmlValidator.GetAttribute(SelectableFeatureDef, "Id", true, null);
            Name = XmlValidator.GetAttribute(SelectableFeatureDef, "Name", false, null);
            Description = XmlValidator.GetAttribute(SelectableFeatureDef, "Description", false, null);
            ParentName = XmlValidator.GetAttribute(SelectableFeatureDef, "Parent", false, null);
            PackageId = XmlValidator.GetAttribute(SelectableFeatureDef, "PackageId", false, null);
            // The empty default gives a node without PackageFeatures an empty list, which is what
            // a lookup with a null featureId matches. Example: "a; b;;c" becomes a, b and c.
            string packageFeatures = XmlValidator.GetAttribute(SelectableFeatureDef, "PackageFeatures", false, "");
            foreach (string feature in packageFeatures.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                PackageFeatures.Add(feature.Trim());
            }
            // Display and Selected default to true when the attribute is absent, and Disabled
            // always starts false.
            Display = XmlValidator.GetBooleanAttribute(SelectableFeatureDef, "Display", false, true);
            Selected = XmlValidator.GetBooleanAttribute(SelectableFeatureDef, "Selected", false, true);
            Condition = XmlValidator.GetAttribute(SelectableFeatureDef, "Condition", false, null);
            Disabled = false;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string ParentName { get; private set; }

        public string PackageId { get; private set; }

        public List<string> PackageFeatures { get; private set; }

        public bool Display { get; set; }

        public bool Selected { get; set; }

        public string Condition { get; private set; }

        public bool Disabled { get; set; }

        public SelectableFeature Parent { get; private set; }

        public Dictionary<string, SelectableFeature> Children
        {
            get { return _children; }
        }

        public void AddChildFeature(SelectableFeature child)
        {
            child.Parent = this;
            _children.Add(child.Id, child);
        }

        /// <summary>
        /// Searches this feature's children first, then each child's subtree in order.
        /// </summary>
        public SelectableFeature GetSelectableFeatureById(string id)
        {
            // Only descendants are searched, never this feature itself. If an Id appears more than
            // once below, the first one met in dictionary order wins.
            if (_children.ContainsKey(id))
            {
                return _children[id];
            }
            foreach (SelectableFeature child in _children.Values)
            {
                SelectableFeature match = child.GetSelectableFeatureById(id);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        /// <summary>
        /// As MyBundleDefinition's: a null featureId matches a feature with no package features,
        /// and each child is tested before its own subtree.
        /// </summary>
        public SelectableFeature GetSelectableFeatureByPackageFeature(string packageId, string featureId)
        {
            foreach (SelectableFeature child in _children.Values)
            {
                if (child.PackageId == packageId)
                {
                    // Example: a child bound to package P with PackageFeatures F1 and F2 matches
                    // (P, F1) but not (P, null). A child that does not match is still searched
                    // below.
                    if ((featureId == null && child.PackageFeatures.Count == 0)
                        || (featureId != null && child.PackageFeatures.Contains(featureId)))
                    {
                        return child;
                    }
                }
                SelectableFeature match = child.GetSelectableFeatureByPackageFeature(packageId, featureId);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A flat set of selectable features with their descendants.
    /// </summary>
    public class SelectableFeatureSet
    {
        public SelectableFeatureSet()
        {
            SelectableFeatures = new List<SelectableFeature>();
        }

        public List<SelectableFeature> SelectableFeatures { get; private set; }

        /// <summary>
        /// True when any feature of the set is selected.
        /// </summary>
        public bool Selected
        {
            // An empty set counts as not selected.
            get { return SelectableFeatures.Exists(sf => sf.Selected); }
        }

        /// <summary>
        /// True when every feature of the set is disabled.
        /// </summary>
        public bool Disabled
        {
            // An empty set counts as disabled, because TrueForAll holds when there are no items.
            get { return SelectableFeatures.TrueForAll(sf => sf.Disabled); }
        }

        public void AddSelectableFeature(SelectableFeature sf)
        {
            // Features are added parent first, then descendants. Adding a feature and also one of
            // its descendants lists that descendant twice.
            SelectableFeatures.Add(sf);
            foreach (SelectableFeature child in sf.Children.Values)
            {
                AddSelectableFeature(child);
            }
        }
    }
}
