using System.Globalization;
using Architect.Storage;
using Architect.Workshop.Config;
using Architect.Workshop.Items;

namespace Architect.Workshop.Types
{
    /// <summary>
    /// A configuration value of some <see cref="IntConfigType{T}" /> type.
    /// </summary>
    public class IntConfigValue<T> : ConfigValue<IntConfigType<T>> where T : WorkshopItem
    {
        /// <summary>
        /// Not readonly, but nothing shown here writes it after construction.
        /// </summary>
        private int value;

        public IntConfigValue(IntConfigType<T> type, int value) : base(type) => this.value = value;

        /// <summary>
        /// Accesses the value.
        /// </summary>
        public int GetValue() => this.value;

        /// <summary>
        /// Invariant culture keeps the saved text the same on every machine, so a level saved under
        /// one locale parses back under another. For example, -1500 is written as "-1500", with no
        /// group separators or locale-specific minus sign.
        /// </summary>
        public override string SerializeValue() => this.value.ToString(CultureInfo.InvariantCulture);
    }
}
