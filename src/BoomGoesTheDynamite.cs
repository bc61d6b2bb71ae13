/*
 * Embedded glTF binary models are turned into Unity meshes, and nuke activation sounds are played,
 * for the dynamite device kinds. GlbModel.Create reads the embedded resource for a kind, splits it
 * into its JSON and binary chunks, and passes them to Build. Build decodes the first primitive's
 * vertex and index data, rescales and mirrors it into Unity's coordinate space, and attaches a
 * textured material. NukeAudio keeps its clips in static fields shared by every caller.
 * EnsureLoaded starts a coroutine for an optional audio file beside the plugin assembly, and
 * PlayActivation falls back to a synthesized tone until that file has loaded.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using FishNet.Broadcast;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace BoomGoesTheDynamite
{
    /// <summary>
    /// Member order matters: GlbModel uses the numeric value to index both Files and the per-kind
    /// height table, so reordering members changes which model and height each kind gets.
    /// </summary>
    public enum DeviceKind : byte
    {
        Super,
        Nuke,
        Timer,
        Mine
    }

    /// <summary>
    /// Each broadcast wraps a single string field for sending through FishNet's broadcast system.
    /// </summary>
    public struct CommandMessage : IBroadcast { public string json; }
    public struct ReplyMessage : IBroadcast { public string text; }
    public struct StateMessage : IBroadcast { public string json; }
    public struct NukeFlashMessage : IBroadcast { public string json; }

    /// <summary>
    /// Only the first mesh, its first primitive and the first image of a model are used.
    /// </summary>
    internal static class GlbModel
    {
        const uint JsonChunk = 0x4E4F534A;
        const uint BinaryChunk = 0x004E4942;
        static readonly string[] Files = { "super.glb", "nuke.glb", "timer.glb", "mine.glb" };

        /// <summary>
        /// The resource name is the prefix plus Files[(int)kind], so Nuke loads
        /// "BoomDynamite.nuke.glb". After the magic and version check, chunks are read as length,
        /// type and payload until the stream reaches the header's total length. Chunk types other
        /// than JSON and binary are read and dropped.
        /// </summary>
        public static Transform Create(Transform parent, DeviceKind kind)
        {
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BoomDynamite." + Files[(int)kind]);
            if (s == null) throw new InvalidOperationException("Embedded dynamite model is missing.");
            using BinaryReader r = new(s);
            if (r.ReadUInt32() != 0x46546C67 || r.ReadUInt32() != 2) throw new InvalidDataException("Dynamite model is not a glTF 2.0 binary model.");
            uint total = r.ReadUInt32();
            string json = null; byte[] bin = null;
            while (s.Position < total)
            {
                int len = r.ReadInt32(); uint type = r.ReadUInt32(); byte[] data = r.ReadBytes(len);
                // Trailing padding is trimmed so JObject.Parse receives only the JSON text.
                if (type == JsonChunk) json = Encoding.UTF8.GetString(data).TrimEnd('\0', ' ', '\t', '\r', '\n');
                else if (type == BinaryChunk) bin = data;
            }
            if (json == null || bin == null) throw new InvalidDataException("Dynamite GLB is missing JSON or mesh data.");
            return Build(parent, JObject.Parse(json), bin, kind);
        }

        static Transform Build(Transform parent, JObject gltf, byte[] binary, DeviceKind kind)
        {
            var primitive = (JObject)gltf["meshes"][0]["primitives"][0];
            var attributes = (JObject)primitive["attributes"];
            var positions = ReadVec3(gltf, binary, (int)attributes["POSITION"]);
            var normals = ReadVec3(gltf, binary, (int)attributes["NORMAL"]);
            var uvs = ReadVec2(gltf, binary, (int)attributes["TEXCOORD_0"]);
            var indices = ReadIndices(gltf, binary, (int)primitive["indices"]);

            // Bounds are gathered before any transform so that scale and centering use the model's
            // raw extents.
            float minY = float.MaxValue, maxY = float.MinValue, minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var p in positions) { minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y); minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x); minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z); }
            // Y is left at zero here because the vertical shift subtracts minY, so the model
            // stands on the parent's origin and is centred only in X and Z.
            Vector3 center = new((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            float targetHeight = new[] { 0.55f, 0.9f, 0.54f, 0.28f }[(int)kind];
            // For example, Nuke has a target height of 0.9, so a model 1.8 units tall gets scale
            // 0.5. The 0.01 floor keeps a flat model from dividing by zero.
            float scale = targetHeight / Mathf.Max(0.01f, maxY - minY);
            // Negating Z mirrors glTF's right-handed space into Unity's left-handed space, and
            // normals are mirrored the same way on the next line.
            for (int i = 0; i < positions.Length; i++) positions[i] = new Vector3((positions[i].x - center.x) * scale, (positions[i].y - minY) * scale, -(positions[i].z - center.z) * scale);
            for (int i = 0; i < normals.Length; i++) normals[i] = new Vector3(normals[i].x, normals[i].y, -normals[i].z);
            // V is flipped because glTF measures texture rows from the top while Unity measures
            // them from the bottom.
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(uvs[i].x, 1f - uvs[i].y);
            // The Z mirror reverses each triangle's winding, so swapping its second and third
            // index restores outward-facing triangles that would otherwise be back-face culled.
            // Leftover indices beyond a multiple of three are left untouched.
            for (int i = 0; i + 2 < indices.Length; i += 3) { (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]); }

            Mesh mesh = new() { name = "Imported Dynamite Model" };
            // 32-bit indices keep meshes with more than 65535 vertices intact.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = positions; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = indices; mesh.RecalculateBounds();
            GameObject host = new("BoomImportedModel");
            host.transform.SetParent(parent, false);
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(gltf, binary);
            // Setting -1 stops the renderer from sampling a baked lightmap that was made for other
            // scene objects.
            renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1;
            return host.transform;
        }

        /// <summary>
        /// The URP Lit shader is tried first and Standard is used when it is absent. The texture is
        /// set both as mainTexture and as _BaseMap, the property URP shaders read.
        /// </summary>
        static Material Material(JObject gltf, byte[] binary)
        {
            Material mat = new(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"))
            { name = "Imported Dynamite Material", color = Color.white };
            var images = (JArray)gltf["images"];
            if (images != null && images.Count > 0)
            {
                int view = (int)((JObject)images[0])["bufferView"];
                JObject span = (JObject)gltf["bufferViews"][view];
                int offset = Value(span, "byteOffset"); int length = Value(span, "byteLength");
                byte[] data = new byte[length];
                Buffer.BlockCopy(binary, offset, data, 0, length);
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                Texture2D texture = new(2, 2, TextureFormat.RGBA32, false) { name = "Imported Dynamite Texture", wrapMode = TextureWrapMode.Repeat };
                if (!ImageConversion.LoadImage(texture, data)) throw new InvalidDataException("Dynamite model texture could not be decoded.");
                mat.mainTexture = texture;
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
            }
            return mat;
        }

        /// <summary>
        /// Absent properties read as 0, which is glTF's default for byteOffset. For byteStride, 0
        /// makes the readers fall back to tightly packed data.
        /// </summary>
        static int Value(JObject value, string name)
        {
            return value[name] != null ? (int)value[name] : 0;
        }

        // This reader follows glTF accessor strides instead of assuming a fixed vertex layout.
        static int Offset(JObject gltf, int accessorIndex, out JObject accessor, out JObject view)
        {
            accessor = (JObject)gltf["accessors"][accessorIndex];
            view = (JObject)gltf["bufferViews"][(int)accessor["bufferView"]];
            // For example, a view offset of 64 plus an accessor offset of 12 starts reading at
            // byte 76 of the binary chunk.
            return Value(view, "byteOffset") + Value(accessor, "byteOffset");
        }

        static Vector3[] ReadVec3(JObject gltf, byte[] data, int index)
        {
            int offset = Offset(gltf, index, out var accessor, out var view);
            // The fallback stride of 12 is three packed 4-byte floats. With an interleaved stride
            // of 32, vertex i starts at offset + 32 * i.
            int count = (int)accessor["count"]; int stride = Value(view, "byteStride"); if (stride == 0) stride = 12;
            var value = new Vector3[count];
            for (int i = 0; i < count; i++) { int cursor = offset + i * stride; value[i] = new Vector3(Float(data, cursor), Float(data, cursor + 4), Float(data, cursor + 8)); }
            return value;
        }

        static Vector2[] ReadVec2(JObject gltf, byte[] data, int index)
        {
            int offset = Offset(gltf, index, out var accessor, out var view);
            int count = (int)accessor["count"]; int stride = Value(view, "byteStride"); if (stride == 0) stride = 8;
            var value = new Vector2[count];
            for (int i = 0; i < count; i++) { int cursor = offset + i * stride; value[i] = new Vector2(Float(data, cursor), Float(data, cursor + 4)); }
            return value;
        }

        static int[] ReadIndices(JObject gltf, byte[] data, int index)
        {
            int offset = Offset(gltf, index, out var accessor, out var view);
            // 5125 reads four bytes per index, 5123 reads two, and any other component type reads
            // one.
            int count = (int)accessor["count"]; int type = (int)accessor["componentType"]; int size = type == 5125 ? 4 : type == 5123 ? 2 : 1;
            int stride = Value(view, "byteStride"); if (stride == 0) stride = size;
            var values = new int[count];
            for (int i = 0; i < count; i++) { int cursor = offset + i * stride; values[i] = type == 5125 ? (int)BitConverter.ToUInt32(data, cursor) : type == 5123 ? BitConverter.ToUInt16(data, cursor) : data[cursor]; }
            return values;
        }

        static float Float(byte[] data, int offset) => BitConverter.ToSingle(data, offset);
    }

    internal static class NukeAudio
    {
        /// <summary>
        /// Activation holds the loaded file. Fallback and tinnitus are generated on first use. The
        /// loading flag stops a second coroutine from starting while one is running.
        /// </summary>
        static AudioClip activation, fallback, tinnitus; static bool loading;
        /// <summary>
        /// The 0.8 s fallback matches the duration of the synthesized fallback tone.
        /// </summary>
        public static float Duration => activation != null ? Mathf.Max(0.1f, activation.length) : 0.8f;

        /// <summary>
        /// The extensions are tried in order and only the first existing file is loaded. If none
        /// exists, loading stays false, so every call searches the folder again.
        /// </summary>
        public static void EnsureLoaded(MonoBehaviour host)
        {
            if (activation != null || loading || host == null) return;
            string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            foreach (string extension in new[] { ".mp3", ".wav", ".ogg" })
            {
                string file = Path.Combine(folder, "NukeActivation" + extension);
                if (!File.Exists(file)) continue;
                loading = true;
                host.StartCoroutine(Load(file, extension));
                return;
            }
        }

        static IEnumerator Load(string path, string extension)
        {
            AudioType type = extension == ".mp3" ? AudioType.MPEG : extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            // The local path is converted to a file URI so UnityWebRequest can read it.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success) activation = DownloadHandlerAudioClip.GetContent(request);
                else Debug.LogWarning("Boom Dynamite could not load nuke activation audio: " + request.error);
            }
            // Loading is reset after both success and failure, and a failure leaves activation
            // null, so a later EnsureLoaded retries.
            loading = false;
        }

        /// <summary>
        /// The clip is generated once and cached through the ref field. The envelope rises over the
        /// first 1/12 s and falls over the last 1/8 s. For a 0.8 s tone at t = 0.75, the envelope
        /// is (0.8 - 0.75) * 8 = 0.4.
        /// </summary>
        static AudioClip Tone(ref AudioClip clip, string name, float duration, float frequency, float volume)
        {
            if (clip != null) return clip;
            const int rate = 22050; int samples = (int)(rate * duration); float[] value = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / rate;
                float env = Mathf.Min(1f, Mathf.Min(t * 12f, (duration - t) * 8f));
                value[i] = Mathf.Sin(t * Mathf.PI * 2f * frequency) * env * volume;
            }
            clip = AudioClip.Create(name, samples, 1, rate, false); clip.SetData(value, 0); return clip;
        }

        public static void PlayActivation(Vector3 position)
        {
            AudioClip clip = activation ?? Tone(ref fallback, "Nuke activation fallback", .8f, 520f, .3f);
            GameObject host = new("Nuke Activation Audio") { transform = { position = position } };
            // A spatialBlend of 0 plays the sound in 2D, so the position does not change its
            // loudness.
            AudioSource source = host.AddComponent<AudioSource>(); source.clip = clip; source.spatialBlend = 0f; source.volume = .9f; source.Play();
            // The 0.2 s margin lets playback finish before the host object is destroyed.
            Object.Destroy(host, clip.length + .2f);
        }

        public static AudioClip Tinnitus => tinnitus != null ? tinnitus : tinnitus = CreateTinnitus();

        static AudioClip CreateTinnitus()
        {
            const int rate = 22050, total = 2 * rate; float[] value = new float[total];
            for (int i = 0; i < total; i++)
            {
                float t = (float)i / rate;
                // The 0.333 s period gives three beeps a second. Each beep is a sine-shaped swell
                // over 0.22 s followed by about 0.11 s of silence, so the 2 s clip holds six 850
                // Hz beeps.
                float p = t % 0.333333f;
                float env = p < .22f ? Mathf.Sin(Mathf.PI * p / .22f) : 0f;
                value[i] = Mathf.Sin(t * Mathf.PI * 2f * 850f) * env * .2f;
            }
            tinnitus = AudioClip.Create("Nuke aftermath beeping", total, 1, rate, false);
            tinnitus.SetData(value, 0);
            return tinnitus;
        }
    }
}
