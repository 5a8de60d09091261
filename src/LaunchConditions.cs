/*
 * Holds requirements read from XML: a supported OS version range, a minimum battery level and
 * whether elevated rights are required, each with an optional failure message. The XML constructor
 * reads them from child elements of the given node, and otherwise all start unset. Only the
 * battery test is evaluated here. The OS range stays as raw strings for callers to compare.
 */
namespace Intel.My.Bootstrapper.UX
{
	using System;
	using System.Xml;

    public class LaunchConditions
    {
        /// <summary>
        /// Zero, the default, turns the battery check off.
        /// </summary>
        private int _minBatteryLevel;
        private string _failBatteryMsg;
        private string _minOSVer;
        private string _maxOSVer;
        private string _failOSMsg;
        private string _requirePrivilegedMsg;

        /// <summary>
        /// A null message or version means that condition is not configured.
        /// </summary>
        private void _InitMembers()
        {
            _minBatteryLevel = 0;
            _failBatteryMsg = null;
            _minOSVer = null;
            _maxOSVer = null;
            _failOSMsg = null;
            RequirePrivileged = false;
            _requirePrivilegedMsg = null;
        }

        public LaunchConditions()
        {
            _InitMembers();
        }

        /// <summary>
        /// SupportOs, MinBatteryLevel and their attribute names are matched case-sensitively, while
        /// RequirePrivileged and its Message attribute match in any case. Unrecognised children are
        /// ignored. A later element of the same kind overwrites earlier values.
        /// </summary>
        public LaunchConditions(XmlNode LaunchConditionsNode)
        {
            _InitMembers();

            foreach (XmlNode childNode in LaunchConditionsNode.ChildNodes)
            {
                if (String.Compare("SupportOs", childNode.Name) == 0)
                {
                    foreach (XmlAttribute attribute in childNode.Attributes)
                    {
                        if (String.Compare(attribute.Name, "minVersion") == 0)
                        {
                            // Empty attribute values are skipped, so the field stays null instead
                            // of becoming an empty string.
                            if (attribute.Value.Length > 0)
                                _minOSVer = attribute.Value;
                        }
                        else if (String.Compare(attribute.Name, "maxVersion") == 0)
                        {
                            if (attribute.Value.Length > 0)
                                _maxOSVer = attribute.Value;
                        }
                        else if (String.Compare(attribute.Name, "Message") == 0)
                        {
                            if (attribute.Value.Length > 0)
                                _failOSMsg = attribute.Value;
                        }
                    }
                }

                if (String.Compare("MinBatteryLevel", childNode.Name) == 0)
                {
                    // Int32.Parse throws FormatException if the element text is not an integer,
                    // which aborts construction.
                    _minBatteryLevel = Int32.Parse(childNode.InnerText);

                    foreach (XmlAttribute nodeAttribute in childNode.Attributes)
                    {
                        if (String.Compare(nodeAttribute.Name, "Message") == 0)
                        {
                            if (nodeAttribute.Value.Length > 0)
                                _failBatteryMsg = nodeAttribute.Value;
                        }
                    }
                }
                if (String.Compare("RequirePrivileged", childNode.Name, true) == 0)
                {
                    // The element's presence alone sets the requirement, and its content is not
                    // read.
                    RequirePrivileged = true;
                    foreach (XmlAttribute nodeAttribute in childNode.Attributes)
                    {
                        if (String.Compare(nodeAttribute.Name, "Message", true) == 0)
                        {
                            if (nodeAttribute.Value.Length > 0)
                                _requirePrivilegedMsg = nodeAttribute.Value;
                        }
                    }
                }
            }
        }

        public int MinBatteryLevel
        {
            get
            {
                return _minBatteryLevel;
            }
            // This is the only writable condition, so callers can override the loaded minimum.
            set
            {
                _minBatteryLevel = value;
            }
        }

        public string MinBatteryLevelErrorMessage
        {
            get
            {
                return _failBatteryMsg;
            }
        }

        public string UnsupportedOSErrorMessage
        {
            get
            {
                return _failOSMsg;
            }
        }

        public string MinOSVersion
        {
            get
            {
                return _minOSVer;
            }
        }

        public string MaxOSVersion
        {
            get
            {
                return _maxOSVer;
            }
        }

        public bool RequirePrivileged
        {
            get;
            private set;
        }

        public string RequirePrivilegedErrorMessage
        {
            get
            {
                return _requirePrivilegedMsg;
            }
        }

        /// <summary>
        /// Returns false only when a positive minimum is set and the level is at or below it. With
        /// a minimum of 20, a level of 20 fails and 21 passes. With a minimum of 0, every level
        /// passes.
        /// </summary>
        public bool IsSufficientBattery(int batteryLevel)
        {
            if (_minBatteryLevel > 0 && batteryLevel <= _minBatteryLevel)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
