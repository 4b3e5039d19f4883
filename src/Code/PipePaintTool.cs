/*
 * Declares a base-research paint interaction mode whose per-frame update does nothing and always
 * returns false, so it never requests activation.
 */
using UnityEngine;

public class PipePaintTool : InteractionMode
{

    public float interactionRange = 10;
    public LayerMask pipeLayer;
    public override ResearchId requiredResearch => ResearchId.Base;
    public override string GetUIID() => "paint-mode";
    public override string GetEnglishName() => "Paint mode";

    public override bool ModeUpdate()
    {
        return false;
    }
}
