/*
 * Drives the game through a scripted host by feeding it frame commands (key presses, camera looks,
 * clicks, scrolls, moves and prop listings) and checks the text it returns. Play runs a sequence
 * of frames and keeps only the last frame's output, and Selected reads which toolbar button the
 * HUD marks as selected. Expected mode strings have three parts split by " | ": the mode name,
 * then two prompts, either of which may be empty. The tests cover mode keys gated by research,
 * interaction passthroughs, and the SuperTool, machine moving, object placing, pipe and platform
 * modes.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// One class: the engine's scene is one per process, so the tests run one after another.
public class JobTests
{
    /// <summary>
    /// xUnit builds a new JobTests instance for each fact, so every test starts with its own Host.
    /// </summary>
    readonly Host host = new Host();

    /// <summary>
    /// ToArray forces every frame to run in order, because Select is lazy and the last element
    /// alone would not run the earlier frames.
    /// </summary>
    string Play(params string[] frames) => frames.Select(host.Frame).ToArray()[^1];

    /// <summary>
    /// Single throws if no child, or more than one child, carries the selected class, so this also
    /// checks that exactly one button is highlighted.
    /// </summary>
    string Selected(string toolbar) => host.hud.root.Q<VisualElement>(toolbar).children.Single(element => element.classList.Contains("selected")).name;

    [Fact]
    public void KeysChooseUnlockedModes()
    {
        Assert.Equal("Move Machine mode |  | ", Play("key Alpha2"));
        Assert.Equal("Paint mode |  | ", Play("key Alpha6"));
        // With Platforms locked, Alpha5 leaves the current Paint mode unchanged instead of
        // switching.
        host.system.world.data.researchData.unlocked.Remove(ResearchId.Platforms);
        Assert.Equal("Paint mode |  | ", Play("key Alpha5"));
        Play("key Alpha3");
        Assert.Equal("placer-mode", Selected("mode-toolbar"));
    }

    /// <summary>
    /// Records each forwarded call as a letter, so the order and number of calls can be compared as
    /// one string.
    /// </summary>
    class Target : MonoBehaviour, IDisintegrate, IInteractable
    {
        public string calls = "";
        public void Disintegrate(InteractionMode interactionMode) => calls += "D";
        public bool CanBeDisintegrated(InteractionMode interactionMode) => true;
        public InventoryItemPrototypeId GetCost(InteractionMode interactionMode) => (InventoryItemPrototypeId)7;
        public GameObject GetGameObject() => gameObject;
        public void GetPrimaryVerb(out string text, out bool actionEnabled) => (text, actionEnabled) = ("Use", true);
        public void Interact(InteractionMode interactionMode) => calls += "I";
        public bool IsInteractable(InteractionMode interactionMode) => true;
    }

    [Fact]
    public void PassthroughsForwardEveryCall()
    {
        var target = new GameObject().AddComponent<Target>();
        var disintegrate = new GameObject().AddComponent<IDisintegratePassthrough>();
        var interactable = disintegrate.gameObject.AddComponent<IInteractablePassthrough>();
        // Both passthroughs sit on one GameObject and point at the Target's object; null modes are
        // passed because Target ignores them.
        disintegrate.target = interactable.target = target.gameObject;
        disintegrate.Disintegrate(null);
        interactable.Interact(null);
        interactable.GetPrimaryVerb(out var text, out var enabled);
        Assert.True(disintegrate.CanBeDisintegrated(null) && interactable.IsInteractable(null) && enabled);
        // "DI" shows that Disintegrate and Interact each reached the target once, in call order.
        Assert.Equal(("DI", (InventoryItemPrototypeId)7, "Use"), (target.calls, disintegrate.GetCost(null), text));
        Assert.Equal((target.gameObject, target.gameObject), (disintegrate.GetGameObject(), interactable.GetGameObject()));
    }

    [Fact]
    public void SuperToolHandsOverToMoveAndPipeModes()
    {
        // Places a BioVat at (0, 0, 6) with the placer, then switches to the SuperTool.
        Play("key Alpha3", "look 0 0 6", "click 0", "key Alpha1");
        host.system.world.data.researchData.unlocked.Remove(ResearchId.MachineMoving);
        // With MachineMoving locked, hovering the machine offers no Move prompt.
        Assert.Equal("SuperTool |  | ", Play("look 0 0.5 6"));
        host.system.world.data.researchData.unlocked.Add(ResearchId.MachineMoving);
        Assert.Equal("SuperTool | Move (BioVat) | ", Play("look 0 0.5 6"));
        Assert.Equal("Move Machine mode | Place | Cancel placement", Play("click 0", "look 3 0 6"));
        Assert.Equal("SuperTool |  | ", Play("click 0", "look 0 10 6"));
        Assert.Contains("BioVat at (3.00, -0.00, 6.00)", host.Props());
        Assert.Equal("SuperTool | Start pipe | ", Play("look 4.5 0.5 6"));
        Assert.Equal("Pipe manipulation mode | Place pipe | Cancel pipe", Play("click 0", "look 4 0 4"));
        // A right click ends pipe mode and returns control to the SuperTool.
        Assert.Equal("SuperTool |  | ", Play("click 1", ""));
    }

    [Fact]
    public void MoveMachinePicksUpTurnsPlacesAndCancels()
    {
        Play("key Alpha3", "look 0 0 6", "click 0", "key Alpha2");
        Assert.Equal("Move Machine mode | Move (BioVat) | ", Play("look 0 0.5 6"));
        Assert.Equal("Move Machine mode | Place | Cancel placement", Play("click 0", "look 3 0 6", "scroll 2"));
        // Looking far up leaves no valid spot, so the held machine is refused.
        Assert.Equal("Move Machine mode | Can't place here | Cancel placement", Play("look 0 10 6"));
        var moved = "#1 BioVat at (3.00, -0.00, 6.00) rot (0.00, 49.00, 0.00) free free";
        Assert.Equal(moved, Play("look 3 0 6", "click 0", "props"));
        // None of these steps change the machine, so the listing still matches moved.
        Assert.Equal(moved, Play("look 3 0.5 6", "click 0", "key Alpha1", "key Alpha2", "click 0", "look -3 0 6", "click 1", "click 0", "props"));
    }

    [Fact]
    public void ObjectPlacerStepsThroughTheBarAndPlaces()
    {
        Play("key Alpha3");
        var bar = host.hud.root.Q<VisualElement>("bottom-center").Q<VisualElement>("prefab-toolbar");
        Assert.Equal(7, bar.children.Count(icon => icon.classList.Contains("square-icon")));
        Assert.Equal("icon-biovat", Selected("prefab-toolbar"));
        // Q and E step backward and forward through the bar.
        Play("key Q");
        Assert.Equal("icon-placeablelamp", Selected("prefab-toolbar"));
        Play("key E", "key E");
        Assert.Equal("Object Placer mode | Place Reducer | ", Play("look 0 0 6"));
        // The second click, aimed at (0, 10, 6), places nothing, so the listing holds one prop.
        Assert.Equal("#1 Reducer at (0.00, -0.00, 6.00) rot (0.00, 0.00, 0.00) free free", Play("click 0", "look 0 10 6", "click 0", "props"));
        Play("key Alpha1");
        Assert.Null(host.hud.root.Q<VisualElement>("prefab-toolbar"));
    }

    [Fact]
    public void PipesJoinPointsEndInSpheresAndAreRefused()
    {
        // Places BioVat #1 at x = -3 and BioVat #2 at x = 3, then enters pipe mode.
        Play("key Alpha3", "look -3 0 6", "click 0", "look 3 0 6", "click 0", "key Alpha4");
        Assert.Equal("Pipe manipulation mode | Start pipe | ", Play("look -1.5 0.5 6"));
        Assert.Equal("Pipe manipulation mode | Connect pipe | Cancel pipe", Play("click 0", "look 1.5 0.5 6"));
        // The pipe sits at the midpoint of the ports it joins: (-1.5, 0.5, 6) and (1.5, 0.5, 6)
        // give (0, 0.5, 6).
        Assert.Contains("#3 Pipe at (0.00, 0.50, 6.00) rot (0.00, 0.00, 0.00) #1.1 #2.0", Play("click 0", "props"));
        Assert.Equal("Pipe manipulation mode | Pick up pipe | Remove pipe", Play("look 0.2 0.5 6"));
        Assert.Equal("Pipe manipulation mode | Place pipe | Cancel pipe", Play("click 0", "look 0 0 3"));
        // The picked-up pipe is laid from #1's port to an open end, which becomes sphere #4; pipe
        // #5 sits at the midpoint ((-1.5+0)/2, (0.5+0)/2, (6+3)/2) = (-0.75, 0.25, 4.5).
        Assert.EndsWith("(0.00, 0.00, 0.00) free free\n#4 IntermediatePipeSphere at (0.00, -0.00, 3.00) rot (0.00, 0.00, 0.00) #5.1 free\n#5 Pipe at (-0.75, 0.25, 4.50) rot (0.00, 0.00, 0.00) #1.1 #4.0", Play("click 0", "props"));
        Assert.Equal("Pipe manipulation mode | Pipe path blocked | Cancel pipe", Play("look 3 0.5 6"));
        // Moves the viewer to z = -20 so the pipe from the last end would be too long.
        Assert.Equal("Pipe manipulation mode | Pipe too long | Cancel pipe", Play("at 0 1.7 -20", "look 0 0 -18"));
        Assert.Same(host.pipe.badPlacement, Object.FindObjectOfType<FakePipeBody>().pipeMesh.GetComponent<MeshRenderer>().material);
        // The left click is refused; the right click cancels the pipe.
        Assert.Equal("Pipe manipulation mode | Start pipe | ", Play("click 0", "click 1", "at 0 1.7 0", "look 0 0 3"));
        // Right-clicking pipe #5 removes it; the count of "free free" occurrences is the split
        // length minus one.
        Assert.Equal(3, Play("look -0.75 0.25 4.5", "click 1", "props").Split("free free").Length - 1);
    }

    [Fact]
    public void PlatformsAreLaidExtendedConnectedAndDeleted()
    {
        Assert.Equal("Platform manipulation mode | LMB: start platform | ", Play("key Alpha5", "look 0 0 5"));
        // Segment #3 lies midway between platforms at z = 5 and z = 12, at z = 8.5.
        Assert.EndsWith("grounded\n#2 Platform at (0.00, 0.10, 12.00) rot (0.00, 0.00, 0.00) grounded\n#3 PlatformSegment at (0.00, 0.10, 8.50) rot (0.00, 0.00, 0.00) #1-#2", Play("click 0", "look 0 0 12", "click 0", "props"));
        Assert.Equal("Platform manipulation mode | Segment too long | RMB: cancel platform", Play("look 0 0.1 12", "click 0", "look 0 0 29"));
        // Scrolling brings the point to z = 10 at height 1.7; segment #5 is midway between (0,
        // 0.1, 12) and (0, 1.7, 10), giving (0, 0.9, 11).
        Assert.EndsWith("#4 Platform at (0.00, 1.70, 10.00) rot (0.00, 0.00, 0.00) floating\n#5 PlatformSegment at (0.00, 0.90, 11.00) rot (0.00, 0.00, 0.00) #2-#4", Play("click 0", "look 0 1.7 20", "scroll -20", "click 0", "props"));
        Assert.Equal("Platform manipulation mode | Next segment must be grounded | RMB: cancel platform", Play("look 0 1.7 10", "click 0", "look 5 3 10"));
        // Cancels, joins platform #1 at z = 5 to #4 at z = 10, then right-clicks platform #2 at z
        // = 12.
        Play("click 0", "click 1", "look 0 0.1 5", "click 0", "look 0 1.7 10", "click 0", "look 0 0.1 12", "click 1");
        // The new segment is midway between z = 5 and z = 10 and heights 0.1 and 1.7, giving (0,
        // 0.9, 7.5).
        Assert.EndsWith("floating\n#6 PlatformSegment at (0.00, 0.90, 7.50) rot (0.00, 0.00, 0.00) #1-#4", host.Props());
        Assert.Equal(3, host.Props().Split('\n').Length);
    }
}
