using System.Xml.Serialization;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// Variable to set to a value, optionally under a condition
    /// </summary>
    public class ConditionalVariable {
        /// <summary>
        /// Variable to set
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Value to set
        /// </summary>
        public string Value { get; private set; }
        /// <summary>
        /// Conditional for setting
        /// </summary>
        public string Condition { get; private set; }

        /// <summary>
        /// A null condition means the variable is set unconditionally.
        /// </summary>
        public ConditionalVariable(string id, string value, string condition = null)
        {
            this.Id = id;
            this.Value = value;
            this.Condition = condition;
        }
    }
}
