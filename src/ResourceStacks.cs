/*
 * Shows a building's resource counts as visible stacks. Each binding ties one resource type to a
 * stack, and UpdateAmounts fills the bindings in array order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Code;

public class ResourceStacks : MonoBehaviour
{
    public StackTypeBinding[] Stacks;

    ResourceAmount lastAmount;

    public void UpdateAmounts(ResourceAmount amount)
    {
        // Skips the update when the amount equals the last one shown.
        if (amount == lastAmount) return; //don't waste effort on updates, buildings change a lot

        lastAmount = amount;

        for (int i = 0; i < Stacks.Length; i++)
        {

            FreeResourceType type = Stacks[i].Type;

            int count = amount.Get(type);

            if (count <= 0)
            {
                Stacks[i].Stack.Set(0);
            }
            else
            {
                Stacks[i].Stack.Set(count);

                // Lowers the remaining count by what the stack reports holding, so later bindings
                // of the same type show the overflow. For example, 7 tools with a first stack that
                // reports 5 leaves 2 for the next tools binding.
                amount.Set(type, count - Stacks[i].Stack.Count());
            }

        }

    }

}
