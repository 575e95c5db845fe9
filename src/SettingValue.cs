using BepInEx.Configuration;

namespace Architect
{
    // A mutable box around a value, shared by reference.
    internal class SettingValue<T>
    {
        /// <summary>
        /// A plain field, so it can also be passed with ref.
        /// </summary>
        public T Value;
        public SettingValue(T v) { Value = v; }
    }
}
