/*
 * Runs pipe mode: it finds out what the player is aiming at and drives a preview pipe. SetupMode
 * instantiates one FakePipeBody preview from pipeHologramPrefab, and it is reused for the whole
 * life of the mode. ModeUpdate calls InnerUpdate and then refreshes the preview mesh only while
 * selfActive is set, which is between ActivateMode and DeactivateMode. Each cursor query reads the
 * player's first raycast hit: CheckPipeEndUnderCursor finds an open connection point,
 * CheckPipeUnderCursor finds a pipe body through a selection redirect, and PipePathIsClear
 * sphere-casts a proposed segment.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class PipeInteraction : InteractionMode
{


    /// <summary>
    /// Declared with new, so it hides the base class member of the same name; it sets the fallback
    /// endpoint when nothing is hit.
    /// </summary>
    public new Camera mainCamera;

    ConnectionPointBody highlighted;

    public float interactionRange = 10;
    public float maxPipeLength = 20;


    public GameObject pipeHologramPrefab;


    public Material goodPlacement;
    public Material badPlacement;

    FakePipeBody temporaryPipeBody;

    /// <summary>
    /// Nullable; it is cleared in both SetupMode and DeactivateMode.
    /// </summary>
    ConnectionPointNetworkIdentifier? buildingFromHandle;

    public bool DEBUG_NO_COST;


    /// <summary>
    /// True only between ActivateMode and DeactivateMode; it gates the per-frame preview mesh
    /// refresh.
    /// </summary>
    bool selfActive;
    int pipePlacementStep;
    public override ResearchId requiredResearch => ResearchId.Base;


    public override string GetUIID() => "pipe-mode";
    public override string GetEnglishName() => "Pipe manipulation mode";

    public override void SetupMode(VisualElement root)
    {
        base.SetupMode(root);
        SUtil.DebugAssert(pipeHologramPrefab != null, "thought we could survive without pipehologramprefab?");
        temporaryPipeBody = Instantiate(pipeHologramPrefab).GetComponent<FakePipeBody>();
        buildingFromHandle = null;
    }

    public override void ActivateMode()
    {
        base.ActivateMode();
        selfActive = true;
    }

    public override void DeactivateMode()
    {
        base.DeactivateMode();
        // Because ModeUpdate stops refreshing once selfActive is false, the preview is invalidated
        // and refreshed here one last time so it reflects the cleared state.
        temporaryPipeBody.invalidate();
        buildingFromHandle = null;
        temporaryPipeBody.refreshMesh();
        selfActive = false;
    }

    public override bool ModeUpdate()
    {
        var res = InnerUpdate();
        if (selfActive)
        {
            temporaryPipeBody.refreshMesh();
        }
        return res;
    }

    public override bool ObjectOfInterestUnderCursor()
    {
        var player = SystemHolder.instance.playerObject;
        // Any one of a pipe body, an open pipe end or a broken pipe within interactDistance counts
        // as something of interest.
        return player.raycastHitsCount > 0 &&
            player.raycastHits[0].distance <= interactDistance &&
            (CheckPipeUnderCursor().actual ||
            CheckPipeEndUnderCursor() ||
            player.raycastHits[0].collider.GetComponentInParent<BrokenPipeBehaviour>() != null);
    }

    private ConnectionPointBody CheckPipeEndUnderCursor()
    {
        var player = SystemHolder.instance.playerObject;
        if (player.raycastHitsCount == 0)
        {
            return null;
        }

        // Uses >=, so a hit at exactly interactionRange is rejected here, while move mode accepts
        // it.
        if (player.raycastHits[0].distance >= interactionRange)
        {
            return null;
        }

        var connectionPointCollider = player.raycastHits[0].collider.GetComponent<ConnectionInteractionCollider>();

        if (connectionPointCollider != null)
        {
            return connectionPointCollider.GetConnectionPoint();
        }
        else //are we targetting a splinepipe middle sphere?
        {
            // For a spline pipe's middle sphere, the first of its node's two connection points
            // with no connection is returned, the first one taking precedence; if both are
            // connected the method returns null.
            var sphere = player.raycastHits[0].collider.GetComponentInParent<IntermediatePipeSphereBehaviour>();
            if (sphere != null)
            {
                unsafe
                {
                    var world = SystemHolder.instance.world;
                    Prop* sphereProp = sphere.propHandle.p;
                    Node* node = world.get(sphereProp->getNode(0));
                    ConnectionPoint* firstPoint = world.get(node->getConnectionPoint(0));
                    ConnectionPoint* secondPoint = world.get(node->getConnectionPoint(1));

                    if (firstPoint->connectedTo == ConnectionPointHandle.Null)
                    {
                        return firstPoint->body();
                    }
                    if (secondPoint->connectedTo == ConnectionPointHandle.Null)
                    {
                        return secondPoint->body();
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// actual stays false when no pipe was hit; farthest is the pipe point farthest from where the
    /// ray struck it.
    /// </summary>
    class PipeHit
    {
        public bool actual;
        public PipeBody pipe;
        public ConnectionPointHandle farthest;
    }

    private PipeHit CheckPipeUnderCursor()
    {
        var player = SystemHolder.instance.playerObject;
        PipeHit toReturn = new PipeHit();
        // Needs a hit strictly inside interactionRange whose collider carries a
        // PipeBodySelectionRedirect with a non-null target.
        if (player.raycastHitsCount > 0 && player.raycastHits[0].distance < interactionRange)
        {
            var redirect = player.raycastHits[0].collider.GetComponent<PipeBodySelectionRedirect>();
            if (redirect != null)
            {
                var pipeBody = redirect.redirectTo;
                if (pipeBody != null)
                {
                    toReturn.pipe = pipeBody;
                    toReturn.farthest = pipeBody.GetFarthestPointFromLocation(player.raycastHits[0].point);
                    toReturn.actual = true;
                }
            }
        }
        return toReturn;
    }

    private void doUpdate()
    {

    }

    /// <summary>
    /// Skips the first 0.51 units at the start and casts a sphere of 0.75 times the pipe radius,
    /// leaving out layer 11. For example, start and end 5 apart give a cast from 0.51 along the
    /// direction with length 4.49. Hits on the preview, on its children, or on any transform in
    /// froms or its children are ignored, and any other hit makes the path blocked.
    /// </summary>
    private bool PipePathIsClear(Transform[] froms, Vector3 startIn, Vector3 end, float pipeRadius)
    {
        float distance = (startIn - end).magnitude - 0.51f;
        Vector3 dir = (end - startIn).normalized;
        foreach (var hit in Physics.SphereCastAll(startIn + dir * 0.51f, pipeRadius * 0.75f, dir, distance, ~(1 << 11)))
        {
            if (hit.transform.parent == temporaryPipeBody.transform ||
            froms.ToList().Contains(hit.transform) ||
            froms.ToList().Contains(hit.transform.parent) ||
            hit.transform == temporaryPipeBody.transform)
            {
                continue;
            }
            return false;
        }
        return true;
    }

    private void UpdatePipeMeshMaterial(bool good)
    {
        // Swaps the whole preview material between the good and bad placement looks.
        temporaryPipeBody.pipeMesh.GetComponent<MeshRenderer>().material =
        good ? goodPlacement : badPlacement;
    }

    //Highlights the pipeEnd being targeted
    private void StartHighlightingPipeEnd(ConnectionPointBody end)
    {
        // Only one end is highlighted at a time; a new target replaces the old one.
        if (highlighted != null)
        {
            StopHighlightingPipeEnd();
        }
        highlighted = end;
    }

    //Stop highlighting a pipeEnd.
    private void StopHighlightingPipeEnd()
    {
        highlighted = null;
    }

    //Update the current pipe placement location.
    private void UpdateCurrentPipeEndpoint()
    {
        var player = SystemHolder.instance.playerObject;
        if (player.raycastHitsCount == 0 || player.raycastHits[0].distance >= interactionRange)
        {
            // With no hit inside the range, the preview end floats 3 units in front of the camera.
            temporaryPipeBody.toPos = mainCamera.transform.position + mainCamera.transform.forward * 3;
            return;
        }
        temporaryPipeBody.toPos = player.raycastHits[0].point;
    }

}
