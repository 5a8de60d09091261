/*
 * Helpers that settings parsers call on each node. The SetValid methods only log unknown items and
 * never reject them. The Get methods match names exactly and case-sensitively and fall back to the
 * caller's default, logging an error only for a mandatory item. A missing or malformed item gives
 * a default instead of an exception, so parsing continues and the log records the problems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Intel.My.Bootstrapper.UX.Models
{
    /// <summary>
    /// Reads elements, attributes and values of a settings node. An unexpected item is logged as a
    /// warning; a missing mandatory one is logged as an error and gives the default.
    /// </summary>
    static class XmlValidator
    {
        public static void SetValidChildNodes(XmlNode node, string[] names)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                // Text, comment and whitespace children are not checked; the names comparison is
                // case-sensitive.
                if (child.NodeType == XmlNodeType.Element && !names.Contains(child.Name))
                {
                    Log.Warning("Unexpected element '{0}' in '{1}'", child.Name, node.Name);
                }
            }
        }

        public static void SetValidAttributes(XmlNode node, string[] names)
        {
            // Non-element nodes such as text have null Attributes.
            if (node.Attributes == null)
            {
                return;
            }
            foreach (XmlAttribute attribute in node.Attributes)
            {
                if (!names.Contains(attribute.Name))
                {
                    Log.Warning("Unexpected attribute '{0}' in '{1}'", attribute.Name, node.Name);
                }
            }
        }

        public static XmlNode GetChildNode(XmlNode node, string name, bool mandatory)
        {
            List<XmlNode> children = GetChildNodes(node, name, mandatory);
            // Extra elements with the same name are ignored without a warning.
            return children.Count > 0 ? children[0] : null;
        }

        public static List<XmlNode> GetChildNodes(XmlNode node, string name, bool mandatory)
        {
            List<XmlNode> children = new List<XmlNode>();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name == name)
                {
                    children.Add(child);
                }
            }
            // Returns an empty list, never null, when nothing matches.
            if (children.Count == 0 && mandatory)
            {
                Log.Error("Mandatory element '{0}' is missing in '{1}'", name, node.Name);
            }
            return children;
        }

        public static string GetAttribute(XmlNode node, string name, bool mandatory, string defaultValue)
        {
            // An attribute that is present but empty returns "", not the default, unlike GetValue.
            XmlAttribute attribute = node.Attributes != null ? node.Attributes[name] : null;
            if (attribute == null)
            {
                if (mandatory)
                {
                    Log.Error("Mandatory attribute '{0}' is missing in '{1}'", name, node.Name);
                }
                return defaultValue;
            }
            return attribute.Value;
        }

        /// <summary>
        /// A value that is not True or False (in any case) is logged as an error and gives the
        /// default.
        /// </summary>
        public static bool GetBooleanAttribute(XmlNode node, string name, bool mandatory, bool defaultValue)
        {
            // Passing mandatory through means a missing attribute is logged once, there.
            string value = GetAttribute(node, name, mandatory, null);
            bool result;
            if (value == null)
            {
                return defaultValue;
            }
            // bool.TryParse accepts true and false in any letter case; values such as 1 or yes
            // fail.
            if (!bool.TryParse(value, out result))
            {
                Log.Error("Attribute '{0}' in '{1}' is not a boolean: {2}", name, node.Name, value);
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// The inner text of the named child, or of the node itself when childName is null.
        /// </summary>
        public static string GetValue(XmlNode node, string childName, bool mandatory, string defaultValue)
        {
            // A missing child is logged by GetChildNode when mandatory, and the default is
            // returned.
            XmlNode target = childName == null ? node : GetChildNode(node, childName, mandatory);
            if (target == null)
            {
                return defaultValue;
            }
            // InnerText joins all descendant text; empty text counts as missing here, unlike in
            // GetAttribute.
            if (string.IsNullOrEmpty(target.InnerText))
            {
                if (mandatory)
                {
                    Log.Error("Mandatory value of '{0}' is missing", target.Name);
                }
                return defaultValue;
            }
            return target.InnerText;
        }
    }
}
