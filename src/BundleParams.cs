/*
 * Turns the children of a bundle-parameters XML node into three settings: product name, whether to
 * show save settings, and a version cutoff. LoadXmlNode first collects key/value pairs from either
 * BundleParam wrapper elements or plain elements. _AssignKeyValuePairsToMembers then copies the
 * recognised keys into fields. Anything absent keeps its _InitMembers default.
 */
namespace Intel.My.Bootstrapper.UX
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;


    /// <summary>
    /// Parameters sent by Burn to the bundle at startup
    /// </summary>
    class BundleParams
    {
        private string _productName;
        private bool _showSaveSettings;
        private Version _preBundleVersionCutoff;

        public BundleParams()
        {
            _InitMembers();
        }

        public BundleParams(XmlNode BundleParamsNode)
        {
            _InitMembers();

            LoadXmlNode(BundleParamsNode);
        }

        /// <summary>
        /// A null node returns at once and keeps the current values. Calling this again overwrites
        /// only the keys the new node supplies.
        /// </summary>
        public void LoadXmlNode(XmlNode BundleParamsNode)
        {
            if (BundleParamsNode == null)
            {
                return;
            }

            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();

            foreach (XmlNode node in BundleParamsNode.ChildNodes)
            {
                string key = null;
                string value = null;

                // Special 'BundleParam' wrapper node, extract the key and value pair from the wrapper
                if (String.Compare("BundleParam", node.Name, true) == 0)
                {
                    // Either an id or a key attribute names the entry, and if both appear, the one
                    // later in attribute order wins. Attribute names are compared lowercased.
                    foreach (XmlAttribute attribute in node.Attributes)
                    {
                        if (attribute.Name.ToLower().Equals("id") || attribute.Name.ToLower().Equals("key"))
                            key = attribute.Value;
                        if (attribute.Name.ToLower().Equals("value"))
                            value = attribute.Value;
                    }

                }
                // Not wrapped in a 'BundleParam' node, so flip and use the element name as a key and use the inner text as a value
                else
                {
                    // For example, <ProductName>Tool</ProductName> yields the key ProductName and
                    // the value Tool.
                    key = node.Name;
                    value = node.InnerText;
                }

                // A wrapper missing its key or its value contributes nothing. A repeated key keeps
                // the last value.
                if (key != null && value != null)
                {
                    if (keyValuePairs.Keys.Contains(key))
                        keyValuePairs[key] = value;
                    else
                        keyValuePairs.Add(key, value);
                }
            }

            // Assign key and value pairs to specific members
            _AssignKeyValuePairsToMembers(keyValuePairs);
        }

        private void _AssignKeyValuePairsToMembers(Dictionary<string, string> keyValuePairs)
        {
            foreach (string key in keyValuePairs.Keys)
            {
                string value = keyValuePairs[key];

                // Keys match case-insensitively, and unknown keys are ignored.
                switch (key.ToLower())
                {
                    case "productname":
                        _productName = value;
                        break;
                    case "showsavesettings":
                        // bool.Parse accepts only true or false, in any letter case, and throws
                        // FormatException otherwise.
                        _showSaveSettings = bool.Parse(value);
                        break;
                    case "prebundleversioncutoff":
                        // Version needs two to four dot-separated numbers, such as 1.2.3, and
                        // anything else throws.
                        _preBundleVersionCutoff = new Version(value);
                        break;
                    default:
                        break;
                }
            }
        }

        private void _InitMembers()
        {
			_productName = null;
			_showSaveSettings = true;
			_preBundleVersionCutoff = new Version("0.0.0.0");
        }

		public bool ShowSaveSettings
		{
			get { return _showSaveSettings; }
		}
		
		public string ProductName
		{
			get { return _productName; }
		}

        public Version PreBundleVersionCutoff
        {
            get { return _preBundleVersionCutoff; }
        }
    }

}
