/*
 * InnerUpdate runs the pipe-laying mode once per frame and returns true when a click acted. With
 * no start point it offers to start at a free end under the cursor, or to pick up or remove a pipe
 * under the cursor. With a start point it previews the pipe to a free end or the cursor point,
 * checks its length and path, and then places it or cancels. The start is kept across frames in
 * buildingFromHandle as an id, not a pointer, so it comes back null once its prop has been
 * removed. Actions go through inputActionManager, which applies them at once, so their results are
 * visible on the next line.
 */
using UnityEngine;

public partial class PipeInteraction
{
    const float pipeRadius = 0.25f;

    private unsafe bool InnerUpdate()
    {
        var world = SystemHolder.instance.world;
        gameHud.ChangeLeftClickPrompt("", true);
        gameHud.ChangeRightClickPrompt("", true);
        ConnectionPointBody end = CheckPipeEndUnderCursor();
        // An end that is already connected is treated as if nothing were under the cursor.
        if (end != null && world.get(end.handle)->connectedTo != ConnectionPointHandle.Null)
        {
            end = null;
        }
        // Resolving the start again each frame turns a removed start prop into null, which resets
        // building below.
        ConnectionPoint* start = buildingFromHandle == null ? null : buildingFromHandle.Value.tryGet(world);
        if (start == null)
        {
            buildingFromHandle = null;
            temporaryPipeBody.invalidate();
            // Mode 0 is the SuperTool in the selector's order, so a pipe begun from there goes
            // back to it once it ends.
            if (cameFromSuperTool)
            {
                FindObjectOfType<InteractionModeSelector>().SkipToMode(0);
                return false;
            }
            if (end != null)
            {
                StartHighlightingPipeEnd(end);
                gameHud.ChangeLeftClickPrompt("Start pipe", true);
                if (InputFixed.GetMouseButtonDown(0))
                {
                    buildingFromHandle = new ConnectionPointNetworkIdentifier(world.get(end.handle));
                    return true;
                }
                return false;
            }
            StopHighlightingPipeEnd();
            var pipeHit = CheckPipeUnderCursor();
            if (!pipeHit.actual)
            {
                return false;
            }
            gameHud.ChangeLeftClickPrompt("Pick up pipe", true);
            gameHud.ChangeRightClickPrompt("Remove pipe", true);
            var removal = new RemovePropData { prop = new PropNetworkIdentifier(pipeHit.pipe.propHandle.p) };
            // Picking up restarts building from the point that the pipe's farthest end was joined
            // to. The same click then falls through to the removal below.
            if (InputFixed.GetMouseButtonDown(0) && world.get(pipeHit.farthest)->connectedTo != ConnectionPointHandle.Null)
            {
                buildingFromHandle = new ConnectionPointNetworkIdentifier(world.get(world.get(pipeHit.farthest)->connectedTo));
            }
            if (InputFixed.GetMouseButtonDown(0) || InputFixed.GetMouseButtonDown(1))
            {
                SystemHolder.instance.inputActionManager.add(removal);
                return true;
            }
            return false;
        }

        ConnectionPointBody from = start->body();
        // The start point itself is never a target, so hovering over it previews toward the cursor
        // instead.
        ConnectionPoint* target = end == null || end.handle.p == start ? null : world.get(end.handle);
        if (target != null)
        {
            temporaryPipeBody.toPos = end.transform.position;
        }
        else
        {
            UpdateCurrentPipeEndpoint();
        }
        temporaryPipeBody.start = from.transform.position;
        temporaryPipeBody.valid = true;
        var froms = new[] { from.transform, from.transform.parent, (end ?? from).transform, (end ?? from).transform.parent };
        bool tooLong = Vector3.Distance(temporaryPipeBody.start, temporaryPipeBody.toPos) > maxPipeLength;
        bool clear = PipePathIsClear(froms, temporaryPipeBody.start, temporaryPipeBody.toPos, pipeRadius);
        UpdatePipeMeshMaterial(!tooLong && clear);
        // The prompt is chosen in a fixed order: a pipe that is too long is reported before a
        // blocked path, then connecting or placing.
        gameHud.ChangeLeftClickPrompt(tooLong ? "Pipe too long" : !clear ? "Pipe path blocked" : target != null ? "Connect pipe" : "Place pipe", !tooLong && clear);
        gameHud.ChangeRightClickPrompt("Cancel pipe", true);
        if (InputFixed.GetMouseButtonDown(1))
        {
            buildingFromHandle = null;
            return true;
        }
        if (InputFixed.GetMouseButtonDown(0) && !tooLong && clear)
        {
            var placement = new PlacePipeData
            {
                from = buildingFromHandle.Value,
                to = target == null ? null : new ConnectionPointNetworkIdentifier(target),
                position = temporaryPipeBody.toPos
            };
            SystemHolder.instance.inputActionManager.add(placement);
            // PlacePipeData.apply fills in placement.to with the new sphere when there was no
            // target, so the next pipe continues from point 1 of that sphere; point 0 took this
            // pipe. A pipe joined to an existing end stops building.
            buildingFromHandle = target == null ? placement.to.Value with { point = 1 } : null;
            return true;
        }
        return false;
    }
}
