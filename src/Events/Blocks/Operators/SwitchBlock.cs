/*
 * Acts as a switch operator: it reads its Value variable as text and fires OnTrigger on each
 * enabled child whose Value string equals it, while the other inputs enable or disable every child
 * at once. Each child can also be toggled through its own Enable and Disable inputs, and Reset
 * re-enables it.
 */
using System.Collections.Generic;
using System.Linq;

using Architect.Graph;

namespace Architect.Events.Blocks.Operators;

/// <summary>
/// Equivalent to the standard operator Switch.
/// <para/>Contains <see cref="TriggerBlock"/>.
/// </summary>
public class SwitchBlock : CollectionBlock<SwitchBlock.TriggerBlock>
{
    protected override string Name => "Switch";

    protected override IEnumerable<string> Inputs => C("Trigger", "DisableAll", "EnableAll");
    protected override IEnumerable<(string name, string type)> InputVars => C(("Value", "Any"));
    protected override string ChildName => "Switch Trigger";
    protected override bool NeedsGap => false;

    protected override void Trigger(string trigger)
    {
        switch (trigger)
        {
            case "Trigger":
                // A null variable becomes an empty string, so it matches children whose Value is
                // still the default empty string.
                string inp = GetVariable<object?>("Value")?.ToString() ?? "";
                // ToArray collects the matches before any OnTrigger fires, so changes made by
                // handlers don't affect which children fire this time.
                foreach (var targetBlock in Children.Children.Where(b => b.Enabled && b.Value == inp).ToArray())
                {
                    targetBlock.Event("OnTrigger");
                }
                break;

            case "DisableAll":
                foreach (var block in Children.Children) block.Enabled = false;
                break;

            case "EnableAll":
                foreach (var block in Children.Children) block.Enabled = true;
                break;
        }
    }

    /// <summary>
    /// Used as a Graph node.
    /// <para/>Equivalent to the standard operator Switch Trigger.
    /// </summary>
    public class TriggerBlock : CollectionBlock<TriggerBlock>.ChildBlock
    {
        public string Value = string.Empty;
        public bool Enabled = true;

        /// <inheritdoc/>
        public override void Reset()
        {
            Enabled = true;
        }

        protected override void Trigger(string trigger)
        {
            // Any trigger other than "Enable", including "Disable", leaves the block disabled.
            Enabled = trigger == "Enable";
        }

        protected override IEnumerable<string> Inputs => C("Disable", "Enable");
        protected override IEnumerable<string> Outputs => C("OnTrigger");
    }
}
