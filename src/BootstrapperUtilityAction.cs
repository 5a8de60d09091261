using System.Xml;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// One action of the utility plan, run by the elevated helper. Its XML element is named after
    /// its TypeId and its values are the element's attributes.
    /// </summary>
    public abstract class BootstrapperUtilityAction
    {
        public string TypeId
        {
            get { return GetType().Name; }
        }

        public string Name { get; set; }

        public string ExecuteBefore { get; set; }

        public string ExecuteAfter { get; set; }

        public virtual void LoadXml(XmlNode node)
        {
            Name = GetAttribute(node, "Name");
            ExecuteBefore = GetAttribute(node, "ExecuteBefore");
            ExecuteAfter = GetAttribute(node, "ExecuteAfter");
        }

        /// <summary>
        /// Appends the action's element to parent; overrides add their attributes to it afterwards.
        /// </summary>
        public virtual void SaveXml(XmlDocument doc, XmlNode parent)
        {
            XmlElement element = doc.CreateElement(TypeId);
            SetAttribute(element, "Name", Name);
            SetAttribute(element, "ExecuteBefore", ExecuteBefore);
            SetAttribute(element, "ExecuteAfter", ExecuteAfter);
            parent.AppendChild(element);
        }

        public virtual void Install()
        {
        }

        public virtual void Uninstall()
        {
        }

        public virtual void Repair()
        {
        }

        protected static string GetAttribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute != null ? attribute.Value : null;
        }

        protected static void SetAttribute(XmlNode element, string name, string value)
        {
            if (value != null)
            {
                ((XmlElement)element).SetAttribute(name, value);
            }
        }
    }
}
