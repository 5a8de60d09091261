using System.Collections.Generic;

namespace Intel.My.Bootstrapper.UX.Models
{
    /// <summary>
    /// The configured or chosen Display and Selected state of one selectable feature.
    /// </summary>
    public class SelectableFeatureStateSetting
    {
        public SelectableFeatureStateSetting(string id, bool display, bool selected)
        {
            Id = id;
            Display = display;
            Selected = selected;
        }

        public string Id { get; private set; }

        public bool Display { get; private set; }

        public bool Selected { get; set; }
    }

    /// <summary>
    /// A node of the feature tree shown to the user.
    /// </summary>
    public class SelectableFeatureStateSettingNode
    {
        public SelectableFeatureStateSettingNode(string name, string description, SelectableFeatureStateSetting setting)
        {
            Name = name;
            Description = description;
            Setting = setting;
            Children = new Dictionary<string, SelectableFeatureStateSettingNode>();
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public SelectableFeatureStateSetting Setting { get; private set; }

        public SelectableFeatureStateSettingNode Parent { get; set; }

        public Dictionary<string, SelectableFeatureStateSettingNode> Children { get; private set; }
    }
}
