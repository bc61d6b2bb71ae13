/*
 * Gives the custom explosive devices their look, sound and game hooks. Wallet charges and credits
 * money through a wallet type looked up by name, falling back to MoneyManager. BoomVisual builds
 * one model per item and adds its collider to the item's world colliders. Each frame it reads the
 * device's DeviceState from Plugin.Instance to pin the model in place and pace beeps. The Harmony
 * patches send naming, detonation, input blocking and hotbar icons through Plugin. Materials,
 * audio clips and icon textures are created on first use, cached in static fields and shared by
 * every device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BoomGoesTheDynamite
{
    internal static class Wallet
    {
        /// <summary>
        /// Resolved on every access with throwOnError false, so it is null while that assembly is
        /// not loaded, and both Charge and Credit then use MoneyManager instead.
        /// </summary>
        static Type WalletType => Type.GetType("NoSharedMoney.Wallets, NoSharedMoney", false);

        /// <summary>
        /// Returns false and takes nothing when funds fall short; for example, a balance of 40 and
        /// an amount of 50 gives false. With the wallet type, the balance comes from its static
        /// Get(Player), is cast to int, and is then reduced by Remove.
        /// </summary>
        public static bool Charge(Player player, int amount)
        {
            Type type = WalletType;
            if (type != null)
            {
                object balance = AccessTools.Method(type, "Get", new[] { typeof(Player) }).Invoke(null, new object[] { player });
                if ((int)balance < amount) return false;
                AccessTools.Method(type, "Remove", new[] { typeof(Player), typeof(int) }).Invoke(null, new object[] { player, amount });
                return true;
            }
            // Without the wallet type, a MoneyManager instance must exist and CanAfford must pass
            // before RemoveMoney runs.
            if (MoneyManager.Instance == null || !MoneyManager.CanAfford(amount)) return false;
            MoneyManager.RemoveMoney(amount, player);
            return true;
        }

        /// <summary>
        /// Adds with no check, through the same wallet-or-MoneyManager choice that Charge uses.
        /// </summary>
        public static void Credit(Player player, int amount)
        {
            Type type = WalletType;
            if (type != null) AccessTools.Method(type, "Add", new[] { typeof(Player), typeof(int) }).Invoke(null, new object[] { player, amount });
            else MoneyManager.AddMoney(amount, player);
        }
    }

    [HarmonyPatch(typeof(Item), "GetName")]
    static class BoomName
    {
        /// <summary>
        /// For device items, the result comes from Names indexed by the kind's byte value, and
        /// returning false skips the original GetName; every other item runs the original.
        /// </summary>
        static bool Prefix(Item __instance, ref string __result)
        {
            if (!Plugin.IsBoom(__instance)) return true;
            __result = Plugin.Names[(byte)Plugin.Kind(__instance)];
            return false;
        }
    }

    public static class Beep
    {
        /// <summary>
        /// Each clip is generated once on first use and reused by every device and every call.
        /// </summary>
        static AudioClip shortClip, loudClip;

        static AudioClip Clip
        {
            get
            {
                if (shortClip != null) return shortClip;
                // 1874 samples at 22050 Hz is about 0.085 s of a 900 Hz tone at amplitude 0.22;
                // the half-sine envelope starts and ends at zero.
                int n = 1874;
                float[] data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = i / 22050f;
                    float envelope = Mathf.Sin(Mathf.PI * i / n);
                    data[i] = Mathf.Sin(t * 2f * Mathf.PI * 900f) * envelope * 0.22f;
                }
                shortClip = AudioClip.Create("Boom Dynamite Beep", n, 1, 22050, false);
                shortClip.SetData(data, 0);
                return shortClip;
            }
        }

        /// <summary>
        /// Each repeat calls PlayClipAtPoint, which makes its own temporary source, so count &gt; 1
        /// plays overlapping copies at the same point.
        /// </summary>
        public static void Play(Vector3 at, int count = 1)
        {
            for (int i = 0; i < count; i++) AudioSource.PlayClipAtPoint(Clip, at, 0.27f);
        }

        public static void PlayLoud(Vector3 at)
        {
            // Separate, longer and louder alert.
            if (loudClip == null)
            {
                // 4189 samples at 22050 Hz is about 0.19 s of an 850 Hz tone, with the same
                // half-sine envelope but amplitude 0.65.
                int n = 4189;
                float[] data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = i / 22050f;
                    float envelope = Mathf.Sin(Mathf.PI * i / n);
                    data[i] = Mathf.Sin(t * 2f * Mathf.PI * 850f) * envelope * 0.65f;
                }
                loudClip = AudioClip.Create("Boom Dynamite Loud Beep", n, 1, 22050, false);
                loudClip.SetData(data, 0);
            }
            AudioSource.PlayClipAtPoint(loudClip, at, 0.85f);
        }
    }

    /// <summary>
    /// Added to a device item; Build makes its model once, and Update keeps the model placed and
    /// beeping from the state Plugin holds.
    /// </summary>
    public sealed class BoomVisual : MonoBehaviour
    {
        /// <summary>
        /// Null until Build runs; after that it is the GLB mesh when import succeeded, otherwise
        /// the mesh of the first or body primitive.
        /// </summary>
        public Mesh InventoryMesh => inventoryMesh;

        Mesh inventoryMesh;
        Renderer bubble;
        DeviceKind kind;
        Item item;
        Explosive explosive;
        bool lastDeployed;
        bool lastActivated;
        /// <summary>
        /// Unscaled time before which no new beep may start; the unarmed mine, the timer's final
        /// second, the activated mine and the nuke all share it.
        /// </summary>
        float nextAlarm;
        /// <summary>
        /// Nuke beeps are held until this time so they do not play over the activation voice.
        /// </summary>
        float voiceLocalEnd;
        static Material red, dark, yellow, orange, white, glass, bubbleMaterial;
        /// <summary>
        /// Indexed by the kind's byte value, in the same order as iconFiles.
        /// </summary>
        static readonly Texture2D[] icons = new Texture2D[4];
        static readonly string[] iconFiles = { "super-dynamite.png", "nuke.png", "time-bomb.png", "proximity-mine.png" };

        /// <summary>
        /// Returns null for an index of 4 or more, or when the embedded resource is missing. A
        /// loaded texture is cached, so each resource is decoded once; the 2x2 size is replaced by
        /// the image's own size when LoadImage runs.
        /// </summary>
        public static Texture2D Icon(DeviceKind kind)
        {
            int index = (byte)kind;
            if (index < 0 || index >= 4) return null;
            if (icons[index] != null) return icons[index];
            Assembly assembly = typeof(BoomVisual).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream("BoomDynamite." + iconFiles[index]))
            {
                if (stream == null) return null;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.LoadImage(buffer.ToArray());
                    texture.wrapMode = TextureWrapMode.Clamp;
                    icons[index] = texture;
                    return texture;
                }
            }
        }

        static Material Material(Color color)
        {
            // Uses the URP Lit shader when Shader.Find finds it, otherwise Standard.
            return new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { color = color };
        }

        /// <summary>
        /// Position, rotation and scale are local to parent, because SetParent is called with
        /// worldPositionStays false.
        /// </summary>
        static Transform Part(Transform parent, string name, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, Vector3 rotation)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = pos;
            part.transform.localEulerAngles = rotation;
            part.transform.localScale = scale;
            // The primitive's own collider is removed at once, so the parts do not collide; the
            // single BoxCollider added at the end of Build takes their place.
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.GetComponent<Renderer>().sharedMaterial = mat;
            return part.transform;
        }

        /// <summary>
        /// Returns at once when a BoomDeviceModel child exists, so a second call changes neither
        /// kind nor the model. All seven shared materials are made together the first time red is
        /// null.
        /// </summary>
        public void Build(DeviceKind choice)
        {
            if (transform.Find("BoomDeviceModel") != null) return;
            kind = choice;
            item = GetComponent<Item>();
            explosive = GetComponent<Explosive>();
            if (red == null)
            {
                red = Material(new Color(0.75f, 0.06f, 0.045f));
                dark = Material(new Color(0.11f, 0.12f, 0.15f));
                yellow = Material(new Color(1f, 0.67f, 0.035f));
                orange = Material(new Color(0.93f, 0.28f, 0.03f));
                white = Material(new Color(0.9f, 0.88f, 0.8f));
                glass = Material(new Color(0.23f, 0.75f, 0.85f));
                bubbleMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.035f, 0.035f, 0.20f) };
            }

            Transform root = new GameObject("BoomDeviceModel").transform;
            root.SetParent(transform, false);
            // The whole mine model, and so also its collider, is drawn at 70% size.
            if (kind == DeviceKind.Mine) root.localScale = Vector3.one * 0.7f;
            Transform glb = null;
            // A failed GLB import is logged and leaves glb null, so the primitive model below is
            // built instead.
            try { glb = GlbModel.Create(root, kind); }
            catch (Exception exception)
            {
                Debug.LogWarning("Dynamite GLB import failed for " + kind + ": " + exception.Message);
            }
            if (glb != null) inventoryMesh = glb.GetComponent<MeshFilter>().sharedMesh;

            else if (kind == DeviceKind.Super)
            {
                // Two layers of three sticks make six sticks: x offsets of -0.18, 0 and 0.18, and
                // y offsets of 0 and 0.15. inventoryMesh keeps the first stick's mesh.
                for (int level = 0; level < 2; level++)
                    for (int stick = -1; stick <= 1; stick++)
                    {
                        Transform part = Part(root, "RedDynamiteStick", PrimitiveType.Cylinder, new Vector3(stick * 0.18f, level * 0.15f, 0f), new Vector3(0.10f, 0.38f, 0.10f), red, new Vector3(90f, 0f, 0f));
                        if (inventoryMesh == null) inventoryMesh = part.GetComponent<MeshFilter>().sharedMesh;
                    }
                Part(root, "SteelStrapA", PrimitiveType.Cube, new Vector3(0f, 0.08f, -0.24f), new Vector3(0.57f, 0.08f, 0.09f), dark, Vector3.zero);
                Part(root, "SteelStrapB", PrimitiveType.Cube, new Vector3(0f, 0.08f, 0.24f), new Vector3(0.57f, 0.08f, 0.09f), dark, Vector3.zero);
                Part(root, "Fuse", PrimitiveType.Cylinder, new Vector3(0f, 0.34f, 0f), new Vector3(0.035f, 0.16f, 0.035f), yellow, new Vector3(0f, 0f, -30f));
            }
            else if (kind == DeviceKind.Nuke)
            {
                Transform body = Part(root, "NukeCanister", PrimitiveType.Cylinder, new Vector3(0f, 0.38f, 0f), new Vector3(0.36f, 0.45f, 0.36f), dark, Vector3.zero);
                inventoryMesh = body.GetComponent<MeshFilter>().sharedMesh;
                Part(root, "TopBand", PrimitiveType.Cylinder, new Vector3(0f, 0.73f, 0f), new Vector3(0.37f, 0.055f, 0.37f), yellow, Vector3.zero);
                Part(root, "BottomBand", PrimitiveType.Cylinder, new Vector3(0f, 0.08f, 0f), new Vector3(0.37f, 0.055f, 0.37f), yellow, Vector3.zero);
                Part(root, "HazardBadge", PrimitiveType.Cube, new Vector3(0f, 0.42f, 0.365f), new Vector3(0.35f, 0.28f, 0.03f), yellow, Vector3.zero);
                Part(root, "HazardCenter", PrimitiveType.Cylinder, new Vector3(0f, 0.42f, 0.389f), new Vector3(0.06f, 0.012f, 0.06f), dark, new Vector3(90f, 0f, 0f));
                // Three bars turned 0, 120 and 240 degrees about z form the hazard mark.
                for (int ray = 0; ray < 3; ray++) Part(root, "HazardRay", PrimitiveType.Cube, new Vector3(0f, 0.42f, 0.39f), new Vector3(0.045f, 0.12f, 0.015f), dark, new Vector3(0f, 0f, ray * 120f));
                Part(root, "NukeFuseCap", PrimitiveType.Cylinder, new Vector3(0f, 0.86f, 0f), new Vector3(0.09f, 0.07f, 0.09f), orange, Vector3.zero);
            }
            else if (kind == DeviceKind.Timer)
            {
                Transform body = Part(root, "TimerBlock", PrimitiveType.Cube, new Vector3(0f, 0.25f, 0f), new Vector3(0.72f, 0.47f, 0.52f), orange, Vector3.zero);
                inventoryMesh = body.GetComponent<MeshFilter>().sharedMesh;
                Part(root, "TimerBand", PrimitiveType.Cube, new Vector3(0f, 0.25f, 0f), new Vector3(0.75f, 0.10f, 0.55f), dark, Vector3.zero);
                Part(root, "ClockFace", PrimitiveType.Cylinder, new Vector3(0f, 0.29f, 0.275f), new Vector3(0.22f, 0.02f, 0.22f), white, new Vector3(90f, 0f, 0f));
                Part(root, "ClockHand", PrimitiveType.Cube, new Vector3(0.03f, 0.34f, 0.30f), new Vector3(0.025f, 0.14f, 0.014f), red, new Vector3(0f, 0f, 25f));
                Part(root, "WireLeft", PrimitiveType.Cylinder, new Vector3(-0.16f, 0.58f, 0f), new Vector3(0.025f, 0.12f, 0.025f), red, new Vector3(0f, 0f, -20f));
                Part(root, "WireRight", PrimitiveType.Cylinder, new Vector3(0.16f, 0.58f, 0f), new Vector3(0.025f, 0.12f, 0.025f), glass, new Vector3(0f, 0f, 20f));
            }
            else
            {
                // Every kind other than Super, Nuke and Timer gets the mine model.
                Transform body = Part(root, "MineBody", PrimitiveType.Cylinder, new Vector3(0f, 0.1f, 0f), new Vector3(0.6f, 0.12f, 0.6f), red, Vector3.zero);
                inventoryMesh = body.GetComponent<MeshFilter>().sharedMesh;
                Part(root, "MineRim", PrimitiveType.Cylinder, new Vector3(0f, 0.09f, 0f), new Vector3(0.62f, 0.075f, 0.62f), dark, Vector3.zero);
                Part(root, "PressurePad", PrimitiveType.Cylinder, new Vector3(0f, 0.18f, 0f), new Vector3(0.36f, 0.035f, 0.36f), dark, Vector3.zero);
                Part(root, "RedSensor", PrimitiveType.Sphere, new Vector3(0f, 0.22f, 0.3f), new Vector3(0.1f, 0.06f, 0.1f), red, Vector3.zero);
            }
            if (kind == DeviceKind.Mine)
            {
                // The bubble is a child of the device, not of root, so the 0.7 mine scale does not
                // apply; a scale of 7 gives a sphere 7 units across. It stays hidden until Update
                // shows it.
                GameObject range = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                range.name = "MineDetectionBubble";
                range.transform.SetParent(transform, false);
                range.transform.localPosition = Vector3.zero;
                range.transform.localScale = Vector3.one * 7f;
                Object.DestroyImmediate(range.GetComponent<Collider>());
                bubble = range.GetComponent<Renderer>();
                bubble.sharedMaterial = bubbleMaterial;
                bubble.enabled = false;
            }

            // Sits on root, so a mine's 1.22 size is scaled by 0.7 to about 0.85. Super falls
            // through to the last size and shares the 0.12 center with Mine.
            BoxCollider collider = root.gameObject.AddComponent<BoxCollider>();
            collider.center = kind == DeviceKind.Nuke ? new Vector3(0f, 0.43f, 0f)
                : kind == DeviceKind.Timer ? new Vector3(0f, 0.29f, 0f)
                : new Vector3(0f, 0.12f, 0f);
            collider.size = kind == DeviceKind.Nuke ? new Vector3(0.76f, 0.9f, 0.76f)
                : kind == DeviceKind.Timer ? new Vector3(0.76f, 0.65f, 0.56f)
                : kind == DeviceKind.Mine ? new Vector3(1.22f, 0.28f, 1.22f) : new Vector3(0.68f, 0.52f, 0.85f);
            // The private _worldColliders array is read and written by reflection. A null value
            // counts as empty, and a new, longer array is written back with the collider appended.
            FieldInfo worldColliders = AccessTools.Field(typeof(Item), "_worldColliders");
            List<Collider> list = new List<Collider>(worldColliders.GetValue(item) as Collider[] ?? new Collider[0]);
            list.Add(collider);
            worldColliders.SetValue(item, list.ToArray());
        }

        void Awake()
        {
            // Kind and explosion settings are taken from the item, so an object that already
            // carries a model gets its settings without Build; the bubble child is found by name.
            item = GetComponent<Item>();
            explosive = GetComponent<Explosive>();
            if (item != null && Plugin.IsBoom(item))
            {
                kind = Plugin.Kind(item);
                Plugin.SetExplosion(explosive, kind);
            }
            Transform bubbleTransform = transform.Find("MineDetectionBubble");
            if (bubbleTransform != null) bubble = bubbleTransform.GetComponent<Renderer>();
        }

        /// <summary>
        /// The device state is looked up every frame, and a missing item, explosive or plugin
        /// instance skips the frame.
        /// </summary>
        void Update()
        {
            if (item == null || explosive == null || Plugin.Instance == null) return;
            DeviceState state = Plugin.Instance.Find(item);
            bool deployed = state != null && state.deployed;
            if (deployed)
            {
                // A deployed device is pinned to its stored position, with its up axis turned to
                // the stored surface normal.
                transform.SetPositionAndRotation(state.position, Quaternion.FromToRotation(Vector3.up, state.normal));
            }

            bool activated = Plugin.Activated(explosive);
            // deployed is true only when state is non-null. The range bubble shows only for an
            // armed, deployed mine that is not yet activated.
            if (bubble != null) bubble.enabled = deployed && kind == DeviceKind.Mine && state.armed && !activated;
            // Until a deployed mine is armed, it beeps every 0.25 s.
            if (kind == DeviceKind.Mine && deployed && !state.armed && Time.unscaledTime >= nextAlarm)
            {
                nextAlarm = Time.unscaledTime + 0.25f;
                Beep.Play(transform.position, 1);
            }
            // This acts only on the frame activationStarted first turns true. On the first trigger
            // the voice plays and beeps wait for its length; if the countdown had already started,
            // beeps may resume at once.
            if (kind == DeviceKind.Nuke && state != null && state.activationStarted && !lastActivated)
            {
                bool firstTrigger = !state.countdownStarted;
                if (firstTrigger)
                {
                    NukeAudio.PlayActivation(transform.position);
                    voiceLocalEnd = Time.unscaledTime + NukeAudio.Duration;
                }
                else voiceLocalEnd = Time.unscaledTime;
            }
            if (activated)
            {
                float remaining = Plugin.Remaining(explosive);
                if (kind == DeviceKind.Timer)
                {
                    // Above 1 s, the timer beeps once per whole second. For example, remaining 4.3
                    // rounds up to 5, and when remaining reaches 4.0 the value 4 is below 5, so it
                    // beeps again. In the last second it beeps every 0.11 s.
                    if (remaining > 1f)
                    {
                        int second = Mathf.CeilToInt(remaining);
                        if (second < lastBeepSecond)
                        {
                            lastBeepSecond = second;
                            Beep.PlayLoud(transform.position);
                        }
                    }
                    else if (Time.unscaledTime >= nextAlarm)
                    {
                        nextAlarm = Time.unscaledTime + 0.11f;
                        Beep.PlayLoud(transform.position);
                    }
                }
                else if (kind == DeviceKind.Mine && Time.unscaledTime >= nextAlarm)
                {
                    nextAlarm = Time.unscaledTime + 0.14f;
                    Beep.Play(transform.position, 1);
                }
                else if (kind == DeviceKind.Nuke && Time.unscaledTime >= voiceLocalEnd && Time.unscaledTime >= nextAlarm)
                {
                    // With 10 s or more left, urgency is 0 and the beeps are 1 s apart. At 5 s
                    // left, urgency is 0.5 and its square is 0.25, so the gap is 0.78 s. At 0 s
                    // the gap is 0.12 s.
                    float urgency = Mathf.Clamp01((10f - remaining) / 10f);
                    nextAlarm = Time.unscaledTime + Mathf.Lerp(1f, 0.12f, urgency * urgency);
                    Beep.PlayLoud(transform.position);
                }
            }
            else lastBeepSecond = int.MaxValue;
            lastDeployed = deployed;
            // For the nuke, the edge test in the block above follows activationStarted instead of
            // activation.
            lastActivated = kind == DeviceKind.Nuke ? state != null && state.activationStarted : activated;
        }
        int lastBeepSecond = int.MaxValue;
    }

    /// <summary>
    /// An orange translucent sphere that grows to the blast diameter and fades out.
    /// </summary>
    public sealed class SuperBlastVisual : MonoBehaviour
    {
        float born, diameter;
        Renderer shell;

        public static void Spawn(Vector3 position, float radius)
        {
            GameObject gameObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            gameObject.name = "Super Dynamite Expanded Blast";
            gameObject.transform.position = position;
            Object.Destroy(gameObject.GetComponent<Collider>());
            Material material = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.38f, 0.06f, 0.19f) };
            gameObject.GetComponent<Renderer>().sharedMaterial = material;
            SuperBlastVisual visual = gameObject.AddComponent<SuperBlastVisual>();
            // The diameter is never below 1: a radius of 0.3 would give 0.6, which is raised to 1.
            visual.diameter = Mathf.Max(1f, radius * 2f);
            // The object and its material are destroyed at 1.1 s, after the 0.75 s expansion has
            // finished fading out.
            Object.Destroy(gameObject, 1.1f);
            Object.Destroy(material, 1.1f);
        }

        void Awake()
        {
            born = Time.unscaledTime;
            shell = GetComponent<Renderer>();
        }

        void Update()
        {
            // life goes from 0 to 1 over 0.75 s of unscaled time; the scale grows from 0.5 to
            // diameter, then holds at full size, fully clear, until the object is destroyed.
            float life = Mathf.Clamp01((Time.unscaledTime - born) / 0.75f);
            transform.localScale = Vector3.one * Mathf.Lerp(0.5f, diameter, life);
            if (shell != null)
            {
                // Each blast has its own material, so fading it leaves no other blast changed.
                Color color = shell.sharedMaterial.color;
                // Alpha falls linearly from 0.19 to 0 as life goes from 0 to 1.
                color.a = 0.19f * (1f - life);
                shell.sharedMaterial.color = color;
            }
        }
    }

    [HarmonyPatch(typeof(GameInfo), "Awake")]
    static class RegisterBoomItems
    {
        static void Postfix()
        {
            // Runs after each GameInfo.Awake. A registration error is passed to ReportRegistration
            // rather than leaving the postfix, and a null instance does nothing.
            try { Plugin.Instance?.TryRegister(); }
            catch (Exception exception) { Plugin.Instance?.ReportRegistration(exception); }
        }
    }

    [HarmonyPatch(typeof(Player), "get_BlockInputs")]
    static class BlockBoomMenuInputs
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // Only the local player's inputs are blocked, and only while the menu is open.
            if (Plugin.Instance != null && Plugin.Instance.MenuOpen && __instance == Player.LocalPlayer) __result = true;
        }
    }

    [HarmonyPatch]
    static class BlockBoomCamera
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // One prefix covers these three PlayerCamera methods; it skips them, and so freezes
            // camera look, while the menu is open.
            foreach (string method in new[] { "MouseInput", "ControllerRotation", "ApplyAimAssist" })
                yield return AccessTools.Method(typeof(PlayerCamera), method);
        }

        static bool Prefix() { return Plugin.Instance == null || !Plugin.Instance.MenuOpen; }
    }

    [HarmonyPatch(typeof(PlayerHolding), "PickUpInput")]
    static class KeepBoomEForPlacement
    {
        static bool Prefix()
        {
            // The original pick-up runs only when the held item is not a Timer, Mine or Nuke
            // device and the player is not looking at a nuke. A held Super device does not block
            // it.
            Player player = Player.LocalPlayer;
            Item held = player == null ? null : player.Holding.HeldItem;
            return (!Plugin.IsBoom(held) || (Plugin.Kind(held) != DeviceKind.Timer && Plugin.Kind(held) != DeviceKind.Mine && Plugin.Kind(held) != DeviceKind.Nuke))
                && (Plugin.Instance == null || !Plugin.Instance.LookingAtNuke());
        }
    }

    [HarmonyPatch(typeof(Explosive), "ForceExplode")]
    static class NukeMustBeActivated
    {
        static bool Prefix(Explosive __instance)
        {
            // Only a nuke that CanArmNuke rejects has ForceExplode skipped; all other explosives
            // run the original.
            return Plugin.Instance == null || !Plugin.IsBoom(__instance) || Plugin.Kind(__instance) != DeviceKind.Nuke || Plugin.Instance.CanArmNuke(__instance);
        }
    }

    [HarmonyPatch(typeof(Explosive), "ServerExplode")]
    static class BoomDetonation
    {
        static bool Prefix(Explosive __instance)
        {
            // Items that are not devices explode as normal. A nuke that cannot arm is stopped
            // here; every other device calls OnDetonation before the original explosion runs.
            if (Plugin.Instance == null || !Plugin.IsBoom(__instance)) return true;
            if (Plugin.Kind(__instance) == DeviceKind.Nuke && !Plugin.Instance.CanArmNuke(__instance)) return false;
            Plugin.Instance.OnDetonation(__instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(Explosive), "AnimateLighterAndFuse")]
    static class SilentNukeFuse
    {
        /// <summary>
        /// Skips the lighter-and-fuse animation for nukes only.
        /// </summary>
        static bool Prefix(Explosive __instance) { return !Plugin.IsBoom(__instance) || Plugin.Kind(__instance) != DeviceKind.Nuke; }
    }

    /// <summary>
    /// Covers an inventory slot's item image with the device icon, hides the slot's preview
    /// renderer, and undoes both when the slot stops holding a device.
    /// </summary>
    public sealed class BoomSlotIcon : MonoBehaviour
    {
        InventorySlot slot;
        Renderer preview;
        GameObject overlay;
        /// <summary>
        /// The preview's enabled state from before the first Apply; Restore puts it back.
        /// </summary>
        bool wasEnabled;
        bool applied;

        public void Apply(InventorySlot target)
        {
            slot = target;
            Item item = slot.Item;
            // These early returns leave applied false, so a later Restore changes nothing.
            if (!Plugin.IsBoom(item)) return;
            Texture2D icon = BoomVisual.Icon(Plugin.Kind(item));
            if (icon == null) return;
            // The image and preview are private InventorySlot fields read by reflection.
            RawImage image = AccessTools.Field(typeof(InventorySlot), "_itemImage").GetValue(slot) as RawImage;
            preview = AccessTools.Field(typeof(InventorySlot), "_renderer").GetValue(slot) as Renderer;
            if (image == null) return;
            if (overlay == null)
            {
                // The overlay is made once per slot and stretched over the image with full anchors
                // and zero offsets; raycastTarget false leaves clicks to the slot.
                overlay = new GameObject("Boom Dynamite Hotbar Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                overlay.transform.SetParent(image.transform, false);
                RectTransform rect = (RectTransform)overlay.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
                overlay.GetComponent<RawImage>().raycastTarget = false;
            }
            overlay.GetComponent<RawImage>().texture = icon;
            if (preview != null)
            {
                // Recorded only before the first Apply, so a repeated Apply does not store the
                // already-hidden false value.
                if (!applied) wasEnabled = preview.enabled;
                preview.enabled = false;
            }
            overlay.SetActive(true);
            applied = true;
        }

        /// <summary>
        /// Does nothing unless Apply succeeded. Clearing slot also stops Update from checking it
        /// again.
        /// </summary>
        public void Restore()
        {
            if (!applied) return;
            if (overlay != null) overlay.SetActive(false);
            if (preview != null) preview.enabled = wasEnabled;
            slot = null;
            applied = false;
        }

        void Update()
        {
            // Covers an item change that happens without SetItem.
            if (slot != null && !Plugin.IsBoom(slot.Item)) Restore();
        }

        /// <summary>
        /// Shows the preview again if this component goes away while the icon is applied.
        /// </summary>
        void OnDestroy() { Restore(); }
    }

    [HarmonyPatch(typeof(InventorySlot), "SetItem")]
    static class BoomInventoryIcon
    {
        public static void RefreshAll()
        {
            // Checks every slot, inactive ones too: device slots get the component and the icon,
            // and other slots that have one are restored.
            foreach (InventorySlot slot in UnityEngine.Object.FindObjectsByType<InventorySlot>(FindObjectsInactive.Include))
            {
                BoomSlotIcon icon = slot.GetComponent<BoomSlotIcon>();
                if (Plugin.IsBoom(slot.Item))
                {
                    if (icon == null) icon = slot.gameObject.AddComponent<BoomSlotIcon>();
                    icon.Apply(slot);
                }
                else if (icon != null)
                {
                    icon.Restore();
                }
            }
        }

        static void Prefix(InventorySlot __instance, Item item)
        {
            // Before SetItem, a change to a different item restores the slot, so the old icon does
            // not stay; setting the same item keeps it.
            if (__instance.Item != item) __instance.GetComponent<BoomSlotIcon>()?.Restore();
        }

        static void Postfix(InventorySlot __instance)
        {
            // After SetItem, a device item gets its icon, and the component is added on first use.
            if (!Plugin.IsBoom(__instance.Item)) return;
            (__instance.GetComponent<BoomSlotIcon>() ?? __instance.gameObject.AddComponent<BoomSlotIcon>()).Apply(__instance);
        }
    }
}
