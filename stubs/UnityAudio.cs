// Stand-in for Unity's audio and web request modules (not Unity's): sounds that play are logged by
// clip name; the audio request reads a file: URI and decodes WAV (PCM) for the clip's length, and
// reports other formats as an error.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        // Nothing is heard, so the samples are not kept.
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float spatialBlend, volume = 1;
        public bool loop, ignoreListenerVolume;
        public void Play() => Debug.Log("Sound: " + clip.name);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Debug.Log("Sound: " + clip.name);
    }

    public static class AudioListener
    {
        public static float volume = 1;
    }

    public enum AudioType { WAV, MPEG, OGGVORBIS }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, DataProcessingError }
        readonly string uri;
        readonly AudioType type;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }
        internal UnityWebRequest(string uri, AudioType type) { this.uri = uri; this.type = type; }

        /// <summary>Loads at once; the coroutine that yields it goes on in the next frame.</summary>
        public UnityWebRequest SendWebRequest()
        {
            try
            {
                if (type != AudioType.WAV) throw new InvalidDataException("Cannot decode " + type + " audio.");
                string path = new Uri(uri).LocalPath;
                byte[] data = File.ReadAllBytes(path);
                if (Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") throw new InvalidDataException("Not a WAV file.");
                int channels = 0, rate = 0, bits = 0;
                // Chunks follow the 12-byte header: id, size, then data padded to an even length.
                for (int at = 12, size; at + 8 <= data.Length; at += 8 + size + (size & 1))
                {
                    string id = Encoding.ASCII.GetString(data, at, 4);
                    size = BitConverter.ToInt32(data, at + 4);
                    if (id == "fmt ")
                    {
                        if (BitConverter.ToInt16(data, at + 8) != 1) throw new InvalidDataException("WAV data is not PCM.");
                        channels = BitConverter.ToInt16(data, at + 10); rate = BitConverter.ToInt32(data, at + 12); bits = BitConverter.ToInt16(data, at + 22);
                    }
                    else if (id == "data" && rate > 0)
                    {
                        clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), size / (channels * bits / 8), channels, rate, false);
                        result = Result.Success;
                        return this;
                    }
                }
                throw new InvalidDataException("WAV file has no PCM data.");
            }
            catch (Exception exception) { result = Result.DataProcessingError; error = exception.Message; }
            return this;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
