// Stand-in for the game the plug-in is made for (not the game itself): its classes as plain state,
// with each method the plug-in patches called from the game's own Update where the game would call
// it. Patched methods are kept from inlining so that their patches always run.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Item : NetworkBehaviour
{
    public string _name;
    public byte _id;
    public int _cost, _worth;
    public bool _ignoredByMoneyNPC;
    public Vector3 _heldPos, _heldRot, _inventoryMeshPos, _inventoryMeshRot;
    public List<Renderer> _renderers = new();
    public Mesh _mesh;
    public float _inventoryMeshScale = 1;
    public Collider[] _worldColliders;
    public Player LastPlayer;
    public byte ID => _id;
    public Player SyncedHolder { get; private set; }
    public Player Holder { get; private set; }
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => _name;

    // Saved weight and multipliers play no part here.
    public void LoadFromSave(SavedItem savedItem) { }

    public void SetSyncedHolder(Player player, bool asServer)
    {
        SyncedHolder = player;
        if (player != null) LastPlayer = player;
    }

    /// <summary>Takes the holder from the synced one: in its owner's hand (shown only if selected) or loose in the world.</summary>
    public void ReconcileLocalHolderWithSyncedHolder()
    {
        Holder = SyncedHolder;
        if (Holder == null) { SpawnFromInventory(); return; }
        transform.SetParent(Holder.CamObject, false);
        transform.localPosition = _heldPos;
        Show(Holder.Holding.HeldItem == this);
    }

    public void SpawnFromInventory()
    {
        transform.SetParent(Server.Instance.DynamicObjectsHolder, true);
        Show(true);
    }

    public void Drop()
    {
        Holder = null;
        SpawnFromInventory();
    }

    void Show(bool visible)
    {
        foreach (Renderer renderer in _renderers) renderer.enabled = visible;
    }
}

public class Explosive : Item
{
    public bool _isActivated, _activatable = true;
    public float _timeUntilExplosion, _forcedExplosionDelay = 2, _activatedExplosionDelay = 4, _fuseLightPercent;
    public ExplosionInfo _explosionInfo = new();

    public ExplosionInfo GetExplosionInfo() => _explosionInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceExplode(Player player, bool asServer) => Activate(player, _forcedExplosionDelay);

    /// <summary>The player's lighter, for an explosive that can be lit.</summary>
    public void Light(Player player)
    {
        if (_activatable) Activate(player, _activatedExplosionDelay);
    }

    void Activate(Player player, float delay)
    {
        if (_isActivated) return;
        _isActivated = true;
        _timeUntilExplosion = delay;
        LastPlayer = player;
        AnimateLighterAndFuse();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AnimateLighterAndFuse()
    {
        _fuseLightPercent = 1;
        AudioManager.PlayClipAt("Fuse Hiss", transform.position, false, AudioDistance.Near, 1, 1);
    }

    void Update()
    {
        if (!_isActivated || !IsServerInitialized) return;
        _timeUntilExplosion -= Time.deltaTime;
        if (_timeUntilExplosion <= 0) ServerExplode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExplode()
    {
        ExplosionInfo info = _explosionInfo;
        if (info.HasExploded) return;
        info.HasExploded = true;
        Vector3 at = transform.position;
        Debug.Log($"Explosion: {GetName()} at {at}, {info.Damage} damage within {info.DamageRadius} m");
        foreach (Creature creature in FindObjectsByType<Creature>())
            if (!creature.IsDead && Vector3.Distance(creature.transform.position, at) <= info.DamageRadius) creature.ServerChangeHp(info.Damage);
        foreach (Player player in FindObjectsByType<Player>())
            if (!player.Dying.IsDead && Vector3.Distance(player.transform.position, at) <= info.DamageRadius) player.Vitals.TakeDamage(info.Damage, Vector3.zero, at, false);
        AudioManager.PlayClipAt(info.ExplosionSoundName, at, false, AudioDistance.Near, info.ExplosionSoundVol, 1);
        if (SyncedHolder != null) SyncedHolder.Inventory.RemoveItem(this);
        Destroy(gameObject);
    }
}

[System.Serializable]
public class ExplosionInfo
{
    public int _damage;
    public float damageRadius, _forceRadius, _explosionSoundVol = 1;
    public string _explosionSoundName;
    public int Damage => _damage;
    public float DamageRadius => damageRadius;
    public float ExplosionSoundVol => _explosionSoundVol;
    public string ExplosionSoundName => _explosionSoundName;
    public bool HasExploded { get; set; }
}

public class RigidbodySync : MonoBehaviour
{
    public bool IsKinematic;
    public NetworkConnection Simulator;
    public void SetKinematic(bool isKinematic) => IsKinematic = isKinematic;
    public void ServerSetSyncedSimulator(NetworkConnection connection) => Simulator = connection;
    public void TeleportToPosRot(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
}

public class SavedItem
{
    public bool Exists;
    public byte ItemID;
    public float BettingMultiplier, Weight, KillScoreMultiplier;
}

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer;
    public PlayerHolding Holding;
    public PlayerInventory Inventory;
    public PlayerDying Dying;
    public PlayerVitals Vitals;
    public PlayerHands Hands;
    public Transform CamObject;

    public bool BlockInputs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Dying.IsDead;
    }
}

public class PlayerHolding : MonoBehaviour
{
    public Item HeldItem { get; private set; }
    public Item UninitializedHeldItem { get; private set; }
    public void SetHeldItem(Item item) => HeldItem = item;
    public void SetUninitializedHeldItem(Item item) => UninitializedHeldItem = item;
    public void DropItem(bool asServer, Item item)
    {
        if (HeldItem == item) HeldItem = null;
    }

    void Update()
    {
        Player player = GetComponent<Player>();
        if (player != Player.LocalPlayer || player.BlockInputs) return;
        if (Keyboard.current.eKey.wasPressedThisFrame) PickUpInput();
        if (Mouse.current.rightButton.wasPressedThisFrame && HeldItem is Explosive explosive) explosive.Light(player);
    }

    /// <summary>Picks up the loose item under the crosshair, within 4 m, into a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpInput()
    {
        Player player = GetComponent<Player>();
        foreach (RaycastHit hit in Physics.RaycastAll(player.CamObject.position, player.CamObject.forward, 4, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<Player>() == player) continue;
            Item item = hit.collider.GetComponentInParent<Item>();
            int slot = player.Inventory.FreeSlot();
            if (item == null || item.SyncedHolder != null || slot < 0) return;
            item.SetSyncedHolder(player, true);
            player.Inventory.AddItem((byte)slot, item);
            Debug.Log($"{player.name} picked up {item.GetName()}");
            return;
        }
    }

    /// <summary>Throws the held item 4 m ahead, onto the ground.</summary>
    public void Throw()
    {
        Player player = GetComponent<Player>();
        Item item = HeldItem;
        if (item == null) return;
        Vector3 ahead = player.CamObject.forward;
        ahead.y = 0;
        player.Inventory.RemoveItem(item);
        item.SetSyncedHolder(null, true);
        item.ReconcileLocalHolderWithSyncedHolder();
        item.transform.position = player.transform.position + ahead.normalized * 4;
        Debug.Log($"{player.name} threw {item.GetName()}");
    }
}

public class PlayerHands : MonoBehaviour
{
    public void DropItem(bool asServer, Item item) => item.transform.SetParent(Server.Instance.DynamicObjectsHolder, true);
}

public class PlayerInventory : MonoBehaviour
{
    public readonly Dictionary<byte, Item> _items = new();
    public readonly SyncVar<int> _syncedCurSlot = new();
    /// <summary>The hotbar, for the local player.</summary>
    public InventorySlot[] _slots;

    int GetTotalSlots() => 4;
    public int FreeSlot() => Enumerable.Range(0, GetTotalSlots()).Where(i => _items.GetValueOrDefault((byte)i) == null).DefaultIfEmpty(-1).First();
    public Item SyncedCurItem => _items.GetValueOrDefault((byte)_syncedCurSlot.Value);
    public bool HasItemInInventory(Item item) => _items.ContainsValue(item);

    public void AddItem(byte slot, Item item)
    {
        _items[slot] = item;
        Refresh();
    }

    public void RemoveItem(Item item)
    {
        foreach (byte slot in _items.Where(p => p.Value == item).Select(p => p.Key).ToArray()) _items.Remove(slot);
        Refresh();
    }

    public void ServerSetSyncedCurSlot(int slot)
    {
        _syncedCurSlot.Value = slot;
        Refresh();
    }

    void Refresh()
    {
        GetComponent<PlayerHolding>().SetHeldItem(SyncedCurItem);
        for (byte i = 0; i < (_slots?.Length ?? 0); i++) _slots[i].SetItem(_items.GetValueOrDefault(i));
        foreach (Item item in _items.Values) if (item != null) item.ReconcileLocalHolderWithSyncedHolder();
    }
}

public class PlayerVitals : MonoBehaviour
{
    readonly SyncVar<int> _syncedHealth = new() { Value = 100 };
    public int Health => _syncedHealth.Value;

    public void TakeDamage(int damage, Vector3 force, Vector3 from, bool ignoreArmor)
    {
        Player player = GetComponent<Player>();
        if (player.Dying.IsDead) return;
        _syncedHealth.Value = Mathf.Max(0, Health - damage);
        Debug.Log($"{player.name} took {damage} damage, {Health} HP left");
        if (Health == 0) player.Dying.ServerDie(from);
    }
}

public class PlayerDying : MonoBehaviour
{
    public GameObject DeadPlayer { get; private set; }
    public bool IsDead => DeadPlayer != null;

    public void ServerDie(Vector3 from)
    {
        if (IsDead) return;
        DeadPlayer = new GameObject("Dead " + name) { transform = { position = transform.position } };
        Debug.Log(name + " died");
    }
}

public class PlayerCamera : MonoBehaviour
{
    /// <summary>The example's mouse: a point to turn toward in the next frame.</summary>
    public Vector3? LookAt;

    public static void ToggleMouse(bool free)
    {
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    void Update()
    {
        Player player = GetComponentInParent<Player>();
        if (player == Player.LocalPlayer && !player.BlockInputs)
        {
            MouseInput();
            ControllerRotation();
            ApplyAimAssist();
        }
        LookAt = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void MouseInput()
    {
        if (LookAt is not Vector3 point) return;
        Vector3 look = (point - transform.position).normalized;
        transform.rotation = Quaternion.Euler(-System.MathF.Asin(look.y) / Mathf.Deg2Rad, System.MathF.Atan2(look.x, look.z) / Mathf.Deg2Rad, 0);
    }

    // No controller or aim assist in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ControllerRotation() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyAimAssist() { }
}

public class InventorySlot : MonoBehaviour
{
    public RawImage _itemImage;
    public Renderer _renderer;
    public Item Item { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(Item item)
    {
        Item = item;
        _renderer.enabled = item != null;
    }
}

public class GameInfo : MonoBehaviour
{
    public static readonly Dictionary<byte, Item> _idToSpawnable = new(), _allItems = new();
    public static readonly Dictionary<string, Item> _nameToSpawnable = new();
    public List<Item> Items = new();

    /// <summary>Fills the item tables; network-spawnable items are those with a NetworkObject.</summary>
    void Awake()
    {
        _idToSpawnable.Clear(); _allItems.Clear(); _nameToSpawnable.Clear();
        foreach (Item item in Items)
        {
            _allItems[item.ID] = item;
            if (item.GetComponent<NetworkObject>() == null) continue;
            _idToSpawnable[item.ID] = item;
            _nameToSpawnable[item.name.ToLowerInvariant()] = item;
        }
    }
}

public class NPC : MonoBehaviour
{
    public Transform MouthPosForItems;
    public List<NPCQuest> _quests = new();
}

public class NPCQuest
{
    public QuestType Type;
}

public enum QuestType { Money }

public class Creature : NetworkBehaviour
{
    readonly SyncVar<int> _hp = new() { Value = 100 };
    public int Hp => _hp.Value;
    public bool IsDead => Hp <= 0;

    public void ServerChangeHp(int damage)
    {
        _hp.Value = Mathf.Max(0, Hp - damage);
        Debug.Log($"{name} took {damage} damage, {Hp} HP left" + (IsDead ? "; it died" : ""));
    }
}

public class MoneyManager : MonoBehaviour
{
    public static MoneyManager Instance;
    public int Money;
    void Awake() => Instance = this;
    public static bool CanAfford(int amount) => Instance.Money >= amount;
    public static void RemoveMoney(int amount, Player player) => Instance.Money -= amount;
    public static void AddMoney(int amount, Player player) => Instance.Money += amount;
}

public static class SaveManager
{
    public static ServerSave CurServerSave;
}

public class ServerSave
{
    public string Name;
}

public class Server : NetworkBehaviour
{
    public static Server Instance;
    public Transform DynamicObjectsHolder;
    void Awake() => Instance = this;
}

public enum AudioDistance { Near }

public static class AudioManager
{
    public static void PlayClipAt(string clipName, Vector3 position, bool global, AudioDistance distance, float volume, float pitchVariation) => Debug.Log("Sound: " + clipName);
}
