// The engine's part of the game, and nothing of the game's: builds the scene that the Unity editor would hold,
// then runs one frame per line of input and prints the mode and both prompts.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.PlayerLoop;

public class Host
{
    public readonly SystemHolder system;
    public readonly PlayerObject player;
    public readonly GameHud hud;
    public readonly InteractionModeSelector selector;
    public readonly PipeInteraction pipe;

    public Host()
    {
        // Invariant culture makes float.Parse and float output use '.', so input such as "at 1.5 0
        // 2" reads the same on every machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Clears the stub's scene list, so each Host starts from an empty scene.
        EngineLoop.NewScene();
        system = new GameObject("SystemHolder").AddComponent<SystemHolder>();
        // Every ResearchId is unlocked, so no mode is held back by research.
        system.world.data.researchData.unlocked.UnionWith(Enum.GetValues<ResearchId>());
        var camera = new GameObject("Player").AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 1.7f, 0);
        player = system.playerObject = camera.gameObject.AddComponent<PlayerObject>();
        player.playerCamera = camera;
        hud = new GameObject("GameHud").AddComponent<GameHud>();
        var ground = new GameObject("Ground") { layer = 11 };
        ground.transform.position = new Vector3(0, -1e6f, 0);
        // A collider of radius 1e6 centred 1e6 below the origin has its top at y = 0.
        ground.AddComponent<Collider>().radius = 1e6f;

        // Prefabs are assets, not in the scene: they stay under an inactive holder.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        // The stub's parent setter keeps world position, and a new object starts at the origin, so
        // each child starts at the origin.
        GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.parent = parent.transform;
            return child;
        }
        var modes = new GameObject("Modes");
        // All modes live on the one Modes object. AddComponent runs Awake before this helper sets
        // hud, camera and interactor.
        T Mode<T>() where T : InteractionMode, new()
        {
            var mode = modes.AddComponent<T>();
            (mode.gameHud, mode.mainCamera, mode.interactorTransform) = (hud, camera, camera.transform);
            return mode;
        }
        var superTool = Mode<SuperTool>();
        var move = Mode<MoveObjectInteraction>();
        move.hologramInstance = new GameObject("MoveHologram");
        move.hologramInstance.AddComponent<HologramProp>();
        var placer = Mode<ObjectPlacerInteraction>();
        placer.hologramPrefab = Child(prefabs, "PlacerHologram");
        pipe = Mode<PipeInteraction>();
        (pipe.mainCamera, pipe.goodPlacement, pipe.badPlacement) = (camera, new Material { name = "good" }, new Material { name = "bad" });
        // The pipe hologram prefab gets a PipeMesh child with a MeshRenderer, and its FakePipeBody
        // draws the preview through that child.
        var pipeMesh = Child(pipe.pipeHologramPrefab = Child(prefabs, "PipeHologram"), "PipeMesh");
        pipeMesh.AddComponent<MeshRenderer>();
        pipe.pipeHologramPrefab.AddComponent<FakePipeBody>().pipeMesh = pipeMesh;
        var platformHologram = Child(prefabs, "PlatformHologram").AddComponent<PlatformHologram>();
        (platformHologram.landing, platformHologram.strip) = (Child(platformHologram.gameObject, "Landing"), Child(platformHologram.gameObject, "Strip"));
        // Registering the object here lets Resources.Load with the path "PlatformHologram" find
        // it.
        Resources.registered["PlatformHologram"] = platformHologram;
        superTool.controlledModes = new InteractionMode[] { move, pipe };
        selector = modes.AddComponent<InteractionModeSelector>();
        // The order gives the mode indices: index 0 is the SuperTool, which PipeInteraction
        // returns to with SkipToMode(0).
        selector.modes = new InteractionMode[] { superTool, move, placer, pipe, Mode<PlatformInteraction>(), Mode<PipePaintTool>() };
    }

    public static void Main()
    {
        var host = new Host();
        // Reads to end of input and prints one line for each line read.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine(host.Frame(line));
        }
    }

    // One frame of the README's commands; "props" lists the world and runs no frame.
    public string Frame(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a line that is exactly "props" lists the world; a line with other words runs a
        // frame.
        if (line.Trim() == "props")
        {
            return Props();
        }
        // Commands may be combined, as in "at 0 1.7 -3 look 0 0 5 click 0", and they take effect
        // in the order given. Unknown words are skipped. Too few arguments after a command throws.
        for (int i = 0; i < words.Length; i++)
        {
            switch (words[i])
            {
                case "at": player.transform.position = ReadVector(words, ref i); break;
                case "look": player.transform.LookAt(ReadVector(words, ref i)); break;
                // Button 0 is the left click and 1 the right click, as PipeInteraction reads them.
                case "click": Input.mouseButtonsDown.Add(int.Parse(words[++i])); break;
                case "key": Input.keysDown.Add(Enum.Parse<KeyCode>(words[++i])); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0, float.Parse(words[++i])); break;
            }
        }
        // RunFrame clears the input afterwards, so a click or key lasts exactly one frame.
        EngineLoop.RunFrame();
        return $"{selector.modes[selector.current].GetEnglishName()} | {hud.leftClickPrompt.text} | {hud.rightClickPrompt.text}";
    }

    /// <summary>
    /// Leaves i on the third number consumed, so the caller's i++ moves past it.
    /// </summary>
    static Vector3 ReadVector(string[] words, ref int i) => new Vector3(float.Parse(words[++i]), float.Parse(words[++i]), float.Parse(words[++i]));

    public unsafe string Props()
    {
        var world = system.world;
        var text = new StringBuilder();
        foreach (var handle in world.props)
        {
            Prop* prop = handle.p;
            text.Append($"#{prop->id} {prop->prototypeId} at {(Vector3)prop->position} rot {(Vector3)prop->rotation}");
            // Props with no node print no points.
            for (int i = 0; i < prop->nodeCount * 2; i++)
            {
                // Follows point i to its partner; a Null connection resolves to a null pointer and
                // prints " free".
                ConnectionPoint* to = world.get(world.get(world.get(prop->getNode(0))->getConnectionPoint(i))->connectedTo);
                text.Append(to == null ? " free" : $" #{to->prop->id}.{to->index}");
            }
            // Platforms add whether they are grounded, and segments add the ids of their two
            // platforms.
            text.AppendLine(prop->prototypeId == PropPrototypeId.Platform ? (prop->grounded ? " grounded" : " floating")
                : prop->prototypeId == PropPrototypeId.PlatformSegment ? $" #{prop->segmentFrom}-#{prop->segmentTo}" : "");
        }
        // Drops the final newline; an empty world gives an empty string.
        return text.ToString().TrimEnd();
    }
}
