/*
 * Holds one package's id, display name, description, repair and uninstall flags, and a key/value
 * property table, loaded from a Package XML element and written back in the same shape. Properties
 * travel as a single "key=value;" string: AddPropertyString parses one into the table and
 * PropertyString builds one from it. Inherit merges another instance's properties in, with the
 * other instance's values replacing matching keys.
 */
using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

namespace Intel.My.Bootstrapper.UX.Models
{
    public class PackageParams : XmlConfiguredObject
    {
        private string _packageid;
        private string _name;
        private string _desc;
        private bool _enableRepair;
        private bool _enableUninstall;

        public PackageParams()
        {
            _packageid = "";
            _enableRepair = true;
            _enableUninstall = true;
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// The flags come from the arguments and the property string is parsed as in
        /// AddPropertyString; Name and Description stay null.
        /// </summary>
        public PackageParams(string sId, string sProperties, bool bRepairable, bool bUninstallable)
        {
            _packageid = sId;
            _enableRepair = bRepairable;
            _enableUninstall = bUninstallable;
            Properties = new Dictionary<string, string>();
            AddPropertyString(sProperties);
        }

        /// <summary>
        /// Copy construtor
        /// </summary>
        public PackageParams(PackageParams src)
        {
            // The copy gets its own property dictionary, so later SetProperty, AddPropertyString
            // or Inherit calls on either instance don't affect the other.
            _packageid = src._packageid;
            _name = src._name;
            _desc = src._desc;
            _enableRepair = src._enableRepair;
            _enableUninstall = src._enableUninstall;
            Properties = new Dictionary<string, string>(src.Properties);
        }

        public PackageParams(XmlNode PackageNode)
        {
            _packageid = null;
            _name = null;
            _desc = null;
            _enableRepair = true;
            _enableUninstall = true;
            ParseXmlNode(PackageNode);
        }

        public Dictionary<string, string> Properties { get; private set; }

        /// <summary>
        /// Each pair is written as key=value followed by ';', in dictionary order and also after
        /// the last pair: {A=1, B=2} gives "A=1;B=2;", and an empty table gives "". Keys or values
        /// that contain ';' or '=' don't survive a round trip through AddPropertyString.
        /// </summary>
        public string PropertyString
        {
            get
            {
                string properties = "";
                string split = ";";
                foreach (KeyValuePair<string, string> pair in Properties)
                {
                    properties += pair.Key + "=" + pair.Value + split;
                }
                return properties;
            }
        }

        /// <summary>
        /// The id is settable, but MyBundleDefinition keys its package table by the id at load
        /// time, so changing it later doesn't rekey that table.
        /// </summary>
        public string PackageId
        {
            get { return _packageid; }
            set { _packageid = value; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return _desc; }
        }

        public bool EnableRepair
        {
            get { return _enableRepair; }
        }

        public bool EnableUninstall
        {
            get { return _enableUninstall; }
        }

        public void Inherit(PackageParams srcParams)
        {
            // Entries from srcParams are copied into this table, replacing values for keys already
            // present, and keys only this instance has are kept; e.g. {A=1,B=2} inheriting
            // {B=9,C=3} becomes {A=1,B=9,C=3}.
            foreach (string key in srcParams.Properties.Keys)
            {
                if (!Properties.ContainsKey(key))
                {
                    Properties.Add(key, srcParams.Properties[key]);
                }
                else
                {
                    Properties[key] = srcParams.Properties[key];
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty string, for a missing key.
        /// </summary>
        public string GetProperty(string propName)
        {
            if (Properties.ContainsKey(propName))
            {
                return Properties[propName];
            }

            return null;
        }

        public void SetProperty(string propName, string propValue)
        {
            if (Properties.ContainsKey(propName))
            {
                Properties[propName] = propValue;
            }
            else
            {
                Properties.Add(propName, propValue);
            }
        }

        /// <summary>
        /// Splits on ';' and then on '='; only pieces with exactly one '=' are kept, and a later
        /// piece overwrites an earlier one with the same key. Trim applies to the whole string
        /// only, so "A=1; B=2;C;D=x=y;" yields A=1 and " B"=2 (key with a leading space), while C,
        /// D=x=y and the empty last piece are dropped.
        /// </summary>
        public void AddPropertyString(string properties)
        {
            if (string.IsNullOrEmpty(properties))
            {
                return;
            }
            properties = properties.Trim();
            foreach (string kvpart in properties.Split(';'))
            {
                string[] pair = kvpart.Split('=');
                if (2 == pair.Count())
                {
                    if (Properties.ContainsKey(pair[0]))
                    {
                        Properties[pair[0]] = pair[1];
                    }
                    else
                    {
                        Properties.Add(pair[0], pair[1]);
                    }
                }
            }
        }

        protected override void ParseXmlNode(XmlNode PackageNode)
        {
            XmlValidator.SetValidAttributes(PackageNode, new string[] { "Id", "Name", "Description", "EnableRepair", "EnableUninstall" });
            XmlValidator.SetValidChildNodes(PackageNode, new string[] { "Properties" });
            _packageid = XmlValidator.GetAttribute(PackageNode, "Id", true, "");
            _name = XmlValidator.GetAttribute(PackageNode, "Name", false, null);
            _desc = XmlValidator.GetAttribute(PackageNode, "Description", false, null);
            _enableRepair = XmlValidator.GetBooleanAttribute(PackageNode, "EnableRepair", false, true);
            _enableUninstall = XmlValidator.GetBooleanAttribute(PackageNode, "EnableUninstall", false, true);

            // The table is recreated here, so every property comes from the Properties elements;
            // several such elements are merged in order, with later keys winning.
            Properties = new Dictionary<string, string>();
            List<XmlNode> propertyNodes = XmlValidator.GetChildNodes(PackageNode, "Properties", false);
            foreach(XmlNode prop in propertyNodes)
            {
                //should just be one of this
                AddPropertyString(XmlValidator.GetValue(prop, null, false, ""));
            }
        }

        public override void GenerateXmlDocToSave(System.Xml.XmlDocument saveDoc, System.Xml.XmlNode packageParametersNode)
        {
            // Id, Name and Description are left out when null or empty, while both flags are
            // always written as "True" or "False", and a Properties element is always added, empty
            // when there are no properties.
            XmlElement PackageNode = saveDoc.CreateElement("Package");
            if (!string.IsNullOrEmpty(_packageid))
            {
                PackageNode.SetAttribute("Id", _packageid);
            }
            if (!string.IsNullOrEmpty(_name))
            {
                PackageNode.SetAttribute("Name", _name);
            }
            if (!string.IsNullOrEmpty(_desc))
            {
                PackageNode.SetAttribute("Description", _desc);
            }
            if (_enableRepair)
            {
                PackageNode.SetAttribute("EnableRepair", "True");
            }
            else
            {
                PackageNode.SetAttribute("EnableRepair", "False");
            }
            if (_enableUninstall)
            {
                PackageNode.SetAttribute("EnableUninstall", "True");
            }
            else
            {
                PackageNode.SetAttribute("EnableUninstall", "False");
            }
            XmlElement PropertiesPlaceholder = saveDoc.CreateElement("Properties");
            PropertiesPlaceholder.InnerText = PropertyString;
            PackageNode.AppendChild(PropertiesPlaceholder);
            packageParametersNode.AppendChild(PackageNode);
        }
    }
}
