/*
 * Loads WAV clips listed in a JSON manifest into float arrays, mixes the playing voices on a
 * background thread, and streams the result to the Windows waveOut device as 48 kHz 16-bit stereo.
 * LaciaNativeAudio holds the shared state: the clip cache, the voice list guarded by gate, and the
 * device handle, which the first Play call opens. LaciaAudioVoice is the game-side handle: each
 * frame it writes distance, pan and game-volume gains into its Voice, and the mixer thread reads
 * them through volatile fields without locking. Destroying the component stops its voice, and
 * LaciaAudioLifetime shuts the mixer down when the application quits.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Lacia.RoR2Mod
{
    public static class LaciaNativeAudio
    {
        public sealed class Clip
        {
            /// <summary>
            /// Samples interleaved by channel, scaled to about -1..1; channels is 1 or 2, since
            /// Load rejects any other count.
            /// </summary>
            public float[] data;
            public int channels;
            public int rate;
            public int Frames { get { return data.Length / channels; } }
        }

        public sealed class Voice
        {
            public Clip clip;
            public bool loop;
            /// <summary>
            /// Set by the game thread to ask the mixer to drop the voice; the mixer answers by
            /// setting finished when it fills its next buffer.
            /// </summary>
            public volatile bool stopped;
            public volatile bool finished;
            /// <summary>
            /// Per-side gains written by LaciaAudioVoice.Update and read by the mixer; both start
            /// at zero, so a new voice is silent until its first Update.
            /// </summary>
            public volatile float left;
            public volatile float right;
            public volatile float rate = 1f;
            /// <summary>
            /// Fractional read position in source frames, advanced only by the mixer while it holds
            /// gate.
            /// </summary>
            public double cursor;
        }

        /// <summary>
        /// Keyed by manifest key; entries are only ever added, so each file is parsed once per
        /// process.
        /// </summary>
        private static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        private static readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Serializes changes to voices between Play, Shutdown and the mixer loop.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Maps keys to file paths under Root; read on the first cache miss in Load.
        /// </summary>
        private static Dictionary<string, string> manifest;
        private static IntPtr device;
        private static Thread worker;
        private static volatile bool running;
        public static volatile float Peak;
        /// <summary>
        /// Set when the device fails to open or the mixer throws; once set, Play stops trying to
        /// reopen the device.
        /// </summary>
        public static string Error;
        /// <summary>
        /// Output frames submitted, 1024 per buffer.
        /// </summary>
        public static long MixedFrames;

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format
        {
            /// <summary>
            /// Pack = 2 gives the 18-byte WAVEFORMATEX layout that waveOutOpen reads.
            /// </summary>
            public ushort tag, channels;
            public uint rate, bytes;
            public ushort align, bits;
            public ushort extra;
        }

        // Full WAVEHDR; the native API declares array buffers through pointers.
        [StructLayout(LayoutKind.Sequential)]
        private struct Header
        {
            public IntPtr data;
            public uint length, recorded;
            public UIntPtr user;
            public uint flags, loops;
            public IntPtr next;
            public UIntPtr reserved;
        }

        [StructLayout(LayoutKind.Explicit, Size = 12)]
        private struct Position
        {
            /// <summary>
            /// Mirrors MMTIME: type selects the union member and bytes overlays its start; Size =
            /// 12 matches the size passed to waveOutGetPosition.
            /// </summary>
            [FieldOffset(0)] public uint type;
            [FieldOffset(4)] public uint bytes;
        }

        [DllImport("winmm.dll")]
        private static extern uint waveOutOpen(out IntPtr handle, uint device, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")]
        private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        private static extern uint waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")]
        private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        private static extern uint waveOutClose(IntPtr handle);
        [DllImport("winmm.dll")]
        private static extern uint waveOutGetPosition(IntPtr handle, ref Position position, uint size);

        public static bool Ready { get { return device != IntPtr.Zero && running; } }
        /// <summary>
        /// Asks for TIME_BYTES (type 4) so the driver reports bytes already played; at 4 bytes per
        /// frame, 192000 is one second. Yields 0 when the device is closed or the call fails.
        /// </summary>
        public static uint ConsumedBytes
        {
            get
            {
                if (!Ready) return 0;
                var position = new Position { type = 4 };
                return waveOutGetPosition(device, ref position, 12) == 0 ? position.bytes : 0;
            }
        }

        static string Root { get { return Path.Combine(Path.GetDirectoryName(typeof(LaciaNativeAudio).Assembly.Location), "Audio"); } }

        /// <summary>
        /// Returns the cached clip, or null when the key is not in the manifest. Otherwise it
        /// parses the file and throws InvalidDataException for a non-RIFF file, a channel count
        /// other than 1 or 2, a non-positive rate, a format other than integer PCM or float, or an
        /// unsupported bit depth.
        /// </summary>
        public static Clip Load(string key)
        {
            Clip clip;
            if (clips.TryGetValue(key, out clip)) return clip;
            if (manifest == null) manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Root, "manifest.json")));
            string file;
            if (!manifest.TryGetValue(key, out file)) return null;
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(Root, file))))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not RIFF: " + file);
                // Skips the RIFF size and form type.
                reader.ReadUInt32(); reader.ReadChars(4);
                ushort tag = 0, channels = 0, bits = 0;
                int rate = 0;
                byte[] raw = null;
                // Walks chunks while a full 8-byte chunk header remains; chunks other than fmt and
                // data are skipped by the seek below.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    long end = reader.BaseStream.Position + size;
                    if (id == "fmt ")
                    {
                        tag = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadInt32();
                        reader.ReadUInt16(); bits = reader.ReadUInt16();
                        // WAVE_FORMAT_EXTENSIBLE: skips cbSize, valid bits and channel mask; the
                        // first two bytes of the sub-format GUID hold the real tag, 1 or 3.
                        if (tag == 0xFFFE && size >= 40) { reader.ReadUInt16(); reader.ReadUInt16(); reader.ReadUInt32(); tag = reader.ReadUInt16(); }
                    }
                    else if (id == "data") raw = reader.ReadBytes(size);
                    // Chunk bodies are padded to even length, so an odd size also skips one pad
                    // byte; the seek also passes any fmt bytes not read.
                    reader.BaseStream.Position = end + (size & 1);
                }
                if (raw == null || (channels != 1 && channels != 2) || rate <= 0 || (tag != 1 && tag != 3)) throw new InvalidDataException("Unsupported WAV: " + file);
                // Data gets one entry per sample: 4800 bytes of 16-bit stereo give 2400 entries, or
                // 1200 frames.
                int bytes = bits / 8, frames = raw.Length / bytes;
                float[] data = new float[frames];
                // 32-bit float passes through, and integer formats divide by full scale: 16-bit
                // -16384 gives -0.5. 24-bit shifts its three bytes into the top of an int so the
                // sign lands in bit 31; 8-bit is unsigned and centred on 128.
                for (int i = 0, o = 0; i < frames; i++, o += bytes)
                    data[i] = tag == 3 && bits == 32 ? BitConverter.ToSingle(raw, o) : bits == 16 ? BitConverter.ToInt16(raw, o) / 32768f
                        : bits == 24 ? ((raw[o] | raw[o + 1] << 8 | raw[o + 2] << 16) << 8) / 2147483648f
                        : bits == 32 ? BitConverter.ToInt32(raw, o) / 2147483648f
                        : bits == 8 ? (raw[o] - 128) / 128f : throw new InvalidDataException("Unsupported PCM bits");
                return clips[key] = new Clip { data = data, channels = channels, rate = rate };
            }
        }

        /// <summary>
        /// Opens the device on first use. If opening fails, Error stays set and every later call
        /// returns null. A new voice is heard from the next buffer the worker fills.
        /// </summary>
        public static Voice Play(Clip clip, bool loop)
        {
            if (!Ready && Error == null) Start();
            if (!Ready) return null;
            var voice = new Voice { clip = clip, loop = loop };
            lock (gate) voices.Add(voice);
            return voice;
        }

        private static void Start()
        {
            // 48000 frames of 4 bytes give 192000 bytes per second, and align 4 is one stereo
            // 16-bit frame. uint.MaxValue is WAVE_MAPPER, so the system picks the output, and no
            // callback is set because Mix polls.
            var format = new Format { tag = 1, channels = 2, rate = 48000, bytes = 192000, align = 4, bits = 16 };
            uint result = waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            if (result != 0) { Error = "waveOutOpen: " + result; device = IntPtr.Zero; return; }
            running = true;
            worker = new Thread(Mix) { IsBackground = true, Name = "Lacia PCM mixer" };
            worker.Start();
        }

        /// <summary>
        /// Keeps three 1024-frame buffers, about 21 ms each at 48 kHz, cycling through the driver
        /// by polling header flags, and sleeps 3 ms when none is free. An exception records Error
        /// and ends the loop. The finally block resets and closes the device and sets device to
        /// zero, which makes Ready false.
        /// </summary>
        private static void Mix()
        {
            uint headerSize = (uint)Marshal.SizeOf(typeof(Header));
            var pcm = new IntPtr[3]; var headers = new IntPtr[3];
            var bytes = new byte[1024 * 2 * 2]; var accumulator = new float[1024 * 2];
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    pcm[i] = Marshal.AllocHGlobal(bytes.Length); headers[i] = Marshal.AllocHGlobal((int)headerSize);
                    // flags = 1 (WHDR_DONE) marks each new buffer as free, so the first pass fills
                    // all three.
                    Marshal.StructureToPtr(new Header { data = pcm[i], length = (uint)bytes.Length, flags = 1 }, headers[i], false);
                    if (waveOutPrepareHeader(device, headers[i], headerSize) != 0) throw new Exception("Cannot prepare PCM buffer");
                }
                while (running)
                {
                    bool wrote = false;
                    for (int b = 0; b < 3 && running; b++)
                    {
                        var header = Marshal.PtrToStructure<Header>(headers[b]);
                        // Skips a buffer the driver still holds: WHDR_INQUEUE (16) set and
                        // WHDR_DONE (1) clear.
                        if ((header.flags & 1) == 0 && (header.flags & 16) != 0) continue;
                        Array.Clear(accumulator, 0, accumulator.Length);
                        lock (gate)
                        {
                            // Iterates backwards so RemoveAt does not shift voices not yet
                            // visited.
                            for (int v = voices.Count - 1; v >= 0; v--)
                            {
                                var voice = voices[v];
                                if (voice.stopped) { voice.finished = true; voices.RemoveAt(v); continue; }
                                var clip = voice.clip;
                                // A 44100 Hz clip at rate 1 advances 0.91875 source frames per
                                // output frame; rate 2 doubles that.
                                double step = clip.rate / 48000.0 * voice.rate;
                                for (int frame = 0; frame < 1024; frame++)
                                {
                                    if (voice.cursor >= clip.Frames)
                                    {
                                        // The modulo keeps the fractional overshoot, so a looping
                                        // clip stays in phase across the wrap.
                                        if (voice.loop) voice.cursor %= clip.Frames;
                                        else { voice.finished = true; break; }
                                    }
                                    // Truncating the cursor picks the earlier source frame,
                                    // without interpolation.
                                    int source = (int)voice.cursor * clip.channels;
                                    accumulator[frame * 2] += clip.data[source] * voice.left;
                                    // For mono, source + channels - 1 equals source, so both sides
                                    // read the same sample; for stereo it reads the right channel.
                                    accumulator[frame * 2 + 1] += clip.data[source + clip.channels - 1] * voice.right;
                                    voice.cursor += step;
                                }
                                if (voice.finished) voices.RemoveAt(v);
                            }
                        }
                        for (int i = 0; i < accumulator.Length; i++)
                        {
                            // Summed voices are clamped before the 16-bit conversion: 0.5 becomes
                            // 16383, stored low byte first.
                            float value = Math.Max(-1f, Math.Min(1f, accumulator[i]));
                            Peak = Math.Max(Peak, Math.Abs(value));
                            short pcmValue = (short)(value * short.MaxValue);
                            bytes[i * 2] = (byte)pcmValue;
                            bytes[i * 2 + 1] = (byte)(pcmValue >> 8);
                        }
                        Marshal.Copy(bytes, 0, pcm[b], bytes.Length);
                        uint writeResult = waveOutWrite(device, headers[b], headerSize);
                        if (writeResult != 0) throw new Exception("PCM write: " + writeResult);
                        MixedFrames += 1024; wrote = true;
                    }
                    if (!wrote) Thread.Sleep(3);
                }
            }
            catch (Exception ex) { Error = ex.ToString(); running = false; }
            finally
            {
                if (device != IntPtr.Zero)
                {
                    // Reset returns queued buffers to the application, so they can be unprepared
                    // before their memory is freed.
                    waveOutReset(device);
                    for (int i = 0; i < 3; i++)
                    {
                        if (headers[i] != IntPtr.Zero) { waveOutUnprepareHeader(device, headers[i], headerSize); Marshal.FreeHGlobal(headers[i]); }
                        if (pcm[i] != IntPtr.Zero) Marshal.FreeHGlobal(pcm[i]);
                    }
                    waveOutClose(device); device = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Ends the mixer loop, waits up to one second for the worker to release the device, and
        /// drops all remaining voices.
        /// </summary>
        public static void Shutdown()
        {
            running = false;
            if (worker != null && worker.IsAlive) worker.Join(1000);
            lock (gate) voices.Clear();
        }
    }

    public sealed class LaciaAudioVoice : MonoBehaviour
    {
        public float volume = .35f;
        public float spatialBlend = 1f;
        public float PlaybackRate { get; private set; } = 1f;
        public bool crossRegionRange;

        /// <summary>
        /// Without crossRegion: full gain within 6 units, then 6/distance (12 gives 0.5), and
        /// silence from 140. With it: 1 up to 30, easing smoothly to 0.2 at
        /// LaciaCrossRules.MaxDistance, and silence beyond.
        /// </summary>
        public static float DistanceGain(float distance, bool crossRegion)
        {
            if (!crossRegion) return distance >= 140f ? 0f : distance <= 6f ? 1f : 6f / distance;
            return distance > LaciaCrossRules.MaxDistance ? 0f : Mathf.Lerp(1f, .2f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, LaciaCrossRules.MaxDistance, distance)));
        }
        /// <summary>
        /// Cached product of the master and sfx volumes, and the unscaled time of its next refresh;
        /// shared by every voice.
        /// </summary>
        private static float gameGain = 1f;
        private static float volumeAt;
        private LaciaNativeAudio.Voice voice;

        /// <summary>
        /// Runs Update at once so the gains, which start at zero, are set before the mixer reads
        /// them; if Play returned null, this schedules the object's destruction.
        /// </summary>
        public void Initialize(LaciaNativeAudio.Clip clip, bool loop)
        {
            voice = LaciaNativeAudio.Play(clip, loop);
            Update();
        }

        public void SetPlaybackRate(float value)
        {
            // Non-finite rates fall back to 1; finite ones are clamped to 0.0001..10000.
            PlaybackRate = float.IsNaN(value) || float.IsInfinity(value) ? 1 : Mathf.Clamp(value, .0001f, 10000);
            if (voice != null) voice.rate = PlaybackRate;
        }

        public void Stop() { if (voice != null) voice.stopped = true; }

        void Update()
        {
            if (voice == null || voice.finished) { Destroy(gameObject); return; }
            float gain = volume;
            // Uses the first camera rig whose scene camera is enabled, falling back to
            // Camera.main.
            var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.sceneCam && r.sceneCam.enabled);
            var camera = rig ? rig.sceneCam : Camera.main;
            float pan = 0f;
            if (camera && spatialBlend > 0f)
            {
                var offset = transform.position - camera.transform.position;
                float distance = offset.magnitude;
                // spatialBlend moves between no distance attenuation at 0 and full DistanceGain at
                // 1.
                gain *= Mathf.Lerp(1f, DistanceGain(distance, crossRegionRange), spatialBlend);
                // The dot product lies in -1..1, so pan spans -0.5..0.5 at full blend.
                if (distance > 0f) pan = Vector3.Dot(camera.transform.right, offset / distance) * .5f * spatialBlend;
            }
            gain *= GameGain();
            // Keep already playing voices silent whenever the run is paused.
            if (Run.instance && Time.timeScale == 0f) gain = 0;
            // Only the far side is attenuated: pan 0.5 (sound fully right) gives left 0.5 × gain
            // and right the full gain.
            voice.left = gain * (1f - Mathf.Max(0f, pan));
            voice.right = gain * (1f + Mathf.Min(0f, pan));
        }
        /// <summary>
        /// Re-reads the volume convars at most once every 0.25 s of unscaled time.
        /// </summary>
        private static float GameGain()
        {
            if (Time.unscaledTime >= volumeAt)
            {
                volumeAt = Time.unscaledTime + .25f;
                gameGain = ReadVolume("volume_master") * ReadVolume("volume_sfx");
            }
            return gameGain;
        }
        /// <summary>
        /// Convar values are percentages parsed with the invariant culture, so "80" gives 0.8; a
        /// missing console or convar, or unparsable text, gives 1.
        /// </summary>
        private static float ReadVolume(string key)
        {
            var console = RoR2.Console.instance;
            var variable = console ? console.FindConVar(key) : null;
            float value;
            return variable != null && float.TryParse(variable.GetString(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? Mathf.Clamp01(value / 100) : 1f;
        }
        /// <summary>
        /// Flags the voice so the mixer drops it on its next buffer.
        /// </summary>
        void OnDestroy() { Stop(); }
    }

    public sealed class LaciaAudioLifetime : MonoBehaviour
    {
        void OnApplicationQuit() { LaciaNativeAudio.Shutdown(); }
    }
}
