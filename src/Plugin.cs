/*
 * Adds four explosive items (Super Dynamite, Nuke, Time Bomb and Proximity Mine) to a
 * FishNet-networked game. It clones a vanilla explosive prefab, rewrites its private fields by
 * reflection, and registers each copy under its own item ID and prefab collection. Key holds and
 * shop clicks on the local player become JSON commands, which a host runs directly and a remote
 * client sends as string broadcasts. The server checks each command, keeps the DeviceState list,
 * ticks nuke countdowns and mine triggers, and rebroadcasts the list as a snapshot. Nuke and super
 * detonations go out as a separate broadcast, so each client plays the flash and muting sequence
 * itself.
 */
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BoomGoesTheDynamite
{
    /// <summary>
    /// The high execution order makes Unity run this component's Update after scripts that have a
    /// lower order value.
    /// </summary>
    [BepInPlugin(Guid, "Boom goes the Dynamite", "0.2.4")]
    [DefaultExecutionOrder(29400)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin ID and the Harmony instance ID, so the UnpatchAll call
        /// in OnDestroy removes only the patches made under this ID.
        /// </summary>
        public const string Guid = "torridex.howtofish.boomgoesthedynamite";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// On the server this list is the authoritative state, keyed by NetworkObject.ObjectId. On
        /// a pure client, each received snapshot replaces it wholesale.
        /// </summary>
        public readonly List<DeviceState> Devices = new();
        /// <summary>
        /// Every parallel array below is indexed by DeviceKind: 0 Super, 1 Nuke, 2 Timer, 3 Mine.
        /// Kind returns an index into Ids, so the order of all of them must stay in step with that
        /// enum.
        /// </summary>
        public static readonly byte[] Ids = { 237, 236, 235, 234 };
        /// <summary>
        /// RegisterPrefabs requires each of these collections to be empty, and throws rather than
        /// share one.
        /// </summary>
        public static readonly ushort[] Collections = { 42433, 42434, 42435, 42436 };
        public static readonly string[] Names = { "Super Dynamite", "Nuke", "Time Bomb", "Proximity Mine" };
        /// <summary>
        /// A purchase charges the full price. RegisterPrefabs sets the item's _worth to half of it,
        /// so for example the Nuke costs 1000 and is worth 500.
        /// </summary>
        public static readonly int[] Prices = { 100, 1000, 150, 200 };
        /// <summary>
        /// The entry at index 0 is not read, because SetExplosion gives Super three times the
        /// template's radius instead.
        /// </summary>
        public static readonly float[] DamageRadius = { 13, 250, 8, 7 };
        /// <summary>
        /// As with DamageRadius, index 0 is not read, because Super's damage is three times the
        /// template's damage, capped at 1073741823.
        /// </summary>
        public static readonly int[] Damage = { 250, 15000, 100, 110 };
        /// <summary>
        /// Stays all-null until RegisterPrefabs fills it. Update and TryRegister treat a null
        /// Prefabs[0] as "not yet registered".
        /// </summary>
        public static readonly Explosive[] Prefabs = new Explosive[4];
        private NetworkManager manager;
        private Harmony harmony;
        private bool registrationFailed;
        private string status = "";
        private bool menuOpen;
        public bool MenuOpen => menuOpen;
        /// <summary>
        /// Counter for outgoing commands. It is incremented before each use, so the first command
        /// carries 1, and Receive rejects anything not above the last value it accepted from that
        /// client.
        /// </summary>
        private int sequence;
        /// <summary>
        /// These times are all Time.unscaledTime values. Timers and hold lengths therefore ignore
        /// the game's time scale.
        /// </summary>
        private float nextState, nextTick, nextIcon, nextNukeAudio, holdFStarted, holdEStarted;
        private float nukeHoldStart, nukePickupStart;
        private bool fHolding, eHolding, holdEFired;
        private Item holdItem, nukeTarget, nukePickupTarget;
        private NPC vendor;
        private float statusUntil;
        /// <summary>
        /// Unity instance IDs of explosives whose detonation was already announced. It is cleared
        /// when the server's world changes.
        /// </summary>
        private readonly HashSet<int> detonations = new();
        /// <summary>
        /// Name of the server save that the device state belongs to. A change of save, or leaving
        /// the server role, wipes Devices and detonations.
        /// </summary>
        private string currentWorld;
        /// <summary>
        /// Highest accepted command sequence per client ID. ClientChanged drops the entry when that
        /// connection changes state.
        /// </summary>
        private readonly Dictionary<int, int> lastSequence = new();
        /// <summary>
        /// Uses the same guard as Update but has no catch, so a registration exception reaches the
        /// caller instead of setting registrationFailed.
        /// </summary>
        public void TryRegister() { if (!registrationFailed && Prefabs[0] == null) RegisterPrefabs(); }
        public void ReportRegistration(Exception error) => Logger.LogWarning($"Dynamite registration deferred: {error.Message}");
        private static string Json(object value) => JsonUtility.ToJson(value);
        private static T Parse<T>(string json) => JsonUtility.FromJson<T>(json);
        /// <summary>
        /// Requires both a matching ID and a BoomVisual component. A vanilla item that reused one
        /// of these IDs is therefore not treated as a device.
        /// </summary>
        public static bool IsBoom(Item item) => item != null && Array.IndexOf(Ids, item.ID) >= 0 && item.GetComponent<BoomVisual>() != null;
        /// <summary>
        /// For an item whose ID is not in Ids, Array.IndexOf gives -1, which casts to a value
        /// matching no named kind.
        /// </summary>
        public static DeviceKind Kind(Item item) => (DeviceKind)Array.IndexOf(Ids, item.ID);
        /// <summary>
        /// Returns null for a null item, for an item without a NetworkObject, or when no state
        /// shares its ObjectId.
        /// </summary>
        public DeviceState Find(Item item)
        {
            if (item == null) return null;
            var net = item.GetComponent<NetworkObject>();
            return net == null ? null : Devices.FirstOrDefault(s => s.objectId == net.ObjectId);
        }
        private static FieldInfo Field(Type type, string name) => AccessTools.Field(type, name);
        /// <summary>
        /// Reads the private activation flag by reflection. A null explosive counts as not
        /// activated.
        /// </summary>
        public static bool Activated(Explosive explosive) => explosive != null && (bool)Field(typeof(Explosive), "_isActivated").GetValue(explosive);
        /// <summary>
        /// Reads the private countdown value by reflection, and returns 0 for a null explosive.
        /// </summary>
        public static float Remaining(Explosive explosive) => explosive == null ? 0 : (float)Field(typeof(Explosive), "_timeUntilExplosion").GetValue(explosive);

        /// <summary>
        /// Each custom broadcast goes over the wire as one string: JSON for the command, state and
        /// flash messages, and plain text for replies. These serializers are set up before any
        /// network handler is registered in Update.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            GenericWriter<CommandMessage>.SetWrite((w, v) => w.WriteString(v.json));
            GenericReader<CommandMessage>.SetRead(r => new CommandMessage { json = r.ReadStringAllocated() });
            GenericWriter<StateMessage>.SetWrite((w, v) => w.WriteString(v.json));
            GenericReader<StateMessage>.SetRead(r => new StateMessage { json = r.ReadStringAllocated() });
            GenericWriter<ReplyMessage>.SetWrite((w, v) => w.WriteString(v.text));
            GenericReader<ReplyMessage>.SetRead(r => new ReplyMessage { text = r.ReadStringAllocated() });
            GenericWriter<NukeFlashMessage>.SetWrite((w, v) => w.WriteString(v.json));
            GenericReader<NukeFlashMessage>.SetRead(r => new NukeFlashMessage { json = r.ReadStringAllocated() });
            // Update repeats this call every five seconds, so a load attempt is not limited to
            // startup.
            NukeAudio.EnsureLoaded(this);
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Boom goes the Dynamite 0.2.4 loaded.");
        }

        /// <summary>
        /// Detaches every handler from the previous manager before attaching to the current one.
        /// This stops handlers from piling up when the manager is replaced, and leaves none on a
        /// stale manager. The true argument on the server registration makes FishNet accept
        /// commands only from authenticated clients.
        /// </summary>
        private void RegisterNetwork()
        {
            if (manager != null)
            {
                manager.ServerManager.UnregisterBroadcast<CommandMessage>(Receive);
                manager.ServerManager.OnRemoteConnectionState -= ClientChanged;
                manager.ClientManager.UnregisterBroadcast<StateMessage>(ReceiveState);
                manager.ClientManager.UnregisterBroadcast<ReplyMessage>(ReceiveReply);
                manager.ClientManager.UnregisterBroadcast<NukeFlashMessage>(ReceiveFlash);
            }
            manager = InstanceFinder.NetworkManager;
            // With no manager, the field stays null. Update then compares again on the next frame
            // and retries once a manager exists.
            if (manager == null) return;
            manager.ServerManager.RegisterBroadcast<CommandMessage>(Receive, true);
            manager.ServerManager.OnRemoteConnectionState += ClientChanged;
            manager.ClientManager.RegisterBroadcast<StateMessage>(ReceiveState);
            manager.ClientManager.RegisterBroadcast<ReplyMessage>(ReceiveReply);
            manager.ClientManager.RegisterBroadcast<NukeFlashMessage>(ReceiveFlash);
        }

        /// <summary>
        /// Runs once per frame in this order: rebind to the network manager, try prefab
        /// registration, do throttled refreshes, handle local input, advance the nuke flash, and,
        /// on the server only, do world tracking, device ticks and state broadcasts.
        /// </summary>
        private void Update()
        {
            // Rebinding comes first, so RegisterPrefabs and Send below see the current manager.
            if (manager != InstanceFinder.NetworkManager) RegisterNetwork();
            if (!registrationFailed && Prefabs[0] == null)
            {
                // A failure sets registrationFailed, so the failing registration is not retried on
                // every frame.
                try { RegisterPrefabs(); }
                catch (Exception error) { registrationFailed = true; Logger.LogError(error); Say("Dynamite registration failed; see BepInEx log."); }
            }
            // Inventory icons refresh at most four times a second, not on every frame.
            if (Time.unscaledTime >= nextIcon)
            {
                nextIcon = Time.unscaledTime + .25f;
                BoomInventoryIcon.RefreshAll();
            }
            if (Time.unscaledTime >= nextNukeAudio)
            {
                nextNukeAudio = Time.unscaledTime + 5;
                NukeAudio.EnsureLoaded(this);
            }
            var player = Player.LocalPlayer;
            vendor = FocusedVendor(player);
            var kb = Keyboard.current;
            if (kb != null)
            {
                // While the player holds a nuke or looks at a deployed one, F belongs to nuke
                // activation, so the shop hold is suppressed.
                bool placingNuke = player != null && ((IsBoom(player.Holding.HeldItem) && Kind(player.Holding.HeldItem) == DeviceKind.Nuke) || RayNuke(player) != null);
                // Opening the shop takes an 0.8-second F hold on a focused vendor. For example, a
                // press at t=10.0 opens the menu on the first frame at or after t=10.8 if F is
                // still down and the vendor is still focused.
                if (vendor != null && !placingNuke && !menuOpen && kb.fKey.wasPressedThisFrame) { fHolding = true; holdFStarted = Time.unscaledTime; }
                if (fHolding && kb.fKey.isPressed && vendor != null && !placingNuke && Time.unscaledTime - holdFStarted >= .8f) { fHolding = false; OpenMenu(); }
                // Releasing F, losing the vendor, or switching to nuke placement cancels the shop
                // hold, and the next attempt needs a fresh press.
                if (!kb.fKey.isPressed || vendor == null || placingNuke) fHolding = false;
                // While a menu is open, keys drive only the menu, so E and F cannot deploy,
                // activate or pick up anything.
                if (!menuOpen)
                {
                    UpdateHeldInteraction(kb, player);
                    UpdateNukeActivation(kb, player);
                    UpdateNukePickup(kb, player);
                }
                if (menuOpen && kb.escapeKey.wasPressedThisFrame) CloseMenu();
            }
            UpdateFlash();
            if (InstanceFinder.IsServerStarted)
            {
                var save = SaveManager.CurServerSave?.Name;
                // A different save name, including a change to or from null, resets all device
                // bookkeeping so states from another world do not carry over.
                if (currentWorld != save) { currentWorld = save; detonations.Clear(); Devices.Clear(); }
                // Device logic ticks every 0.15 s and snapshots go out every 0.35 s. Execute and
                // ServerTick also call Broadcast directly when something changes.
                if (Time.unscaledTime >= nextTick) { nextTick = Time.unscaledTime + .15f; ServerTick(); }
                if (Time.unscaledTime >= nextState) { nextState = Time.unscaledTime + .35f; Broadcast(); }
            }
            else if (currentWorld != null)
            {
                // Runs once when this instance stops being the server. A pure client never sets
                // currentWorld, so its snapshot-fed list is not cleared here.
                currentWorld = null; detonations.Clear(); Devices.Clear();
            }
        }

        /// <summary>
        /// Builds a new ExplosionInfo and copies every non-readonly instance field into it, public
        /// or not. SetExplosion therefore edits this fresh object instead of the one returned by
        /// GetExplosionInfo. The compiler-made backing field for HasExploded is then reset, so the
        /// copy starts unexploded.
        /// </summary>
        private static ExplosionInfo CopyExplosion(ExplosionInfo source)
        {
            var copy = new ExplosionInfo();
            foreach (var field in typeof(ExplosionInfo).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsInitOnly) field.SetValue(copy, field.GetValue(source));
            Field(typeof(ExplosionInfo), "<HasExploded>k__BackingField")?.SetValue(copy, false);
            return copy;
        }
        /// <summary>
        /// Gives an item its kind's blast numbers. Super gets three times the template's damage
        /// (capped at 1073741823) and three times its radius; other kinds take the values from
        /// Damage and DamageRadius. Using the stored vanilla values, and not the item's current
        /// ones, keeps repeated calls from compounding the multiplier. As an example, a template
        /// radius of 5 gives Super a radius of 15 and a force radius of 16.5.
        /// </summary>
        internal static void SetExplosion(Explosive item, DeviceKind kind)
        {
            var info = CopyExplosion(item.GetExplosionInfo());
            int i = (int)kind, damage = kind == DeviceKind.Super ? Math.Min(1073741823, (vanillaDamage > 0 ? vanillaDamage : info.Damage) * 3) : Damage[i];
            float radius = kind == DeviceKind.Super ? (vanillaRadius > 0 ? vanillaRadius : info.DamageRadius) * 3 : DamageRadius[i];
            Field(typeof(ExplosionInfo), "_damage").SetValue(info, damage);
            Field(typeof(ExplosionInfo), "damageRadius").SetValue(info, radius);
            // The force radius is always 10% past the damage radius, so the Nuke's 250 becomes
            // 275.
            Field(typeof(ExplosionInfo), "_forceRadius").SetValue(info, radius * 1.1f);
            // Only the nuke gets a louder explosion sound: three times the vanilla volume, but
            // never below 1.
            if (kind == DeviceKind.Nuke) Field(typeof(ExplosionInfo), "_explosionSoundVol").SetValue(info, Mathf.Max(1, vanillaSoundVolume * 3));
            Field(typeof(Explosive), "_explosionInfo").SetValue(item, info);
            // Every kind but the mine gets 5 seconds here; the real time bomb delay is written
            // later by Arm from the chosen timer.
            Field(typeof(Explosive), "_forcedExplosionDelay").SetValue(item, kind == DeviceKind.Mine ? .5f : 5);
            // After activation, a mine fuses for 0.5 s, a nuke for 10 s, and other kinds for 5 s.
            Field(typeof(Explosive), "_activatedExplosionDelay").SetValue(item, kind == DeviceKind.Mine ? .5f : kind == DeviceKind.Nuke ? 10f : 5);
            // Only Super can be activated directly by the player. The other kinds are started
            // through Arm.
            Field(typeof(Explosive), "_activatable").SetValue(item, kind == DeviceKind.Super);
            if (kind == DeviceKind.Super) Field(typeof(Explosive), "_fuseLightPercent").SetValue(item, 0f);
        }
        /// <summary>
        /// The template's damage, radius and sound volume are captured by RegisterPrefabs before
        /// any clone is changed. SetExplosion then bases its multipliers on them.
        /// </summary>
        private static int vanillaDamage;
        private static float vanillaRadius;
        private static float vanillaSoundVolume;
        /// <summary>
        /// Set true only around the deploy steps in Execute, and cleared again in a finally block.
        /// </summary>
        public static bool SuppressDrop;

        /// <summary>
        /// Reads GameInfo's private static item tables. It returns quietly (so Update retries on a
        /// later frame) when there is no network manager, no items yet, or no usable template. The
        /// template is the lowest-ID item whose exact type is Explosive, not a subclass, that has a
        /// NetworkObject and is not already one of these devices.
        /// </summary>
        private void RegisterPrefabs()
        {
            if (InstanceFinder.NetworkManager == null) return;
            var all = (Dictionary<byte, Item>)Field(typeof(GameInfo), "_idToSpawnable").GetValue(null);
            if (all.Count == 0) return;
            var template = all.Values.OfType<Explosive>().Where(e => e.GetType() == typeof(Explosive) && e.GetComponent<NetworkObject>() != null && e.GetComponent<BoomVisual>() == null).OrderBy(e => e.ID).FirstOrDefault();
            if (template == null) return;
            vanillaDamage = template.GetExplosionInfo().Damage;
            vanillaRadius = template.GetExplosionInfo().DamageRadius;
            vanillaSoundVolume = template.GetExplosionInfo().ExplosionSoundVol;
            // All four IDs and collections are checked before anything is added, so a clash stops
            // registration without a partial set. Update then sets registrationFailed and stops
            // retrying.
            for (int i = 0; i < 4; i++)
                if (all.ContainsKey(Ids[i])) throw new Exception($"Item ID {Ids[i]} is occupied by another mod.");
                else if (manager.GetPrefabObjects<SinglePrefabObjects>(Collections[i], true).GetObjectCount() != 0) throw new Exception($"Prefab collection {Collections[i]} is occupied.");
            // The clones are parented under an inactive holder, so they stay inactive in the
            // hierarchy. DontDestroyOnLoad keeps them across scene loads.
            var holder = new GameObject("Boom Dynamite prefab storage");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // Store each copy in its own spawnable prefab collection.
            for (int i = 0; i < 4; i++)
            {
                var kind = (DeviceKind)i;
                var item = UnityEngine.Object.Instantiate(template, holder.transform);
                item.name = Names[i];
                // ID, cost, sale worth, money-NPC flag and held pose are written into private Item
                // fields by reflection.
                Field(typeof(Item), "_id").SetValue(item, Ids[i]);
                Field(typeof(Item), "_cost").SetValue(item, Prices[i]);
                Field(typeof(Item), "_worth").SetValue(item, Prices[i] / 2);
                Field(typeof(Item), "_ignoredByMoneyNPC").SetValue(item, false);
                Field(typeof(Item), "_heldPos").SetValue(item, new Vector3(.18f, -.34f, .7f));
                Field(typeof(Item), "_heldRot").SetValue(item, new Vector3(0, 25, 0));
                SetExplosion(item, kind);
                // Hides the template's own meshes. BoomVisual.Build adds the device's geometry,
                // and the _renderers list below keeps only enabled renderers, which leaves the
                // hidden vanilla ones out.
                foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                var visual = item.gameObject.AddComponent<BoomVisual>();
                visual.Build(kind);
                Field(typeof(Item), "_renderers").SetValue(item, visual.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList());
                // Vanilla inventory meshes may come from a SkinnedMeshRenderer; our visual uses
                // ordinary geometry, so give the inventory slot its scaled-down duplicate explicitly.
                Field(typeof(Item), "_mesh").SetValue(item, visual.InventoryMesh);
                Field(typeof(Item), "_inventoryMeshScale").SetValue(item, .7f);
                Field(typeof(Item), "_inventoryMeshPos").SetValue(item, Vector3.zero);
                Field(typeof(Item), "_inventoryMeshRot").SetValue(item, new Vector3(20, 35, 0));
                var spawnable = item.GetComponent<NetworkObject>();
                // The copy is marked spawnable so the server can Spawn instances of it in
                // Execute's buy branch.
                spawnable.SetIsSpawnable(true);
                PrefabObjects collection = manager.GetPrefabObjects<SinglePrefabObjects>(Collections[i], true);
                // The same collection test as the loop above, repeated just before the object is
                // added.
                if (collection.GetObjectCount() != 0) throw new Exception($"Prefab collection {Collections[i]} is occupied.");
                collection.AddObject(spawnable, false, true);
                // The item is entered into three GameInfo tables. The spawn-name key is the
                // lower-cased kind, such as "boomdynamite_nuke".
                all.Add(Ids[i], item);
                ((Dictionary<byte, Item>)Field(typeof(GameInfo), "_allItems").GetValue(null)).Add(Ids[i], item);
                ((Dictionary<string, Item>)Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null)).Add("boomdynamite_" + kind.ToString().ToLowerInvariant(), item);
                // Prefabs[i] is filled last for each kind. Once Prefabs[0] is set, Update and
                // TryRegister stop calling this method.
                Prefabs[i] = item;
            }
            Logger.LogInfo("Registered four Boom Dynamite explosive items.");
        }
        /// <summary>
        /// Returns the lowest inventory slot with no entry or a null entry, or -1 when all slots
        /// are taken. The slot count comes from a private method called by reflection.
        /// </summary>
        private int OpenSlot(Player player)
        {
            int total = (int)AccessTools.Method(typeof(PlayerInventory), "GetTotalSlots").Invoke(player.Inventory, null);
            for (byte i = 0; i < total; i++) if (!player.Inventory._items.TryGetValue(i, out var held) || held == null) return i;
            return -1;
        }

        // A client ID that joins or leaves starts its sequence afresh, since the next client may
        // get it.
        private void ClientChanged(NetworkConnection connection, RemoteConnectionStateArgs args) => lastSequence.Remove(connection.ClientId);
        /// <summary>
        /// Server handler for client commands. Empty messages, and messages over 2000 characters,
        /// are dropped before parsing. The sequence is stored before Execute runs, so a command
        /// that fails still uses up its number.
        /// </summary>
        private void Receive(NetworkConnection connection, CommandMessage message, Channel channel)
        {
            if (!InstanceFinder.IsServerStarted || string.IsNullOrEmpty(message.json) || message.json.Length > 2000) return;
            try
            {
                var cmd = Parse<DeviceCommand>(message.json);
                if (cmd == null || cmd.sequence <= 0) return;
                // Rejects sequences that are repeated or out of date. For example, if a client's
                // last accepted sequence was 7, an incoming 7 or 5 is dropped, while 8 is run and
                // stored.
                if (lastSequence.TryGetValue(connection.ClientId, out int last) && cmd.sequence <= last) return;
                lastSequence[connection.ClientId] = cmd.sequence;
                // The command runs as the Player owned by the sending connection. If that
                // connection owns no player, the command is dropped.
                var player = FindObjectsByType<Player>().FirstOrDefault(p => p.Owner == connection);
                if (player != null) Execute(player, cmd, connection);
            }
            catch (Exception error) { Logger.LogWarning("Rejected dynamite request: " + error.Message); }
        }
        /// <summary>
        /// Client handler for snapshots. A host ignores it, because its own Devices list is already
        /// the server's list.
        /// </summary>
        private void ReceiveState(StateMessage message, Channel channel)
        {
            if (InstanceFinder.IsServerStarted || string.IsNullOrEmpty(message.json)) return;
            var snapshot = Parse<DeviceSnapshot>(message.json);
            if (snapshot == null || snapshot.devices == null) return;
            Devices.Clear(); Devices.AddRange(snapshot.devices);
            foreach (var state in Devices)
            {
                // Only the time bomb needs extra local work: the server's chosen timer is copied
                // onto the matching local Explosive.
                if (state.kind != (byte)DeviceKind.Timer) continue;
                var timer = FindItem(state.objectId) as Explosive;
                if (timer != null)
                    // Drive the vanilla countdown text from the server snapshot.
                    Field(typeof(Explosive), "_forcedExplosionDelay").SetValue(timer, (float)state.timer);
            }
        }

        /// <summary>
        /// Shows the server's text reply in the local status box for four seconds.
        /// </summary>
        private void ReceiveReply(ReplyMessage message, Channel channel) => Say(message.text);
        private void ReceiveFlash(NukeFlashMessage message, Channel channel)
        {
            // A host skips this because OnDetonation has already shown the effect locally.
            if (InstanceFinder.IsServerStarted || string.IsNullOrEmpty(message.json)) return;
            try { var effect = Parse<DetonationEvent>(message.json); if (effect != null) ShowDetonation(effect); }
            catch (Exception error) { Logger.LogWarning("Invalid detonation event: " + error.Message); }
        }
        /// <summary>
        /// Sends the whole Devices list to every authenticated client as one JSON snapshot.
        /// </summary>
        private void Broadcast() { if (manager != null) manager.ServerManager.Broadcast(new StateMessage { json = Json(new DeviceSnapshot { devices = Devices }) }, true); }
        private void Say(string message) { status = message; statusUntil = Time.unscaledTime + 4; }
        /// <summary>
        /// A null connection means the command came from the host through Send, and a local
        /// connection is the host's own, so both are answered on screen. Any other connection gets
        /// a targeted broadcast.
        /// </summary>
        private void Reply(NetworkConnection connection, string message) { if (connection == null || connection.IsLocalClient) Say(message); else manager.ServerManager.Broadcast(connection, new ReplyMessage { text = message }, true); }

        /// <summary>
        /// Builds a command for the local player. A host runs it directly with a null connection,
        /// which skips Receive's size and sequence checks. A client sends it only while its client
        /// side is started. Commands that name no item carry object ID 0.
        /// </summary>
        private void Send(string action, int kind = 0, Item item = null, Vector3 position = default, Vector3 normal = default, int timer = 5)
        {
            var player = Player.LocalPlayer;
            if (player == null) return;
            var net = item == null ? null : item.GetComponent<NetworkObject>();
            var cmd = new DeviceCommand { action = action, kind = kind, objectId = net == null ? 0 : net.ObjectId, position = position, normal = normal, timer = timer, sequence = ++sequence };
            if (InstanceFinder.IsServerStarted) Execute(player, cmd, null);
            else if (manager != null && InstanceFinder.IsClientStarted) manager.ClientManager.Broadcast(new CommandMessage { json = Json(cmd) });
        }
        /// <summary>
        /// Scans every Item in the scene for a device with this network object ID. The cost grows
        /// with the number of items.
        /// </summary>
        private Item FindItem(int objectId) => FindObjectsByType<Item>().FirstOrDefault(i => IsBoom(i) && i.GetComponent<NetworkObject>().ObjectId == objectId);
        /// <summary>
        /// Server check of a client's claimed surface. The point and normal must be finite, the
        /// normal must be at least about 0.71 long, and the point must be within 8.5 m of the
        /// camera. The client itself looks only 8 m out, which leaves some slack. A nuke also needs
        /// a normal whose y component is at least cos 30° ≈ 0.866, meaning a slope of at most 30°.
        /// </summary>
        private bool ValidSurface(Player player, DeviceCommand cmd, Item item)
        {
            if (!Finite(cmd.position) || !Finite(cmd.normal) || cmd.normal.sqrMagnitude < .5f || player.CamObject == null || Vector3.Distance(player.CamObject.position, cmd.position) > 8.5f) return false;
            if (Kind(item) == DeviceKind.Nuke && cmd.normal.normalized.y < (float)Math.Cos(30 * Mathf.Deg2Rad)) return false;
            // Casts from 0.25 m above the point back along the normal for 0.55 m, reaching 0.3 m
            // past the point. The first hit that is not this item or a player, and whose normal is
            // within about 45° of the claim (dot > 0.7), confirms the surface. A claimed floor
            // that is really a wall gives a dot near 0 and fails.
            foreach (var hit in Physics.RaycastAll(cmd.position + cmd.normal.normalized * .25f, -cmd.normal.normalized, .55f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<Item>() == item || hit.collider.GetComponentInParent<Player>() != null) continue;
                if (Vector3.Dot(hit.normal, cmd.normal.normalized) > .7f) return true;
            }
            return false;
        }
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        /// <summary>
        /// Runs one command for a player on the server. Buy needs no item. Activate and pickup act
        /// on a nuke the player may not hold. Deploy needs the item in hand. Any exception is
        /// logged and answered with a generic failure reply.
        /// </summary>
        private void Execute(Player player, DeviceCommand cmd, NetworkConnection connection)
        {
            if (player.Dying.IsDead) return;
            try
            {
                if (cmd.action == "buy")
                {
                    // The kind must index a registered prefab, and the buyer's camera must be
                    // within 7 m of a money vendor's interaction point.
                    int kind = cmd.kind; if (kind < 0 || kind >= 4 || Prefabs[kind] == null || !NearMoneyVendor(player)) { Reply(connection, "Stay near a shopkeeper to buy dynamite."); return; }
                    int slot = OpenSlot(player); if (slot < 0) { Reply(connection, "Free an inventory slot first."); return; }
                    // Money is charged before spawning; the catch below refunds it and despawns the
                    // item if any later step throws, then rethrows to the outer handler.
                    if (!Wallet.Charge(player, Prices[kind])) { Reply(connection, "Not enough money."); return; }
                    Explosive newItem = null;
                    try
                    {
                        // The new item spawns one metre above the player, under the server's
                        // dynamic object holder, before it is moved into the inventory.
                        newItem = UnityEngine.Object.Instantiate(Prefabs[kind], player.transform.position + Vector3.up, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
                        newItem.LoadFromSave(new SavedItem { Exists = true, ItemID = Ids[kind], BettingMultiplier = 1f, Weight = 1f, KillScoreMultiplier = 1f });
                        InstanceFinder.ServerManager.Spawn(newItem.gameObject);
                        newItem.SetSyncedHolder(player, true);
                        player.Inventory.AddItem((byte)slot, newItem);
                        // Confirm the vanilla holder/inventory path accepted this item. Without this,
                        // exceptions inside SetSyncedHolder (for example while the game resets the
                        // previous held item) could leave an orphan spawned with no local copy or icon.
                        if (!player.Inventory.HasItemInInventory(newItem)) throw new Exception("Inventory rejected the item.");
                        Reply(connection, $"{Names[kind]} purchased for ${Prices[kind]}.");
                    }
                    catch { Wallet.Credit(player, Prices[kind]); if (newItem != null) InstanceFinder.ServerManager.Despawn(newItem.gameObject); throw; }
                    return;
                }
                var itemRef = FindItem(cmd.objectId);
                if (itemRef == null) { Reply(connection, "Explosive unavailable."); return; }
                var kindEnum = Kind(itemRef);
                if (cmd.action == "activate")
                {
                    // Only nukes have a hold-to-activate step. Other kinds are ignored without a
                    // reply.
                    if (kindEnum != DeviceKind.Nuke) { return; }
                    var existingState = Find(itemRef);
                    bool holderActive = itemRef.SyncedHolder == player;
                    // A nuke activated while still in hand has no state yet, so one is created for
                    // it here.
                    if (existingState == null && holderActive)
                    {
                        existingState = new DeviceState { objectId = cmd.objectId, kind = (byte)DeviceKind.Nuke };
                        Devices.Add(existingState);
                    }
                    // Activation happens once. A nuke that is neither deployed nor held by this
                    // player cannot be activated.
                    if (existingState == null || existingState.activationStarted || (!existingState.deployed && !holderActive)) return;
                    // For a deployed nuke, the camera must be within 5.5 m and aimed within
                    // roughly 41° (dot ≥ 0.75) of a point 0.45 m above the nuke.
                    if (!holderActive && (player.CamObject == null || Vector3.Distance(player.CamObject.position, itemRef.transform.position) > 5.5f || Vector3.Dot(player.CamObject.forward, (itemRef.transform.position + Vector3.up * .45f - player.CamObject.position).normalized) < .75f)) { Reply(connection, "Look at the deployed nuke from nearby."); return; }
                    existingState.activationStarted = true;
                    // ServerTick waits until the activation voice clip has finished before
                    // starting the 10-second countdown.
                    existingState.voiceEndsAt = Time.unscaledTime + NukeAudio.Duration;
                    Broadcast();
                    Reply(connection, "Nuke activated. Get clear!");
                    return;
                }
                // Only a deployed nuke that nobody holds can be picked up, and with the same
                // distance and aim rule as activation.
                if (cmd.action == "pickup")
                {
                    var existingState = Find(itemRef);
                    if (kindEnum != DeviceKind.Nuke || existingState == null || !existingState.deployed || itemRef.SyncedHolder != null) { Reply(connection, "That nuke is not deployed."); return; }
                    if (player.CamObject == null || Vector3.Distance(player.CamObject.position, itemRef.transform.position) > 5.5f || Vector3.Dot(player.CamObject.forward, (itemRef.transform.position + Vector3.up * .45f - player.CamObject.position).normalized) < .75f) { Reply(connection, "Look at the deployed nuke from nearby."); return; }
                    int slot = OpenSlot(player);
                    // With no free slot, the nuke can still go straight into empty hands. That
                    // needs no held item, no pending held item, and no selected inventory item.
                    bool canUseHands = player.Holding.HeldItem == null && player.Holding.UninitializedHeldItem == null && player.Inventory.SyncedCurItem == null;
                    if (slot < 0 && !canUseHands) { Reply(connection, "Free an inventory slot or empty your hands first."); return; }
                    existingState.deployed = false;
                    itemRef.RigidbodySync.SetKinematic(false);
                    // The selected slot is read before AddItem can change it, so it can be
                    // restored afterwards.
                    int selected = player.Inventory._syncedCurSlot.Value;
                    itemRef.SetSyncedHolder(player, true);
                    if (slot >= 0) player.Inventory.AddItem((byte)slot, itemRef);
                    itemRef.ReconcileLocalHolderWithSyncedHolder();
                    // Restore the player's own selected slot.
                    if (slot >= 0) player.Inventory.ServerSetSyncedCurSlot(selected);
                    // An already activated nuke keeps its state, so ServerTick continues its
                    // countdown while it is carried.
                    if (!existingState.activationStarted) Devices.Remove(existingState);
                    Broadcast(); Reply(connection, "Nuke picked up."); return;
                }
                // Deploy needs the item in this player's hands. Super Dynamite is lit and thrown
                // instead, so it is refused here.
                if (itemRef.SyncedHolder != player || kindEnum == DeviceKind.Super) { Reply(connection, "Hold that explosive before placing it."); return; }
                if (cmd.action == "deploy")
                {
                    if (!ValidSurface(player, cmd, itemRef)) { Reply(connection, kindEnum == DeviceKind.Nuke ? "Place the nuke on level ground or a slope under 30 degrees." : "Look at a surface within 8 metres."); return; }
                    // SuppressDrop stays true for the whole removal sequence and is cleared in
                    // finally, even if one of these calls throws.
                    SuppressDrop = true;
                    try
                    {
                        itemRef.SpawnFromInventory();
                        player.Inventory.RemoveItem(itemRef);
                        if (itemRef.Holder != null) itemRef.Drop();
                        itemRef.SetSyncedHolder(null, true);
                        itemRef.ReconcileLocalHolderWithSyncedHolder();
                        // Drop/shop/clear owner events clear only the local hand.
                        // The persistent Explosive component can still retain the
                        // old transform parent and be counted as held by the server.
                        if (player.Holding.HeldItem == itemRef)
                        {
                            player.Hands.DropItem(false, itemRef);
                            player.Holding.DropItem(false, itemRef);
                            player.Holding.SetHeldItem(null);
                        }
                        if (player.Holding.UninitializedHeldItem == itemRef) player.Holding.SetUninitializedHeldItem(null);
                    }
                    finally { SuppressDrop = false; }
                    // A redeployed device reuses its state. Nukes keep their activation flags, so
                    // a nuke activated in hand and then placed keeps counting down.
                    var state = Find(itemRef); if (state == null) { state = new DeviceState { objectId = cmd.objectId, kind = (byte)kindEnum }; Devices.Add(state); }
                    state.deployed = true; state.armed = false;
                    if (kindEnum != DeviceKind.Nuke) { state.activationStarted = false; state.countdownStarted = false; }
                    // A mine arms one second after deployment. The other kinds leave armAt at 0.
                    state.armAt = kindEnum == DeviceKind.Mine ? Time.unscaledTime + 1 : 0;
                    // The timer is clamped to 5–20 s, so a request of 30 becomes 20 and a request
                    // of 2 becomes 5. The device sits 4 cm out along the surface normal, tilted so
                    // its up axis follows that normal.
                    state.timer = Mathf.Clamp(cmd.timer, 5, 20); state.normal = cmd.normal.normalized;
                    state.position = cmd.position + state.normal * .04f;
                    // Server-controlled placement: clients do not run RigidbodySync object logic.
                    itemRef.RigidbodySync.ServerSetSyncedSimulator(Server.Instance.Owner);
                    itemRef.RigidbodySync.TeleportToPosRot(state.position, Quaternion.FromToRotation(Vector3.up, state.normal));
                    itemRef.RigidbodySync.SetKinematic(true);
                    Broadcast();
                    // The time bomb starts counting as soon as it lands. Mines wait for
                    // ServerTick, and nukes wait for activation.
                    if (kindEnum == DeviceKind.Timer) Arm((Explosive)itemRef, state.timer, player);
                    Reply(connection, kindEnum == DeviceKind.Timer ? $"Time Bomb deployed; {state.timer}-second timer started." : kindEnum == DeviceKind.Nuke ? "Nuke deployed. Hold F to activate or hold E to pick it up." : "Proximity Mine deployed; arming for one second.");
                }
            }
            catch (Exception error) { Logger.LogError(error); Reply(connection, "Dynamite action failed; check the BepInEx log."); }
        }
        /// <summary>
        /// Server-only. It writes the wanted delay into the private field, then forces the
        /// explosion for the given player. An explosive that is already activated is left alone, so
        /// its running countdown is not restarted.
        /// </summary>
        public static void Arm(Explosive explosive, float seconds, Player player)
        {
            if (explosive == null || !explosive.IsServerInitialized || Activated(explosive)) return;
            Field(typeof(Explosive), "_forcedExplosionDelay").SetValue(explosive, seconds);
            explosive.ForceExplode(player, false);
        }
        /// <summary>
        /// True only once the nuke has both been activated and had its countdown started by
        /// ServerTick.
        /// </summary>
        public bool CanArmNuke(Explosive item) { var s = Find(item); return s != null && s.activationStarted && s.countdownStarted; }
        /// <summary>
        /// Server-only, and only for nukes and Super. The detonation is broadcast to clients, and
        /// the host shows it locally. A nuke then kills every living Creature and Player in the
        /// scene, whatever their distance from the blast.
        /// </summary>
        public void OnDetonation(Explosive explosive)
        {
            if (!InstanceFinder.IsServerStarted || explosive == null) return;
            var kind = Kind(explosive); if (kind != DeviceKind.Nuke && kind != DeviceKind.Super) return;
            // Each detonation is handled once, keyed by the explosive's own instance, since a later
            // explosive may get the object ID of one that is gone.
            int id = explosive.GetInstanceID();
            if (!detonations.Add(id)) return;
            var effect = new DetonationEvent
            {
                kind = (byte)kind,
                position = explosive.transform.position,
                sound = explosive.GetExplosionInfo().ExplosionSoundName,
                radius = explosive.GetExplosionInfo().DamageRadius
            };
            if (manager != null)
                manager.ServerManager.Broadcast(new NukeFlashMessage { json = Json(effect) }, true);
            if (Player.LocalPlayer != null) ShowDetonation(effect);

            if (kind == DeviceKind.Nuke)
            {
                foreach (var creature in FindObjectsByType<Creature>())
                {
                    if (creature == null || creature.IsDead) continue;
                    // If normal damage leaves a creature alive, its synced _hp value is forced to
                    // 0 by reflection.
                    creature.ServerChangeHp(Mathf.Max(1, creature.Hp));
                    if (!creature.IsDead)
                    {
                        var sync = Field(typeof(Creature), "_hp")?.GetValue(creature);
                        var value = sync?.GetType().GetProperty("Value");
                        value?.SetValue(sync, 0);
                    }
                }
                foreach (var player in FindObjectsByType<Player>())
                {
                    if (player == null || player.Dying.IsDead) continue;
                    // A player who survives the huge damage without getting a DeadPlayer has their
                    // synced health set to 0 and is killed at the blast position.
                    player.Vitals.TakeDamage(1000000, Vector3.zero, effect.position, true);
                    if (player.Dying.DeadPlayer == null)
                    {
                        var sync = AccessTools.Field(typeof(PlayerVitals), "_syncedHealth")?.GetValue(player.Vitals);
                        var value = sync?.GetType().GetProperty("Value");
                        value?.SetValue(sync, 0);
                        player.Dying.ServerDie(effect.position);
                    }
                }
            }
        }
        /// <summary>
        /// Client-side effect. Super spawns its blast visual. A nuke schedules the white flash and
        /// audio mute in UpdateFlash, and plays the explosion clip twice at the camera.
        /// </summary>
        private void ShowDetonation(DetonationEvent effect)
        {
            if (effect.kind == (byte)DeviceKind.Super) { SuperBlastVisual.Spawn(effect.position, effect.radius); return; }
            if (effect.kind != (byte)DeviceKind.Nuke) return;
            // If an earlier flash has already muted audio, the saved volume is restored and its
            // ringing tone removed first. Otherwise UpdateFlash would store the muted or
            // half-faded volume as the level to return to.
            if (flashMuted)
            {
                AudioListener.volume = oldListenerVolume;
                if (aftermathTone != null) Destroy(aftermathTone.gameObject);
                aftermathTone = null;
            }
            flashActive = true; flashMuted = false;
            // Silence a few milliseconds after the bomb,
            // then fade ambient audio back over two and a half seconds.
            flashStart = Time.unscaledTime + .15f;
            if (!string.IsNullOrEmpty(effect.sound) && Player.LocalPlayer != null)
            {
                // Double the one-shot's normal summed strength without
                // changing the audio package or server item data.
                var listener = Player.LocalPlayer.CamObject != null ? Player.LocalPlayer.CamObject.position : effect.position;
                AudioManager.PlayClipAt(effect.sound, listener, false, AudioDistance.Near, 1f, .05f);
                AudioManager.PlayClipAt(effect.sound, listener, false, AudioDistance.Near, 1f, .05f);
            }
        }
        /// <summary>
        /// Drives the nuke aftermath in unscaled time. At flashStart it mutes the listener and
        /// starts a looping, non-spatial ringing tone that ignores listener volume, so it stays
        /// audible while everything else is silent. After 2 s, ambient audio fades back over 2.5 s
        /// while the tone fades out. All of it ends at 4.5 s.
        /// </summary>
        private void UpdateFlash()
        {
            if (!flashActive || Time.unscaledTime < flashStart) return;
            if (!flashMuted)
            {
                oldListenerVolume = AudioListener.volume; flashMuted = true; AudioListener.volume = 0;
                var toneObject = new GameObject("Nuke aftermath ringing");
                aftermathTone = toneObject.AddComponent<AudioSource>();
                aftermathTone.clip = NukeAudio.Tinnitus;
                aftermathTone.loop = true;
                aftermathTone.spatialBlend = 0;
                aftermathTone.ignoreListenerVolume = true;
                aftermathTone.volume = .18f;
                aftermathTone.Play();
            }
            float elapsed = Time.unscaledTime - flashStart;
            // Here k is 0 for the first 2 s and then rises to 1 at 4.5 s. For example, at an
            // elapsed time of 3.25 s, k is 0.5, the listener plays at half its old volume, and the
            // tone plays at 0.09.
            float k = Mathf.Clamp01((elapsed - 2f) / 2.5f);
            AudioListener.volume = oldListenerVolume * k;
            // The tone quietly disappears with the ambience fade.
            if (aftermathTone != null) aftermathTone.volume = .18f * (1 - k);
            if (elapsed >= 4.5f) { AudioListener.volume = oldListenerVolume; flashActive = false; flashMuted = false; if (aftermathTone != null) Destroy(aftermathTone.gameObject); aftermathTone = null; }
        }

        /// <summary>
        /// Walks Devices backwards so RemoveAt does not skip entries. A state whose item no longer
        /// exists is dropped.
        /// </summary>
        private void ServerTick()
        {
            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                var state = Devices[i]; var item = FindItem(state.objectId);
                if (item == null) { Devices.RemoveAt(i); continue; }
                // Once the activation voice clip has ended, start this nuke's own 10-second countdown.
                if (state.kind == (byte)DeviceKind.Nuke)
                {
                    // Nukes are ticked whether they are placed or held. Once the voice has ended
                    // they are armed for 10 s, credited to the item's last player, and no mine or
                    // pickup logic applies to them.
                    if (state.activationStarted && !state.countdownStarted && Time.unscaledTime >= state.voiceEndsAt)
                    {
                        state.countdownStarted = true;
                        Arm((Explosive)item, 10, item.LastPlayer);
                        Broadcast();
                    }
                    continue;
                }
                if (!state.deployed) continue;
                // A non-nuke device picked up again loses its state and must be redeployed.
                if (item.SyncedHolder != null) { Devices.RemoveAt(i); continue; }
                if (state.kind == (byte)DeviceKind.Mine && !Activated((Explosive)item))
                {
                    // A mine ignores creatures until armAt. The first tick after that marks it
                    // armed and broadcasts the change.
                    if (!state.armed) { if (Time.unscaledTime < state.armAt) continue; state.armed = true; Broadcast(); }
                    foreach (var creature in FindObjectsByType<Creature>())
                        if (creature != null && !creature.IsDead && Vector3.Distance(creature.transform.position, state.position) <= 3.5f) { Arm((Explosive)item, .5f, item.LastPlayer); Broadcast(); break; }
                }
            }
        }

        /// <summary>
        /// An NPC counts as a money vendor if its private quest list contains any quest of type
        /// Money.
        /// </summary>
        private static bool IsMoneyVendor(NPC npc) => npc != null && (Field(typeof(NPC), "_quests")?.GetValue(npc) is IEnumerable<NPCQuest> quests) && quests.Any(q => q != null && q.Type == QuestType.Money);
        /// <summary>
        /// Uses the NPC's mouth anchor if it has one, otherwise a point one metre above its origin.
        /// </summary>
        private static Vector3 VendorInteractionPoint(NPC npc) => npc.MouthPosForItems != null ? npc.MouthPosForItems.position : npc.transform.position + Vector3.up;
        /// <summary>
        /// The server-side range check for buying: any money vendor within 7 m of the camera, or of
        /// a point one metre above the player if there is no camera.
        /// </summary>
        private bool NearMoneyVendor(Player player)
        {
            if (player == null) return false; Vector3 origin = player.CamObject != null ? player.CamObject.position : player.transform.position + Vector3.up;
            return FindObjectsByType<NPC>().Any(npc => IsMoneyVendor(npc) && Vector3.Distance(origin, VendorInteractionPoint(npc)) <= 7f);
        }
        /// <summary>
        /// Finds the vendor the local player is looking at. The 5.5-metre ray passes through
        /// triggers and the player's own colliders. Only a money vendor hit before the first solid
        /// collider counts.
        /// </summary>
        private NPC FocusedVendor(Player player)
        {
            if (player == null || player.CamObject == null) return null;
            // A real non-trigger solid obscuring the NPC before any shopkeeper collider
            // cancels the shop so this cannot widen wall focus.
            foreach (var hit in Physics.RaycastAll(player.CamObject.position, player.CamObject.forward, 5.5f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<Player>() == player) continue;
                var npc = hit.collider.GetComponentInParent<NPC>();
                if (IsMoneyVendor(npc)) return npc;
                if (!hit.collider.isTrigger) break;
            }
            // Some NPC colliders cover only the body. Accept only a vendor inside the view cone.
            NPC best = null; float bestAlign = .72f;
            foreach (var npc in FindObjectsByType<NPC>())
            {
                if (!IsMoneyVendor(npc)) continue;
                var anchor = VendorInteractionPoint(npc);
                var offset = anchor - player.CamObject.position; float distance = offset.magnitude;
                if (distance > 5.5f || distance < .01f) continue;
                float alignment = Vector3.Dot(player.CamObject.forward, offset / distance);
                if (alignment > bestAlign) { best = npc; bestAlign = alignment; }
            }
            return best;
        }

        /// <summary>
        /// The first non-trigger hit within 8 m, skipping the local player and the held item.
        /// Deploy commands send its point and normal.
        /// </summary>
        private bool CrosshairSurface(Item held, out RaycastHit surface)
        {
            surface = default; var player = Player.LocalPlayer;
            if (player == null || player.CamObject == null) return false;
            foreach (var hit in Physics.RaycastAll(player.CamObject.position, player.CamObject.forward, 8f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<Player>() == player || hit.collider.GetComponentInParent<Item>() == held) continue;
                surface = hit; return true;
            }
            return false;
        }
        /// <summary>
        /// Handles E for a held device. Holding E for 0.8 s deploys a timer or mine once. Tapping E
        /// on a timer opens the timer window. Tapping E on a nuke (released in under 0.8 s) places
        /// it. Releasing E clears the hold.
        /// </summary>
        private void UpdateHeldInteraction(Keyboard kb, Player player)
        {
            if (player == null || player.BlockInputs || player.Dying.IsDead) { eHolding = false; holdItem = null; return; }
            var held = player.Holding.HeldItem;
            if (kb.eKey.wasPressedThisFrame && IsBoom(held) && (Kind(held) == DeviceKind.Timer || Kind(held) == DeviceKind.Mine || Kind(held) == DeviceKind.Nuke)) { holdItem = held; eHolding = true; holdEFired = false; holdEStarted = Time.unscaledTime; }
            if (eHolding && holdItem != null && kb.eKey.isPressed && !holdEFired && Kind(holdItem) != DeviceKind.Nuke && Time.unscaledTime - holdEStarted >= .8f)
            {
                holdEFired = true;
                // The hold belongs to the item that was in hand at the press. Switching items
                // during the hold cancels the deploy.
                if (holdItem == null || holdItem != held) return;
                if (!CrosshairSurface(holdItem, out var surface)) { Say("Look at a surface within 8 metres."); return; }
                // Sends the chosen timer for every kind. The server only applies it to the time
                // bomb after clamping it to 5–20.
                Send("deploy", 0, holdItem, surface.point, surface.normal, chosenTimer);
            }
            if (kb.eKey.wasReleasedThisFrame && eHolding && !holdEFired && holdItem == held && Kind(held) == DeviceKind.Timer) OpenTimer();
            if (kb.eKey.wasReleasedThisFrame && eHolding && !holdEFired && holdItem == held && Kind(held) == DeviceKind.Nuke && Time.unscaledTime - holdEStarted < .8f)
            {
                if (CrosshairSurface(held, out var nukeSurface)) Send("deploy", 0, held, nukeSurface.point, nukeSurface.normal, chosenTimer);
                else Say("Look at level ground to place the nuke.");
            }
            if (!kb.eKey.isPressed) { eHolding = false; holdItem = null; }
        }
        /// <returns>The deployed, unheld nuke under the crosshair, if any</returns>
        private Item RayNuke(Player player)
        {
            if (player == null || player.CamObject == null) return null;
            foreach (var hit in Physics.RaycastAll(player.CamObject.position, player.CamObject.forward, 5f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<Player>() == player) continue;
                var item = hit.collider.GetComponentInParent<Item>();
                if (IsBoom(item) && Kind(item) == DeviceKind.Nuke) {
                    var state = Find(item);
                    if (state != null && state.deployed && item.SyncedHolder == null) return item;
                }
                if (!hit.collider.isTrigger) break;
            }
            return null;
        }
        public bool LookingAtNuke() => RayNuke(Player.LocalPlayer) != null;
        /// <summary>
        /// Targets a held, not yet activated nuke, otherwise a deployed nuke under the crosshair.
        /// Holding F for 5 s sends activate, so 2.5 s shows 50%. A new target, or releasing F,
        /// resets progress. Because the start time must come from a press made while targeting, F
        /// held from earlier does not count.
        /// </summary>
        private void UpdateNukeActivation(Keyboard kb, Player player)
        {
            if (player == null || player.BlockInputs || player.Dying.IsDead) { nukeTarget = null; nukeHoldStart = 0; nukeProgress = 0; return; }
            var held = player.Holding.HeldItem;
            var target = IsBoom(held) && Kind(held) == DeviceKind.Nuke && (Find(held) == null || !Find(held).activationStarted) ? held : RayNuke(player);
            if (target != null) { var existing = Find(target); if (existing != null && existing.activationStarted) target = null; }
            if (target != nukeTarget) { nukeTarget = target; nukeHoldStart = 0; nukeProgress = 0; }
            if (target == null) return;
            if (kb.fKey.wasPressedThisFrame) nukeHoldStart = Time.unscaledTime;
            if (kb.fKey.isPressed && nukeHoldStart > 0)
            {
                nukeProgress = Mathf.Clamp01((Time.unscaledTime - nukeHoldStart) / 5);
                if (nukeProgress >= 1) { Send("activate", 0, target); nukeHoldStart = 0; nukeProgress = 0; nukeTarget = null; }
            }
            if (kb.fKey.wasReleasedThisFrame) { nukeHoldStart = 0; nukeProgress = 0; }
        }
        /// <summary>
        /// Holding E for one second on a deployed, unheld nuke sends pickup. Changing target or
        /// releasing E starts the hold over.
        /// </summary>
        private void UpdateNukePickup(Keyboard kb, Player player)
        {
            if (player == null || player.BlockInputs || player.Dying.IsDead) { nukePickupTarget = null; nukePickupStart = 0; nukePickupProgress = 0; return; }
            var target = RayNuke(player);
            if (target != nukePickupTarget) { nukePickupTarget = target; nukePickupStart = 0; nukePickupProgress = 0; }
            if (target == null) return;
            if (kb.eKey.wasPressedThisFrame) nukePickupStart = Time.unscaledTime;
            if (kb.eKey.isPressed && nukePickupStart > 0)
            {
                nukePickupProgress = Mathf.Clamp01((Time.unscaledTime - nukePickupStart) / 1);
                if (nukePickupProgress >= 1) { Send("pickup", 0, target); nukePickupStart = 0; nukePickupProgress = 0; nukePickupTarget = null; }
            }
            if (kb.eKey.wasReleasedThisFrame) { nukePickupStart = 0; nukePickupProgress = 0; }
        }
        /// <summary>
        /// The shop and timer windows share menuOpen. Unlocking the cursor and enabling mouse mode
        /// lets the player click in the window.
        /// </summary>
        private void OpenMenu() { menuOpen = true; timerOpen = false; SetWindow(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; PlayerCamera.ToggleMouse(true); }
        private void OpenTimer() { menuOpen = true; timerOpen = true; SetWindow(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; PlayerCamera.ToggleMouse(true); }
        /// <summary>
        /// The window is centred only the first time it opens. After that it reopens where the
        /// player last left it.
        /// </summary>
        private void SetWindow() { if (!windowReady) { window.x = (Screen.width - window.width) / 2f; window.y = (Screen.height - window.height) / 2f; windowReady = true; } }
        private void CloseMenu() { menuOpen = false; timerOpen = false; PlayerCamera.ToggleMouse(false); Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        /// <summary>
        /// Draws, in order: the shop prompt, the held-item hint, the nuke activation alarm and bar,
        /// the pickup prompt, the status text, the menu window, and the nuke's full-screen white
        /// flash. The flash stays opaque for 2 s, then fades over 2.5 s, in step with UpdateFlash.
        /// </summary>
        private void OnGUI()
        {
            InitStyles();
            // The shop prompt is hidden while a nuke activation or pickup target is active, since
            // those use the same keys.
            if (vendor != null && !menuOpen && nukeTarget == null && nukePickupTarget == null)
            {
                float progress = fHolding ? Mathf.Clamp01((Time.unscaledTime - holdFStarted) / .8f) : 0f;
                GUI.Box(new Rect(Screen.width * .5f - 240, Screen.height * .68f, 480, 35), "Hold F for Boom Dynamite Shop" + (fHolding ? "  " + progress.ToString("P0") : ""), boxStyle);
            }
            var held = Player.LocalPlayer == null ? null : Player.LocalPlayer.Holding.HeldItem;
            if (!menuOpen && IsBoom(held))
            {
                string hint = Kind(held) == DeviceKind.Timer ? "Tap E to set timer (" + chosenTimer + "s)  |  Hold E to deploy"
                    : Kind(held) == DeviceKind.Nuke ? "Tap E to place Nuke  |  Hold F 5 seconds to activate"
                    : Kind(held) == DeviceKind.Mine ? "Hold E to deploy Proximity Mine"
                    : "Click Mouse1 to light fuse, then throw";
                GUI.Box(new Rect(Screen.width * .5f - 320, Screen.height * .76f, 640, 35), hint, boxStyle);
            }
            if (!menuOpen && nukeTarget != null)
            {
                var alarm = new GUIStyle(GUI.skin.box) { fontSize = 23, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                alarm.normal.textColor = new Color(1, .12f, .1f);
                float x = Screen.width * .5f - 270, y = Screen.height * .70f; GUI.Box(new Rect(x, y, 540, 52), "HOLD F TO ACTIVATE NUKE  " + Mathf.RoundToInt(nukeProgress * 100) + "%", alarm);
                // The red bar grows with activation progress, up to 524 pixels at 100%.
                var old = GUI.color; GUI.color = new Color(1, .06f, .04f); GUI.DrawTexture(new Rect(x + 8, y + 45, 524 * nukeProgress, 6), Texture2D.whiteTexture); GUI.color = old;
            }
            if (!menuOpen && nukePickupTarget != null)
            {
                float x = Screen.width * .5f - 270, y = Screen.height * .78f; GUI.Box(new Rect(x, y, 540, 35), "Hold E to pick up Nuke  " + Mathf.RoundToInt(nukePickupProgress * 100) + "%", boxStyle);
            }
            if (Time.unscaledTime < statusUntil) GUI.Box(new Rect(Screen.width * .5f - 260, Screen.height * .79f, 520, 32), status, boxStyle);
            if (menuOpen)
            {
                // The window is kept on screen even after the screen size changes.
                window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - window.width));
                window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height - window.height));
                window = GUI.Window(1112493901, window, DrawWindow, timerOpen ? "TIME BOMB TIMER" : "BOOM GOES THE DYNAMITE", boxStyle);
            }
            if (flashActive && Time.unscaledTime >= flashStart)
            {
                float elapsed = Time.unscaledTime - flashStart;
                float alpha = elapsed <= 2 ? 1 : 1 - Mathf.Clamp01((elapsed - 2) / 2.5f);
                var oldColor = GUI.color; var oldDepth = GUI.depth;
                GUI.depth = -10000; // always in front of the warning window and timer backing
                GUI.color = new Color(1, 1, 1, alpha);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = oldColor; GUI.depth = oldDepth;
            }
        }
        /// <summary>
        /// Styles are built lazily on the first OnGUI call, because GUI.skin can only be used
        /// inside OnGUI.
        /// </summary>
        private void InitStyles()
        {
            if (boxStyle != null) return;
            boxStyle = new GUIStyle(GUI.skin.box) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            boxStyle.normal.textColor = Color.white;
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 21, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = new Color(1f, .25f, .2f);
            warningStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            warningStyle.normal.textColor = Color.white;
        }
        /// <summary>
        /// Draws the open window. The timer view has a 5–20 s slider rounded to whole seconds. The
        /// shop view lists the four kinds 78 pixels apart, each with a buy button that sends a buy
        /// command. A 36×38 corner area resizes the window down to at least 500×400, and the title
        /// bar except the close button drags it.
        /// </summary>
        private void DrawWindow(int id)
        {
            var old = GUI.color; GUI.color = new Color(.16f, .02f, .025f, .97f); GUI.DrawTexture(new Rect(4, 4, window.width - 8, window.height - 8), Texture2D.whiteTexture); GUI.color = old;
            GUI.Label(new Rect(15, 32, window.width - 30, 34), timerOpen ? "Choose the time bomb fuse" : "CHOOSE YOUR EXPLOSIVE", titleStyle);
            if (timerOpen)
            {
                chosenTimer = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(70, 120, window.width - 140, 26), chosenTimer, 5, 20));
                GUI.Label(new Rect(60, 153, window.width - 120, 35), "Timer: " + chosenTimer + " seconds", titleStyle);
                if (GUI.Button(new Rect(90, 222, window.width - 180, 50), "SAVE TIMER", buttonStyle)) CloseMenu();
            }
            else for (int i = 0; i < 4; i++)
            {
                float y = 78 + i * 78; var icon = BoomVisual.Icon((DeviceKind)i);
                if (icon != null) GUI.DrawTexture(new Rect(26, y, 62, 62), icon, ScaleMode.ScaleToFit);
                GUI.Label(new Rect(103, y + 7, 270, 48), Names[i], titleStyle);
                if (GUI.Button(new Rect(window.width - 184, y + 9, 155, 44), "BUY $" + Prices[i], buttonStyle)) Send("buy", i);
            }
            if (GUI.Button(new Rect(window.width - 47, 10, 34, 26), "X", buttonStyle)) CloseMenu();
            GUI.Label(new Rect(window.width - 28, window.height - 30, 24, 24), "↘", warningStyle);
            var current = Event.current;
            if (current.type == EventType.MouseDrag && new Rect(window.width - 36, window.height - 38, 36, 38).Contains(current.mousePosition))
            {
                window.width = Mathf.Clamp(window.width + current.delta.x, 500, Mathf.Max(500, Screen.width));
                window.height = Mathf.Clamp(window.height + current.delta.y, 400, Mathf.Max(400, Screen.height));
                current.Use();
            }
            GUI.DragWindow(new Rect(0, 0, window.width - 55, 30));
        }
        /// <summary>
        /// Restores listener volume if the flash left it muted, removes the ringing tone, and
        /// removes this plugin's Harmony patches.
        /// </summary>
        private void OnDestroy() { if (flashMuted) AudioListener.volume = oldListenerVolume; if (aftermathTone != null) Destroy(aftermathTone.gameObject); harmony?.UnpatchAll(Guid); Instance = null; }
        private bool windowReady;
        private GUIStyle titleStyle, boxStyle, buttonStyle, warningStyle;
        private bool flashActive, flashMuted;
        private float flashStart;
        private float oldListenerVolume;
        private AudioSource aftermathTone;
        private float nukeProgress, nukePickupProgress;
        private bool timerOpen;
        /// <summary>
        /// The time bomb timer chosen in the timer window, 5 to 20 seconds. It is sent with every
        /// deploy command.
        /// </summary>
        private int chosenTimer = 5;
        /// <summary>
        /// Default window size. SetWindow centres it on first open, and the corner handle resizes
        /// it.
        /// </summary>
        private Rect window = new(0, 0, 610, 460);
    }
}
