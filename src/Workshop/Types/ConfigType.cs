using System;
using Architect.Workshop.Config;
using Architect.Workshop.Items;
using Architect.Workshop.Types;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Architect.Workshop.Types
{
    /// <summary>
    /// A configuration value type for <see cref="WorkshopItem">workshop items</see>.
    /// </summary>
    public abstract class ConfigType
    {
        /// <summary>
        /// A human-readable name. Used as a label for the configuration input.
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// A unique ID. Not shown to the player.
        /// Its main purpose is to identify this type when another user (possibly running a slightly differently modified version of <see cref="Architect" />)
        /// runs one of their levels in your game.
        /// </summary>
        public readonly string Id;

        /// <summary>
        /// A value measuring how close to the top of the config menu configurable values of this type should be based by default.
        /// The built-in setting types have a value between 0 (most priority) and 100 (least priority).
        /// If two types have the same priority, their sort order is undefined.
        /// </summary>
        public int Priority;

        /// <summary>
        /// Returns an instance of this type from serialized data (sourced from <see cref="ConfigValue.SerializeValue" />.
        /// </summary>
        public abstract ConfigValue Deserialize(string data);

        /// <summary>
        /// Either gets the default value, or null to opt out of having a default value.
        /// If there is no value, the item will require the user to pick one if no value was already serialized.
        /// </summary>
        [CanBeNull]
        public abstract ConfigValue GetDefaultValue();

        /// <summary>
        /// Creates the input for this configuration value type on <paramref name="parent" />, typically a deactivated empty GameObject.
        /// The current value is passed through <paramref name="currentVal" />, which may be null if no value is serialized or the item is unrecognized.
        /// <para />
        /// The input is commonly composed of two parts: a static label and the actual input. The label text is <see cref="Name" />.
        /// <para />
        /// While modifying any part of the <paramref name="parent" /> is allowed, at minimum, the returned object must have an input component that captures the mouse with a
        /// <see cref="Collider2D" />, and the input component must at the very least notify <paramref name="apply" /> that there is a value waiting.
        /// See the <see cref="ConfigElement" /> class fields for more details, but generally it will occur when a valid change is performed,
        /// or when the player exits the component with data in it.
        /// </summary>
        public abstract ConfigElement CreateInput(GameObject parent, Button apply, Vector3 pos, [CanBeNull] string currentVal);

        /// <summary>
        /// Runs the main <paramref name="value" /> change action for <paramref name="item" />.
        /// <para />
        /// This will always be called on an <paramref name="item" /> matching this <see cref="ConfigType" /> and a <paramref name="value" /> being of this same type, either
        /// because that is what the player configured, or because it is the <see cref="GetDefaultValue" /> return value.
        /// </summary>
        internal abstract void RunAction(WorkshopItem item, ConfigValue value);

        /// <summary>
        /// Only Name and Id are set here. Priority keeps its default of 0 unless a subclass assigns
        /// it, which ranks the type with the highest built-in priority at the top of the config
        /// menu.
        /// </summary>
        protected ConfigType(string name, string id)
        {
            // Name is readonly, so the label shown above the input is fixed for the type's
            // lifetime and cannot be renamed after construction.
            Name = name;
            // Id is also readonly and is what identifies the type in another player's saved
            // levels. Nothing here checks that it is unique or non-null, so callers must supply a
            // distinct Id. Changing it breaks recognition of values saved under the old Id.
            Id = id;
        }
    }
}
