/*
 * Each frame, tries the controlled modes in array order and runs the update of each unlocked one
 * with an object under the cursor; the first whose update returns true is flagged and made active
 * through the selector, ending the scan. lastHighlightMode persists between frames, so a mode that
 * loses focus gets one more update, and when nothing is hovered the click prompts are cleared.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SuperTool : InteractionMode
{

    public InteractionMode[] controlledModes;
    public InteractionMode lastHighlightMode;

    public override ResearchId requiredResearch => ResearchId.Base;


    public override bool ModeUpdate()
    {
        bool atLeastOne = false;
        foreach (InteractionMode mode in controlledModes)
        {
            if (SystemHolder.instance.world.data.researchData.getUnlocked(mode.requiredResearch) && mode.ObjectOfInterestUnderCursor())
            {
                atLeastOne = true;
                if (lastHighlightMode != null && lastHighlightMode != mode)
                {
                    lastHighlightMode.ModeUpdate();
                }

                lastHighlightMode = mode;
                
                if (mode.ModeUpdate())
                {
                    // This is set before SkipToMode, so the mode already carries the flag when it
                    // is activated.
                    mode.cameFromSuperTool = true;
                    FindObjectOfType<InteractionModeSelector>().SkipToMode(mode);
                    return true;
                }
            }
        }
        if (!atLeastOne)
        {
            if (lastHighlightMode != null)
            {
                lastHighlightMode.ModeUpdate();
            }
            gameHud.ChangeLeftClickPrompt("", true);
            gameHud.ChangeRightClickPrompt("", true);
        }

        return false;
    }


}
