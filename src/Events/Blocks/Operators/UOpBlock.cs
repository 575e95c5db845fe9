/*
 * A script block that reads one number from its Value input and returns it changed by the
 * operation that Mode selects: absolute value, negation, rounding, floor or ceiling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Architect.Events.Blocks.Operators;

public class UOpBlock : ScriptBlock
{
    protected override IEnumerable<(string id, string type)> OutputVars => [("Value", "Number")];
    protected override IEnumerable<(string id, string type)> InputVars => [("Value", "Number")];

    protected override string Name => "Unary Operation";

    public int Mode;

    /// <summary>
    /// The id is ignored, so every output request gets the same result.
    /// </summary>
    public override object GetValue(string id)
    {
        var input = GetVariable<float>("Value");

        // Any Mode other than 0 to 3 falls through to ceiling, so Mode 7 with an input of 2.1
        // gives 3.
        return Mode switch
        {
            0 => Mathf.Abs(input),
            1 => -input,
            2 => Mathf.Round(input),
            3 => Mathf.Floor(input),
            _ => Mathf.Ceil(input),
        };
    }
}
