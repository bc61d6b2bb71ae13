// The host's part: builds a small game world on the stand-ins, starts the FishNet replacement, loads the
// plug-ins as BepInEx does, and runs the example's commands against it frame by frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BoomGoesTheDynamite;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// The host's side of one example world: the network manager, the host player and its four hotbar
/// slots. Boot builds it, and Run then drives it one command at a time.
/// </summary>
public sealed class World
{
    /// <summary>
    /// This is the fixed step that every command advances by, 1/30 s. Wait turns seconds into a
    /// count of these steps, so "wait 1" runs 30 frames.
    /// </summary>
    public const float Frame = 1f / 30;
    static readonly Dictionary<string, ButtonControl> Keys = new()
    {
        ["f"] = Keyboard.current.fKey, ["e"] = Keyboard.current.eKey, ["escape"] = Keyboard.current.escapeKey, ["mouse1"] = Mouse.current.rightButton
    };
    public NetworkManager Network { get; private set; }
    public Player Player { get; private set; }
    public InventorySlot[] Hotbar { get; private set; }
    /// <summary>
    /// Counts the creatures AddCreature has made in this world, only to number their names: the
    /// third is "Creature 3".
    /// </summary>
    int creatures;

    /// <summary>
    /// A fresh world: the network (as host, or as a client only), then the plug-ins as BepInEx
    /// loads them (the DLLs named first, then this one), one frame, then the scene and its game data.
    /// </summary>
    public static World Boot(bool host, params string[] pluginFiles)
    {
        Engine.Reset();
        // Drops log lines left over from an earlier world, so the first Run after Boot returns
        // only this boot's log.
        Debug.Lines.Clear();
        // The key table is shared across worlds, so every control is released here. Without this,
        // a key still held when the last world ended would start out down.
        foreach (ButtonControl key in Keys.Values) key.Press(false);
        var world = new World { Network = new GameObject("NetworkManager").AddComponent<NetworkManager>() };
        // With host true the server starts first, so the local client's broadcasts reach
        // ServerManager.Receive. With host false only the client starts, and
        // ClientManager.Broadcast collects what it sends in Sent instead.
        if (host) world.Network.ServerManager.StartConnection();
        world.Network.ClientManager.StartConnection();

        var manager = new GameObject("BepInEx_Manager");
        // Every plug-in component goes on this one object, which is kept across scene loads.
        Object.DontDestroyOnLoad(manager);
        // In each assembly, every type marked [BepInPlugin] becomes one component on the manager,
        // in whatever order GetTypes returns them. A path that cannot be loaded makes
        // Assembly.LoadFrom throw out of Boot.
        foreach (Assembly assembly in pluginFiles.Select(Assembly.LoadFrom).Append(typeof(Plugin).Assembly))
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
                manager.AddComponent(type);
        // The first frame runs before Build, on a scene with no Server, players or GameInfo. The
        // second frame, after Build, gives the new scene one frame before Boot returns.
        Engine.Step(Frame);
        world.Build();
        Engine.Step(Frame);
        return world;
    }

    /// <summary>
    /// The order matters to the stubs. The Server and its DynamicObjectsHolder exist before any
    /// item, since dropped or loose items are reparented there. The slots exist before the host
    /// player that takes them. GameInfo's list is filled before it is activated.
    /// </summary>
    void Build()
    {
        // The box is 1 m thick and centred at y = -0.5, so the ground's top surface lies at y = 0.
        Box("Ground", null, new Vector3(0, -.5f, 0), new Vector3(200, 1, 200));
        // The ramp is 3 × 0.2 × 3 at x = 5, turned 45° about z.
        Box("Ramp", null, new Vector3(5, .5f, 0), new Vector3(3, .2f, 3)).transform.localEulerAngles = new Vector3(0, 0, 45);

        var server = new GameObject("Server");
        server.AddComponent<NetworkObject>();
        server.AddComponent<Server>().DynamicObjectsHolder = new GameObject("Dynamic objects").transform;
        // The server object is spawned with no owner. On a host the server has started, so Spawn
        // sets IsServerInitialized on the Server behaviour. On a client-only world the flag stays
        // false.
        Network.ServerManager.Spawn(server);
        new GameObject("MoneyManager").AddComponent<MoneyManager>().Money = 2000;
        SaveManager.CurServerSave = new ServerSave { Name = "Example save" };

        var hotbar = new GameObject("Hotbar", typeof(RectTransform));
        Hotbar = Enumerable.Range(0, 4).Select(i =>
        {
            // SetItem toggles _renderer, so every slot needs its preview renderer. Without one,
            // filling a slot would throw NullReferenceException.
            var slot = new GameObject("Slot " + i, typeof(RectTransform)).AddComponent<InventorySlot>();
            slot.transform.SetParent(hotbar.transform, false);
            slot._itemImage = new GameObject("Image", typeof(RectTransform), typeof(UnityEngine.UI.RawImage)).GetComponent<UnityEngine.UI.RawImage>();
            slot._itemImage.transform.SetParent(slot.transform, false);
            slot._renderer = new GameObject("Preview").AddComponent<MeshRenderer>();
            slot._renderer.transform.SetParent(slot.transform, false);
            // The preview starts hidden; SetItem enables it only while the slot holds an item.
            slot._renderer.enabled = false;
            return slot;
        }).ToArray();
        // The host player is owned by the local client's connection (client ID 0, IsLocalClient
        // true). It is the only player given the hotbar. Setting LocalPlayer makes PlayerHolding
        // and PlayerCamera act on input for this player alone.
        Player = Player.LocalPlayer = AddPlayer("Host", Vector3.zero, Network.ClientManager.Connection, Hotbar);
        // Locks and hides the cursor as during play; Status reports the lock state.
        PlayerCamera.ToggleMouse(false);

        // The shopkeeper gets one Money quest. The villager, given no quest types, gets none.
        AddNpc("Shopkeeper", new Vector3(0, 0, 4), QuestType.Money);
        AddNpc("Villager", new Vector3(-4, 0, 0));

        // The game's data: a plain explosive and one other item, as stored prefabs.
        var prefabs = new GameObject("Game prefabs");
        // The stored prefabs sit under an inactive parent, so they take no part in play; only
        // references to them are used.
        prefabs.SetActive(false);
        Explosive dynamite = AddItem<Explosive>("Dynamite", 10, prefabs.transform);
        // When it explodes, Explosive.ServerExplode deals 30 damage to each living creature and
        // player within 4 m.
        dynamite._explosionInfo = new ExplosionInfo { _damage = 30, damageRadius = 4, _forceRadius = 5, _explosionSoundName = "Dynamite Explosion" };
        var info = new GameObject("GameInfo");
        // Items is filled while GameInfo is inactive, since its Awake builds the ID and name
        // tables from that list. In Unity, Awake waits for the first activation, which comes at
        // the next SetActive(true).
        info.SetActive(false);
        // Both items carry a NetworkObject, so GameInfo files both as spawnable: dynamite under ID
        // 10, the flashlight under ID 3.
        info.AddComponent<GameInfo>().Items.AddRange(new[] { dynamite, AddItem<Item>("Flashlight", 3, prefabs.transform) });
        info.SetActive(true);
    }

    /// <summary>
    /// Makes a cube placed by local position and scale under parent, or at the root when parent is
    /// null. Unity's CreatePrimitive gives it a collider and a renderer, which AddItem reads back.
    /// </summary>
    static GameObject Box(string name, Transform parent, Vector3 at, Vector3 size)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent, false);
        box.transform.localPosition = at;
        box.transform.localScale = size;
        return box;
    }

    /// <summary>
    /// Builds an item prefab: a root with NetworkObject, RigidbodySync and T, plus a 0.1 × 0.1 ×
    /// 0.4 body 5 cm up. That body is the item's only renderer and its only world collider, so
    /// raycasts in PickUpInput hit it. The id becomes Item.ID, the key GameInfo files it under.
    /// </summary>
    static T AddItem<T>(string name, byte id, Transform parent) where T : Item
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        root.AddComponent<NetworkObject>();
        root.AddComponent<RigidbodySync>();
        var item = root.AddComponent<T>();
        item._name = name;
        item._id = id;
        GameObject body = Box("Body", root.transform, new Vector3(0, .05f, 0), new Vector3(.1f, .1f, .4f));
        item._renderers.Add(body.GetComponent<Renderer>());
        item._worldColliders = new Collider[] { body.GetComponent<Collider>() };
        return item;
    }

    void AddNpc(string name, Vector3 at, params QuestType[] quests)
    {
        var npc = new GameObject(name) { transform = { position = at } }.AddComponent<NPC>();
        // The body is 1.8 m tall and centred at 0.9 m, so its base rests at the NPC's position.
        Box("Body", npc.transform, new Vector3(0, .9f, 0), new Vector3(.6f, 1.8f, .6f));
        npc.MouthPosForItems = new GameObject("Mouth").transform;
        npc.MouthPosForItems.SetParent(npc.transform, false);
        npc.MouthPosForItems.localPosition = new Vector3(0, 1.6f, 0);
        npc._quests.AddRange(quests.Select(q => new NPCQuest { Type = q }));
    }

    /// <summary>A player with a camera at eye height, spawned with the given owner.</summary>
    public Player AddPlayer(string name, Vector3 at, NetworkConnection owner, InventorySlot[] hotbar = null)
    {
        var body = new GameObject(name) { transform = { position = at } };
        body.AddComponent<NetworkObject>();
        var player = body.AddComponent<Player>();
        player.Holding = body.AddComponent<PlayerHolding>();
        player.Inventory = body.AddComponent<PlayerInventory>();
        // Players made without a hotbar get null here. PlayerInventory.Refresh then updates no
        // slots.
        player.Inventory._slots = hotbar;
        player.Dying = body.AddComponent<PlayerDying>();
        player.Vitals = body.AddComponent<PlayerVitals>();
        player.Hands = body.AddComponent<PlayerHands>();
        var camera = new GameObject("Camera");
        camera.transform.SetParent(body.transform, false);
        // The camera sits at 1.6 m. It is CamObject: held items are parented to it, and
        // PickUpInput casts its ray from it along its forward.
        camera.transform.localPosition = new Vector3(0, 1.6f, 0);
        camera.AddComponent<PlayerCamera>();
        player.CamObject = camera.transform;
        // Spawning comes last so Spawn finds the Player behaviour already on the body and sets its
        // IsServerInitialized.
        Network.ServerManager.Spawn(body, owner);
        return player;
    }

    public Creature AddCreature(Vector3 at)
    {
        // The pre-increment numbers creatures from 1.
        var body = new GameObject("Creature " + ++creatures) { transform = { position = at } };
        body.AddComponent<NetworkObject>();
        var creature = body.AddComponent<Creature>();
        Network.ServerManager.Spawn(body);
        return creature;
    }

    static void Wait(float seconds)
    {
        // Rounds to whole frames. For example, 0.5 s gives 15 frames, while 0.01 s rounds to 0, so
        // nothing is stepped. A zero or negative time also steps nothing.
        for (int i = (int)Math.Round(seconds / Frame); i > 0; i--) Engine.Step(Frame);
    }

    /// <summary>Runs one command and returns what happened meanwhile: the log, then what was asked for.</summary>
    public string Run(string line)
    {
        // Empty entries are dropped, so extra spaces do not shift argument positions. Only spaces
        // separate words.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Invariant culture makes "1.5" parse the same on any system. A missing argument throws
        // IndexOutOfRangeException and a non-number throws FormatException, both out of Run.
        float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        Vector3 Point() => new(Number(1), Number(2), Number(3));
        string shown = null;
        switch (words.FirstOrDefault())
        {
            // A blank line runs no frame and only returns the log so far. Program uses this to
            // print the boot log.
            case null: break;
            case "wait": Wait(Number(1)); break;
            // A pressed key stays down across later commands until release or hold lets it go.
            case "press": Keys[words[1]].Press(true); Wait(Frame); break;
            case "release": Keys[words[1]].Press(false); Wait(Frame); break;
            // For example, "hold mouse1 1" keeps the button down for 30 frames, then releases it
            // and runs one more frame.
            case "hold": Keys[words[1]].Press(true); Wait(Number(2)); Keys[words[1]].Press(false); Wait(Frame); break;
            case "click":
                // [5..] drops "click" and keeps the rest of the trimmed line with its inner
                // spaces. So "click Buy item" clicks the label "Buy item", which the split words
                // could not carry.
                string text = line.Trim()[5..].Trim();
                // The click happens only if a drawn line reads exactly button "label". Otherwise
                // no frame passes and the message is returned instead.
                if (!GUI.Drawn.Any(d => d.Trim() == $"button \"{text}\"")) shown = $"No button \"{text}\" on screen.";
                else { GUI.Click(text); Wait(Frame); }
                break;
            case "slide": GUI.Slide(Number(1)); Wait(Frame); break;
            case "drag": GUI.Drag(new Vector2(Number(1), Number(2)), new Vector2(Number(3), Number(4))); Wait(Frame); break;
            // PlayerCamera turns toward this point in its next Update and then clears it, so each
            // look lasts one frame.
            case "look": Player.CamObject.GetComponent<PlayerCamera>().LookAt = Point(); Wait(Frame); break;
            // This moves the player by setting its position; nothing walks.
            case "walk": Player.transform.position = Point(); Wait(Frame); break;
            // Calls Throw directly, without going through input.
            case "throw": Player.Holding.Throw(); Wait(Frame); break;
            // Sets the selected slot. Inventory.Refresh then makes that slot's item the held one.
            case "slot": Player.Inventory.ServerSetSyncedCurSlot(int.Parse(words[1])); Wait(Frame); break;
            case "creature": AddCreature(Point()); break;
            // Sets money directly; no frame passes.
            case "money": MoneyManager.Instance.Money = int.Parse(words[1]); break;
            case "screen": shown = string.Join("\n", GUI.Drawn); break;
            case "status": shown = Status(); break;
            default: shown = "Unknown command: " + line.Trim(); break;
        }
        var output = new StringBuilder();
        // The log comes first and is cleared after, so each line is returned by exactly one Run.
        foreach (string logged in Debug.Lines) output.AppendLine(logged);
        Debug.Lines.Clear();
        if (shown != null) output.AppendLine(shown);
        return output.ToString();
    }

    string Status()
    {
        var status = new StringBuilder($"Money: ${MoneyManager.Instance.Money}\n");
        for (int i = 0; i < Hotbar.Length; i++)
        {
            InventorySlot slot = Hotbar[i];
            // Counts as shown only when a child with that exact name exists under the slot's image
            // and is itself active.
            bool icon = slot._itemImage.transform.Find("Boom Dynamite Hotbar Icon")?.gameObject.activeSelf == true;
            status.AppendLine($"Slot {i}{(Player.Inventory._syncedCurSlot.Value == i ? " (selected)" : "")}: "
                + (slot.Item == null ? "empty" : slot.Item.GetName()) + $", icon {(icon ? "shown" : "none")}, preview {(slot._renderer.enabled ? "shown" : "hidden")}");
        }
        status.AppendLine($"Camera: at {Player.CamObject.position}, looking {Player.CamObject.forward}; cursor {Cursor.lockState}, inputs {(Player.BlockInputs ? "blocked" : "free")}");
        foreach (DeviceState device in Plugin.Instance.Devices)
        {
            // Matches a device to a live explosive by object ID. If the explosive is gone, this
            // gives null and no bubble is reported.
            var explosive = Object.FindObjectsByType<Explosive>().FirstOrDefault(e => e.GetComponent<NetworkObject>().ObjectId == device.objectId);
            bool bubble = explosive?.transform.Find("MineDetectionBubble")?.GetComponent<Renderer>().enabled == true;
            status.AppendLine($"Device: {(DeviceKind)device.kind} at {device.position}, deployed {device.deployed}, armed {device.armed}, activated {Plugin.Activated(explosive)}{(bubble ? ", detection bubble shown" : "")}");
        }
        foreach (SuperBlastVisual blast in Object.FindObjectsByType<SuperBlastVisual>())
            status.AppendLine(FormattableString.Invariant($"{blast.name} at {blast.transform.position}, {blast.transform.localScale.x:0.0} m across"));
        foreach (Creature creature in Object.FindObjectsByType<Creature>()) status.AppendLine($"{creature.name}: {creature.Hp} HP{(creature.IsDead ? ", dead" : "")}");
        foreach (Player player in Object.FindObjectsByType<Player>()) status.AppendLine($"{player.name}: {player.Vitals.Health} HP{(player.Dying.IsDead ? ", dead" : "")}");
        // TrimEnd drops the last newline, so the AppendLine in Run leaves exactly one.
        return status.ToString().TrimEnd();
    }
}
