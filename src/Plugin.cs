using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace PerfectProximityVoice
{
    [BepInPlugin("perfect.proximity.voice", "Perfect Proximity Voice", "0.2.5")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both sides register and invoke by this exact string, so clients using a different name
        /// neither send to nor hear each other.
        /// </summary>
        private const string RpcName = "PPV_Audio_018";
        private const int Rate = 16000;
        /// <summary>
        /// 1600 samples at the 16000 Hz rate is 0.1 s of audio per packet. Receive drops any packet
        /// whose sample count is not exactly this value.
        /// </summary>
        private const int Frame = 1600;
        /// <summary>
        /// The "N" format gives 32 hex characters with no dashes. The token is written first in
        /// every packet; Receive drops packets carrying this client's own token, and any token that
        /// is not 32 characters long.
        /// </summary>
        private readonly string sessionToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Hit buffer reused by every occlusion raycast; RaycastNonAlloc stores at most 12 hits, so
        /// anything further along a crowded ray is not counted.
        /// </summary>
        private readonly RaycastHit[] occlusionHits = new RaycastHit[12];
        private ConfigEntry<KeyCode> pushKey;
        private ConfigEntry<KeyCode> muteAllPlayersKey;
        /// <summary>
        /// Toggled by muteAllPlayersKey; while set, Update drives every speaker's target volume to
        /// 0 but keeps receiving and buffering audio.
        /// </summary>
        private bool muteAllPlayers;
        private ConfigEntry<float> range;
        private ConfigEntry<float> volume;
        private ConfigEntry<float> voiceGain;
        private ConfigEntry<bool> caveReverbEnabled;
        private ConfigEntry<float> caveReverbLevel;
        private ConfigEntry<float> caveReverbDecay;
        private ConfigEntry<bool> obstructionEnabled;
        private ConfigEntry<float> wallVoiceVolume;
        private ConfigEntry<float> doorVoiceVolume;
        private ConfigEntry<float> wallLowPass;
        private ConfigEntry<float> doorLowPass;
        /// <summary>
        /// Next unscaled time at which occlusion raycasts run; they are limited to once every 0.25
        /// s across all speakers.
        /// </summary>
        private float nextOcclusionCheck;
        private float nextMicDeviceCheck;
        private bool hasMicrophoneDevice;
        private ConfigEntry<string> playerVolumes;
        /// <summary>
        /// Player uid mapped to a volume multiplier between 0 and 2; a uid with no entry plays at
        /// 1. SetPlayerVolume writes every change back into the playerVolumes string.
        /// </summary>
        private readonly Dictionary<long, float> individualVolumes = new Dictionary<long, float>();
        private GUIStyle voiceTitleStyle;
        private Vector2 voiceScroll;
        private bool voicePanelVisible;
        private float nextPlayerScan;
        /// <summary>
        /// Uid mapped to display name, refreshed every 3 s from the network peers. Entries are only
        /// added or overwritten here, so names of departed players remain.
        /// </summary>
        private readonly Dictionary<long, string> knownNames = new Dictionary<long, string>();
        private ConfigEntry<string> microphoneDevice;
        private ConfigEntry<int> microphoneChannel;
        private string activeDevice;
        /// <summary>
        /// Capture buffers reused by every CaptureAndSend call. captureInterleaved holds Frame
        /// samples per channel and is reallocated whenever the microphone's channel count differs
        /// from captureBufferChannels, which starts at 2.
        /// </summary>
        private float[] captureInterleaved = new float[Frame * 2];
        private float[] captureSamples = new float[Frame];
        private byte[] captureEncoded = new byte[Frame];
        private int captureBufferChannels = 2;
        private float nextMicLog;
        private AudioClip microphone;
        private string micName;
        /// <summary>
        /// Read cursor, in sample frames, into the microphone's 2-second looping clip; reset to 0
        /// whenever the microphone starts or stops.
        /// </summary>
        private int lastMicPosition;
        /// <summary>
        /// One Speaker per remote sender uid, created on that sender's first accepted packet; the
        /// dictionary is only emptied in OnDestroy.
        /// </summary>
        private readonly Dictionary<long, Speaker> speakers = new Dictionary<long, Speaker>();
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on, also used as the target for
        /// invokeRpc. When ZRoutedRpc.instance becomes a different object, TryRegister registers
        /// again on the new one.
        /// </summary>
        private object registeredOn;
        private MethodInfo invokeRpc;
        /// <summary>
        /// One flag shared by several warnings; once any of them sets it, all the others stay
        /// silent for the rest of the session.
        /// </summary>
        private bool warned;
        private bool transmitting;
        private GUIStyle playerLabelStyle;
        private GUIStyle playerValueStyle;
        private GUIStyle playerVoiceStyle;
        private Texture2D micIconTexture;
        private Font averiaFont;
        private UnityEngine.Object averiaTmpFont;
        private Type nativeSliderType;
        /// <summary>
        /// Cloned game sliders keyed by player uid; each is created once and then only shown,
        /// hidden, moved and updated.
        /// </summary>
        private readonly Dictionary<long, NativeSliderControl> nativeSliders = new Dictionary<long, NativeSliderControl>();
        private Canvas playerControlsCanvas;
        /// <summary>
        /// Timer fields below hold Time.unscaledTime deadlines, so they keep running while the game
        /// is paused or time-scaled.
        /// </summary>
        private float nextRegistration;
        private bool pickupRebound;
        private float nextPickupBind;
        private float nextDungeonCheck;
        private float nextFontRetry;
        private bool dungeonReverbActive;
        /// <summary>
        /// Cached reflection handle for a bool dungeon or cave flag on the player; at most one of
        /// this field and the property below is set.
        /// </summary>
        private FieldInfo insideDungeonField;
        private PropertyInfo insideDungeonProperty;

        private void Awake()
        {
            pushKey = Config.Bind("Voice", "PushToTalk", KeyCode.V, "Hold to transmit.");
            muteAllPlayersKey = Config.Bind("Voice", "MuteAllPlayersKey", KeyCode.None,
                "Toggle mute for all incoming player voices. Unassigned by default.");
            range = Config.Bind("Voice", "RangeMeters", 25f, "Maximum audible distance.");
            volume = Config.Bind("Voice", "Volume", 1f, "Incoming voice volume (0 to 1).");
            voiceGain = Config.Bind("Voice", "VoiceGain", 8f, "Incoming voice amplification. Soft limiter enabled.");
            caveReverbEnabled = Config.Bind("Audio", "DungeonReverb", true, "Enable subtle voice echo in dungeon environments.");
            caveReverbLevel = Config.Bind("Audio", "DungeonReverbLevel", -350f,
                "Medium wet reverb level in mB (-10000 to 2000). Lower is quieter.");
            caveReverbDecay = Config.Bind("Audio", "DungeonReverbDecay", 1.45f,
                "Medium dungeon voice reverb decay in seconds (0.1 to 3).");
            obstructionEnabled = Config.Bind("Audio", "ObstructionEnabled", true,
                "Muffle incoming voice when walls or doors block the listener's line of sight.");
            wallVoiceVolume = Config.Bind("Audio", "WallVoiceVolume", 0.58f,
                "Voice volume multiplier through one wall (0.1 to 1).");
            doorVoiceVolume = Config.Bind("Audio", "DoorVoiceVolume", 0.42f,
                "Voice volume multiplier through a door (0.1 to 1).");
            wallLowPass = Config.Bind("Audio", "WallLowPassHz", 2200f,
                "Low-pass cutoff through walls (500 to 8000 Hz).");
            doorLowPass = Config.Bind("Audio", "DoorLowPassHz", 1500f,
                "Low-pass cutoff through doors (500 to 8000 Hz).");
            // Must be bound before LoadPlayerVolumes, which parses its value into
            // individualVolumes.
            playerVolumes = Config.Bind("Voice", "IndividualVolumes", "", "Per-player voice volumes as uid=percent entries separated by semicolons (0-200).");
            LoadPlayerVolumes();
            microphoneDevice = Config.Bind("Voice", "MicrophoneDevice", "",
                "Exact microphone name from BepInEx log. Empty = Windows/Unity default microphone.");
            microphoneChannel = Config.Bind("Voice", "MicrophoneChannel", 1,
                "1-based input channel. Focusrite Input 2 = 2. 0 = mix all channels.");
            // Stopping the microphone is enough to switch devices: the next CaptureAndSend calls
            // StartMicrophone, which reads the new device name.
            microphoneDevice.SettingChanged += (object sender, EventArgs args) =>
            {
                StopMicrophone();
            };
            LogMicrophones();
            // Game fonts may not be loaded this early; DrawPlayerVoiceControls calls this again
            // every 2 s while averiaFont is still null.
            LoadGameUiAssets();
            LoadPushToTalkIcon();
            Logger.LogInfo("Perfect Proximity Voice 0.2.5 initialized (reused audio/UI buffers + global mute + per-player sliders; dungeon reverb unchanged)");
        }

        private void Update()
        {
            // TryRegister returns at once when it is already registered on the current instance,
            // so this two-second poll is what recovers after the network objects are recreated.
            if (Time.unscaledTime > nextRegistration)
            {
                nextRegistration = Time.unscaledTime + 2f;
                TryRegister();
            }
            // Retried every 3 s until TryRebindAutoPickup either invokes a matching method or
            // throws; both outcomes set pickupRebound and end the retries.
            if (!pickupRebound && Time.unscaledTime >= nextPickupBind)
            {
                nextPickupBind = Time.unscaledTime + 3f;
                TryRebindAutoPickup();
            }
            if (Time.unscaledTime >= nextMicDeviceCheck)
            {
                nextMicDeviceCheck = Time.unscaledTime + 5f;
                // Microphone.devices is queried only every 5 s; transmitting stays off while no
                // device is present.
                hasMicrophoneDevice = Microphone.devices.Length > 0;
            }
            // KeyCode.None disables the toggle entirely, so the default binding never mutes
            // anyone.
            if (muteAllPlayersKey.Value != KeyCode.None && Input.GetKeyDown(muteAllPlayersKey.Value))
            {
                muteAllPlayers = !muteAllPlayers;
                Logger.LogInfo("All incoming player voices " + (muteAllPlayers ? "muted." : "unmuted."));
            }
            // Transmission needs the key held, network objects present, a local player and at
            // least one device. Any frame without all of these stops the microphone;
            // StopMicrophone returns immediately when nothing is running.
            transmitting = Input.GetKey(pushKey.Value) && NetworkReady() && Player.m_localPlayer != null && hasMicrophoneDevice;
            if (transmitting) CaptureAndSend(); else StopMicrophone();
            if (Time.unscaledTime >= nextDungeonCheck)
            {
                nextDungeonCheck = Time.unscaledTime + 1f;
                dungeonReverbActive = IsLocalPlayerInDungeonOrCave();
            }
            bool checkOcclusion = Time.unscaledTime >= nextOcclusionCheck;
            if (checkOcclusion) nextOcclusionCheck = Time.unscaledTime + 0.25f;
            Player listener = Player.m_localPlayer;
            float now = Time.unscaledTime;
            foreach (KeyValuePair<long, Speaker> item in speakers)
            {
                Speaker speaker = item.Value;
                // Two windows apply: a speaker is "fresh" for 0.55 s after its last packet and
                // keeps its volume for 1.5 s. For example, 1.0 s after the last packet, occlusion
                // is reset to clear but the voice is still at target volume; after 1.6 s the
                // target becomes 0.
                bool fresh = now - speaker.lastLocated < 0.55f;
                float target = now - speaker.lastLocated < 1.5f && !muteAllPlayers
                    ? Mathf.Clamp01(volume.Value) * GetPlayerVolume(item.Key)
                    : 0f;
                // Raycasts run only on timer ticks and only for fresh speakers; between ticks each
                // speaker keeps its last occlusion values.
                if (checkOcclusion && fresh && listener != null && obstructionEnabled.Value)
                    ApplyVoiceOcclusion(speaker, listener);
                else if (!obstructionEnabled.Value || !fresh)
                    speaker.SetOcclusion(1f, 22000f);
                // Final volume = global volume (0..1) × per-player volume (0..2) × occlusion gain.
                // For example, 1 × 1.5 × 0.58 = 0.87. A source's volume stops at 1, so any part
                // above 1 amplifies the incoming samples in Push instead.
                speaker.source.volume = target * speaker.occlusionGain;
                // Only the part of the final volume above 1 becomes extra gain. For example, with
                // volume 1, player volume 2 and no occlusion the product is 2, so Receive
                // multiplies the voice gain by 2; at 0.87 the amplification stays 1.
                speaker.amplification = Mathf.Max(1f, target * speaker.occlusionGain);
                // Reapplied every frame so a changed range takes effect at once; it never drops
                // below 1 m.
                speaker.source.maxDistance = Mathf.Max(1f, range.Value);
                speaker.SetDungeonReverb(dungeonReverbActive && caveReverbEnabled.Value,
                    caveReverbLevel.Value, caveReverbDecay.Value);
            }
        }

        /// <summary>
        /// Casts one ray from the listener to the speaker, both at 1 m above their positions. It
        /// classifies each solid collider by the lowercased names of the collider and up to three
        /// of its ancestors, then picks door, multi-wall, single-wall or clear settings.
        /// </summary>
        private void ApplyVoiceOcclusion(Speaker speaker, Player listener)
        {
            try
            {
                Vector3 origin = listener.transform.position + Vector3.up * 1f;
                Vector3 destination = speaker.source.transform.position + Vector3.up * 1f;
                Vector3 direction = destination - origin;
                float distance = direction.magnitude;
                // Under 0.2 m apart the voice is treated as unobstructed; this also keeps the
                // later division by distance away from near-zero values.
                if (distance < 0.2f)
                {
                    speaker.SetOcclusion(1f, 22000f);
                    return;
                }
                // The ray stops 0.45 m short of the speaker, so colliders right at the speaker's
                // spot are not counted. The mask drops layer 2, Unity's built-in Ignore Raycast
                // layer, and triggers are skipped.
                int count = Physics.RaycastNonAlloc(origin, direction / distance, occlusionHits,
                    Mathf.Max(0.1f, distance - 0.45f), ~(1 << 2), QueryTriggerInteraction.Ignore);
                int wallBlockers = 0;
                bool doorBlocker = false;
                for (int i = 0; i < count; i++)
                {
                    Collider collider = occlusionHits[i].collider;
                    if (collider == null || !collider.enabled || collider.isTrigger)
                        continue;
                    Transform transform = collider.transform;
                    // Skips the listener's own colliders and anything belonging to a Character, so
                    // bodies standing in the way never muffle a voice.
                    if (transform == listener.transform || transform.IsChildOf(listener.transform) ||
                        collider.GetComponentInParent<Character>() != null)
                        continue;
                    // Builds one string from the collider's name and up to three ancestor names.
                    // For example, a collider "Collider" under "stone_wall" gives "collider
                    // stone_wall ..." and counts as a wall.
                    string name = transform.name;
                    Transform parent = transform.parent;
                    for (int parentLevel = 0; parentLevel < 3 && parent != null; parentLevel++, parent = parent.parent)
                        name += " " + parent.name;
                    name = name.ToLowerInvariant();
                    // The exclusion test runs first, so a name containing both "tree" and "wood"
                    // is ignored rather than counted as a wall.
                    if (name.Contains("player") || name.Contains("character") || name.Contains("vegetation") ||
                        name.Contains("tree") || name.Contains("bush") || name.Contains("grass") ||
                        name.Contains("piece_noforce") || name.Contains("vfx") || name.Contains("trigger"))
                        continue;
                    // A single door, gate or hatch hit outranks any number of wall hits, because
                    // the door branch is checked first below.
                    if (name.Contains("door") || name.Contains("gate") || name.Contains("hatch"))
                        doorBlocker = true;
                    else if (name.Contains("wall") || name.Contains("stone") || name.Contains("wood") ||
                             name.Contains("roof") || name.Contains("floor") || name.Contains("beam") ||
                             name.Contains("crypt") || name.Contains("piece"))
                        wallBlockers++;
                }
                // Two or more walls scale both wall settings by 0.72: with the defaults that gives
                // 0.58 × 0.72 ≈ 0.42 volume and 2200 × 0.72 = 1584 Hz cutoff. A clear path passes
                // 1 and 22000, which SetOcclusion treats as filter off.
                if (doorBlocker)
                    speaker.SetOcclusion(Mathf.Clamp(doorVoiceVolume.Value, 0.1f, 1f),
                        Mathf.Clamp(doorLowPass.Value, 500f, 8000f));
                else if (wallBlockers > 1)
                    speaker.SetOcclusion(Mathf.Clamp(wallVoiceVolume.Value * 0.72f, 0.1f, 1f),
                        Mathf.Clamp(wallLowPass.Value * 0.72f, 500f, 8000f));
                else if (wallBlockers == 1)
                    speaker.SetOcclusion(Mathf.Clamp(wallVoiceVolume.Value, 0.1f, 1f),
                        Mathf.Clamp(wallLowPass.Value, 500f, 8000f));
                else
                    speaker.SetOcclusion(1f, 22000f);
            }
            catch
            {
                // Any exception falls back to unobstructed audio, so a failed raycast never leaves
                // a voice stuck muffled.
                speaker.SetOcclusion(1f, 22000f);
            }
        }

        /// <summary>
        /// Checks, in order, a bool dungeon or cave member on the player, the name of the current
        /// environment on EnvMan, and finally a height above 3000. The first check that succeeds
        /// returns true; any exception is logged once and returns false.
        /// </summary>
        private bool IsLocalPlayerInDungeonOrCave()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return false;
            try
            {
                Type playerType = player.GetType();
                // The member search runs only while nothing is cached. If no candidate name
                // matches, it runs again on every call, which Update makes once a second.
                if (insideDungeonField == null && insideDungeonProperty == null)
                {
                    string[] names = { "m_insideDungeon", "m_inDungeon", "m_insideCave", "m_inCave" };
                    foreach (string name in names)
                    {
                        insideDungeonField = playerType.GetField(name,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        // Only bool members are kept, so the casts to bool below match the
                        // member's type.
                        if (insideDungeonField != null && insideDungeonField.FieldType == typeof(bool))
                            break;
                        insideDungeonField = null;
                        insideDungeonProperty = playerType.GetProperty(name,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (insideDungeonProperty != null && insideDungeonProperty.PropertyType == typeof(bool))
                            break;
                        insideDungeonProperty = null;
                    }
                }
                if (insideDungeonField != null && (bool)insideDungeonField.GetValue(player))
                    return true;
                if (insideDungeonProperty != null && (bool)insideDungeonProperty.GetValue(player, null))
                    return true;

                // The environment lookups use fresh reflection on each call. Getter methods are
                // tried first, then the named fields, and any one whose value names a dungeon-like
                // environment returns true.
                EnvMan environmentManager = EnvMan.instance;
                if (environmentManager != null)
                {
                    Type envType = environmentManager.GetType();
                    string[] methodNames = { "GetCurrentEnvironment", "GetCurrentEnv" };
                    foreach (string methodName in methodNames)
                    {
                        MethodInfo getter = envType.GetMethod(methodName,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, Type.EmptyTypes, null);
                        if (getter != null && IsDungeonEnvironment(getter.Invoke(environmentManager, null)))
                            return true;
                    }
                    string[] fieldNames = { "m_forceEnvironment", "m_forcedEnvironment", "m_currentEnvironment" };
                    foreach (string fieldName in fieldNames)
                    {
                        FieldInfo field = envType.GetField(fieldName,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (field != null && IsDungeonEnvironment(field.GetValue(environmentManager)))
                            return true;
                    }
                }

                // A player position above y = 3000 is also counted as indoors.
                if (player.transform.position.y > 3000f)
                    return true;
            }
            catch (Exception ex)
            {
                // Shares the single warned flag, so only the first failure from any guarded path
                // is ever logged.
                if (!warned)
                {
                    Logger.LogWarning("Dungeon reverb detection failed: " + ex.Message);
                    warned = true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts either a string or an object with an m_name field or property, and returns true
        /// when the lowercased name contains one of the listed substrings. For example, "Crypt"
        /// becomes "crypt" and returns true; null or an empty name returns false.
        /// </summary>
        private static bool IsDungeonEnvironment(object value)
        {
            if (value == null)
                return false;
            string name = value as string;
            if (name == null)
            {
                Type type = value.GetType();
                FieldInfo field = type.GetField("m_name",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                name = field != null ? field.GetValue(value) as string : null;
                if (name == null)
                {
                    PropertyInfo property = type.GetProperty("m_name");
                    name = property != null ? property.GetValue(value, null) as string : null;
                }
            }
            if (string.IsNullOrEmpty(name))
                return false;
            name = name.ToLowerInvariant();
            return name.Contains("crypt") || name.Contains("dungeon") || name.Contains("cave") ||
                   name.Contains("burial") || name.Contains("sunken") || name.Contains("frost") ||
                   name.Contains("mine");
        }

        /// <summary>
        /// Finds the ZInput singleton through a static field or property, then tries each candidate
        /// binding name against every ChangeButton or SetButton method that takes a string and a
        /// KeyCode first. The first successful invocation rebinds that binding to L and ends the
        /// search.
        /// </summary>
        private void TryRebindAutoPickup()
        {
            try
            {
                Type zInputType = typeof(ZInput);
                object instance = zInputType.GetField("instance",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                if (instance == null)
                    instance = zInputType.GetProperty("instance",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null, null);
                // A missing instance returns without setting pickupRebound, so Update tries again
                // in 3 s.
                if (instance == null)
                    return;

                string[] candidates = { "AutoPickup", "AutoPickUp", "Auto pickup" };
                foreach (string candidate in candidates)
                {
                    MethodInfo[] methods = zInputType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (MethodInfo method in methods)
                    {
                        if (method.Name != "ChangeButton" && method.Name != "SetButton")
                            continue;
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length < 2 || parameters[0].ParameterType != typeof(string) ||
                            parameters[1].ParameterType != typeof(KeyCode))
                            continue;
                        object[] arguments = new object[parameters.Length];
                        arguments[0] = candidate;
                        arguments[1] = KeyCode.L;
                        bool complete = true;
                        // Extra parameters are filled with their declared defaults, or false for
                        // bools; any other parameter type rejects that overload.
                        for (int i = 2; i < parameters.Length; i++)
                        {
                            if (parameters[i].HasDefaultValue)
                                arguments[i] = parameters[i].DefaultValue;
                            else if (parameters[i].ParameterType == typeof(bool))
                                arguments[i] = false;
                            else
                            {
                                complete = false;
                                break;
                            }
                        }
                        if (!complete)
                            continue;
                        method.Invoke(instance, arguments);
                        pickupRebound = true;
                        Logger.LogInfo("Vanilla Auto Pickup shortcut reassigned to L (binding: " + candidate + ")");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not rebind vanilla Auto Pickup to L: " + ex.Message);
                pickupRebound = true;
            }
        }

        /// <summary>
        /// Runs for every GUI event. The player controls are drawn first; the microphone icon
        /// appears only while transmitting with a running clip and a decoded icon texture. On a
        /// 1920-pixel-wide screen the icon sits at x = 1920 × 0.122 − 15 ≈ 219, and 190 px above
        /// the bottom.
        /// </summary>
        private void OnGUI()
        {
            DrawPlayerVoiceControls();
            if (!transmitting || microphone == null || micIconTexture == null)
                return;

            float iconWidth = 66f;
            float iconHeight = 78f;
            float x = Screen.width * 0.122f - 15f;
            float y = Screen.height - 190f;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, iconWidth, iconHeight), micIconTexture, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Loads the icon PNG embedded in this assembly. LoadImage resizes the 2×2 placeholder to
        /// the image's size; if decoding fails the texture is destroyed, so micIconTexture is
        /// either a decoded image or null.
        /// </summary>
        private void LoadPushToTalkIcon()
        {
            try
            {
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(
                    "PerfectProximityVoice.Assets.voice_mic.png"))
                {
                    if (stream == null)
                    {
                        Logger.LogWarning("Embedded push-to-talk microphone icon was not found.");
                        return;
                    }
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    micIconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "PPV_PushToTalk_Mic_Stone",
                        filterMode = FilterMode.Bilinear
                    };
                    if (!micIconTexture.LoadImage(data, true))
                    {
                        UnityEngine.Object.Destroy(micIconTexture);
                        micIconTexture = null;
                        Logger.LogWarning("Could not decode embedded push-to-talk microphone PNG.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not load push-to-talk microphone icon: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses "uid=percent" entries separated by semicolons; for example "123=150;456=40" gives
        /// 1.5 and 0.4. Percent values are read with the invariant culture and clamped to 0–200,
        /// malformed entries are skipped, and an empty string yields an empty dictionary.
        /// </summary>
        private void LoadPlayerVolumes()
        {
            individualVolumes.Clear();
            string[] entries = (playerVolumes.Value ?? "").Split(';');
            foreach (string entry in entries)
            {
                string[] parts = entry.Split('=');
                long uid;
                float percent;
                if (parts.Length == 2 && long.TryParse(parts[0], out uid) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
                    individualVolumes[uid] = Mathf.Clamp(percent / 100f, 0f, 2f);
            }
        }

        private float GetPlayerVolume(long uid)
        {
            float value;
            return individualVolumes.TryGetValue(uid, out value) ? value : 1f;
        }

        /// <summary>
        /// Rounds to hundredths, then rewrites the whole config string from the dictionary. For
        /// example, 1.234 is stored as 1.23 and written as "uid=123".
        /// </summary>
        private void SetPlayerVolume(long uid, float value)
        {
            individualVolumes[uid] = Mathf.Round(Mathf.Clamp(value, 0f, 2f) * 100f) / 100f;
            List<string> persistedEntries = new List<string>();
            foreach (KeyValuePair<long, float> item in individualVolumes)
                persistedEntries.Add(item.Key.ToString() + "=" + (item.Value * 100f).ToString("F0", CultureInfo.InvariantCulture));
            playerVolumes.Value = string.Join(";", persistedEntries.ToArray());
        }

        /// <summary>
        /// Treats the player list as open when any active text component reads one of the known
        /// list titles, compared trimmed and lowercased, and sits in the top 19% of the screen and
        /// the middle half horizontally. At 1080 px tall, its bottom edge must be above 205.2 px.
        /// Any exception counts as not visible.
        /// </summary>
        private bool IsVanillaPlayerListVisible()
        {
            try
            {
                foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
                {
                    if (canvas == null || !canvas.gameObject.activeInHierarchy)
                        continue;
                    Component[] components = canvas.GetComponentsInChildren<Component>(false);
                    for (int c = 0; c < components.Length; c++)
                    {
                        Component component = components[c];
                        if (component == null || !component.gameObject.activeInHierarchy)
                            continue;
                        Type type = component.GetType();
                        if (type.Name != "Text" && type.Name != "TextMeshProUGUI" && type.Name != "TMP_Text")
                            continue;
                        PropertyInfo textProperty = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                        string text = textProperty == null ? null : textProperty.GetValue(component, null) as string;
                        if (string.IsNullOrEmpty(text))
                            continue;
                        string value = text.Trim().ToLowerInvariant();
                        if (value != "список игроков" && value != "player list" && value != "players" && value != "$menu_players")
                            continue;
                        RectTransform rt = component.transform as RectTransform;
                        if (rt == null)
                            continue;
                        Rect titleRect = ScreenRect(rt, canvas);
                        if (titleRect.width > 0f && titleRect.yMax < Screen.height * 0.19f &&
                            titleRect.center.x > Screen.width * 0.25f && titleRect.center.x < Screen.width * 0.75f)
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Corner buffer reused by every ScreenRect call so that scanning the UI does not allocate.
        /// </summary>
        private static readonly Vector3[] screenRectCorners = new Vector3[4];

        /// <summary>
        /// Converts a RectTransform into a GUI-space rect with y measured from the top. Corner 0 is
        /// bottom-left and corner 2 is top-right, and overlay canvases use a null camera. For
        /// example, screen points (100,200) and (400,300) on a 1080 px screen give x 100–400 and y
        /// 780–880.
        /// </summary>
        private static Rect ScreenRect(RectTransform rt, Canvas canvas)
        {
            rt.GetWorldCorners(screenRectCorners);
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, screenRectCorners[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, screenRectCorners[2]);
            return Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        }

        /// <summary>
        /// At most every 3 s, calls ZNet's GetPeers through reflection and records each peer's
        /// m_uid and non-empty m_playerName in knownNames; any error leaves the previous names in
        /// place.
        /// </summary>
        private void RefreshPlayerNames()
        {
            if (Time.unscaledTime < nextPlayerScan || ZNet.instance == null)
                return;
            nextPlayerScan = Time.unscaledTime + 3f;
            try
            {
                MethodInfo peersMethod = typeof(ZNet).GetMethod("GetPeers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IEnumerable peers = peersMethod == null ? null : peersMethod.Invoke(ZNet.instance, null) as IEnumerable;
                if (peers == null)
                    return;

                foreach (object peer in peers)
                {
                    if (peer == null)
                        continue;
                    Type peerType = peer.GetType();
                    object uidValue = peerType.GetField("m_uid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(peer);
                    object nameValue = peerType.GetField("m_playerName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(peer);
                    if (uidValue == null || !(nameValue is string))
                        continue;
                    string name = (string)nameValue;
                    if (string.IsNullOrEmpty(name))
                        continue;
                    long uid = Convert.ToInt64(uidValue);
                    knownNames[uid] = name;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches loaded fonts for an Averia Sans Libre Bold font, then for a matching
        /// TextMeshPro font asset, whose source font replaces averiaFont when present. It also
        /// locates the UI Slider type by name across loaded assemblies for cloning.
        /// </summary>
        private void LoadGameUiAssets()
        {
            try
            {
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                for (int i = 0; i < fonts.Length; i++)
                {
                    if (fonts[i] != null && IsAveriaBoldName(fonts[i].name))
                    {
                        averiaFont = fonts[i];
                        break;
                    }
                }

                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    Type fontType = assemblies[a].GetType("TMPro.TMP_FontAsset", false);
                    if (fontType == null)
                        continue;
                    UnityEngine.Object[] assets = Resources.FindObjectsOfTypeAll(fontType);
                    for (int i = 0; i < assets.Length; i++)
                    {
                        if (assets[i] == null || !IsAveriaBoldName(assets[i].name))
                            continue;
                        averiaTmpFont = assets[i];
                        PropertyInfo sourceFont = fontType.GetProperty("sourceFontFile", BindingFlags.Instance | BindingFlags.Public);
                        Font source = sourceFont == null ? null : sourceFont.GetValue(assets[i], null) as Font;
                        if (source != null)
                            averiaFont = source;
                        break;
                    }
                    if (averiaTmpFont != null)
                        break;
                }

                if (averiaFont == null && averiaTmpFont == null)
                {
                    // The missing-font message is logged only during the first 60 s, so the
                    // retries that follow stay quiet.
                    if (Time.unscaledTime < 60f)
                        Logger.LogInfo("AveriaSansLibre-Bold not loaded yet; will retry after game UI initializes.");
                }
                else
                    Logger.LogInfo("Exact AveriaSansLibre-Bold font asset found.");

                for (int a = 0; a < assemblies.Length; a++)
                {
                    Type sliderType = assemblies[a].GetType("UnityEngine.UI.Slider", false);
                    if (sliderType == null)
                        continue;
                    nativeSliderType = sliderType;
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not load Valheim UI assets: " + ex.Message);
            }
        }

        /// <summary>
        /// Strips spaces, underscores and hyphens before comparing; for example
        /// "AveriaSansLibre-Bold" becomes "averiasanslibrebold" and matches.
        /// </summary>
        private static bool IsAveriaBoldName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            string normalized = name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            return normalized.Contains("averiasanslibre") && normalized.Contains("bold");
        }

        /// <summary>
        /// Creates the overlay canvas once, at sorting order 32000, so the cloned sliders draw
        /// above the game UI and survive scene loads. The GraphicRaycaster is found by reflection
        /// and is what lets the sliders receive pointer input.
        /// </summary>
        private void EnsurePlayerControlsCanvas()
        {
            if (playerControlsCanvas != null)
                return;
            GameObject canvasObject = new GameObject("PerfectProximityVoice_PlayerControls");
            DontDestroyOnLoad(canvasObject);
            playerControlsCanvas = canvasObject.AddComponent<Canvas>();
            playerControlsCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            playerControlsCanvas.sortingOrder = 32000;
            canvasObject.AddComponent<CanvasGroup>();
            Type raycasterType = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                raycasterType = assemblies[i].GetType("UnityEngine.UI.GraphicRaycaster", false);
                if (raycasterType != null)
                    break;
            }
            if (raycasterType != null)
                canvasObject.AddComponent(raycasterType);
        }

        /// <summary>
        /// Hides every cloned slider unless the network is up and the player list is showing.
        /// Otherwise it places one volume control in each matching row. For a row at x = 600, 700
        /// wide, with its bottom at 400, the block is min(290, 217) = 217 wide and starts at x =
        /// 848.5; the slider starts at 926.5 and is 79 wide, on the line at y = 365.
        /// </summary>
        private void DrawPlayerVoiceControls()
        {
            if (!NetworkReady() || !IsVanillaPlayerListVisible())
            {
                HideNativeSliders();
                return;
            }
            RefreshPlayerNames();
            if (averiaFont == null && Time.unscaledTime >= nextFontRetry)
            {
                nextFontRetry = Time.unscaledTime + 2f;
                LoadGameUiAssets();
            }
            ApplyAveriaToPlayerNames();
            EnsurePlayerLabelStyles();
            EnsurePlayerControlsCanvas();

            // Uids that get a row in this pass; sliders for every other uid are hidden at the end.
            HashSet<long> visible = new HashSet<long>();
            foreach (KeyValuePair<long, string> entry in knownNames)
            {
                long uid = entry.Key;
                if (uid == LocalUid())
                    continue;
                Rect row;
                if (!TryFindPlayerRow(entry.Value, out row))
                    continue;

                const float rightBoxWidth = 620f;
                const float rightBoxHeight = 95f;
                if (row.width < rightBoxWidth || row.height < rightBoxHeight)
                    continue;

                visible.Add(uid);
                float width = Mathf.Min(290f, row.width * 0.31f);
                float x = row.x + row.width * 0.51f - width * 0.5f;
                float lineY = row.yMax - 35f;
                float sliderX = x + 78f;
                float sliderWidth = width - 138f;
                float value = GetPlayerVolume(uid);

                NativeSliderControl control;
                // Prefers the cloned game slider, whose changes come back through SliderRelay and
                // OnNativeSliderChanged. The IMGUI fallback snaps to 0.05 steps: 1.37 becomes
                // round(27.4) / 20 = 1.35. Changes of 0.01 or less are ignored, so repeated GUI
                // events do not rewrite the config.
                if (nativeSliderType != null && TryCreateNativeSlider(uid, out control))
                {
                    control.SetVisible(true);
                    control.SetValue(value);
                    control.SetRect(sliderX, lineY + 3f, sliderWidth, 24f);
                }
                else
                {
                    float result = GUI.HorizontalSlider(new Rect(sliderX, lineY + 7f, sliderWidth, 19f), value, 0f, 2f);
                    if (Mathf.Abs(result - value) > 0.01f)
                        SetPlayerVolume(uid, Mathf.Round(result * 20f) / 20f);
                }

                Color previousColor = GUI.color;
                GUI.color = new Color(0.98f, 0.86f, 0.55f, 1f);
                // Uses the caption style derived from playerValueStyle when it exists, so the
                // caption shares the value label's font.
                GUI.Label(new Rect(x, lineY - 2f, 82f, 23f), "Голос", playerValueStyle != null ? GetVoiceCaptionStyle() : playerVoiceStyle);
                GUI.color = new Color(1f, 0.88f, 0.52f, 1f);
                // The percentage shows the stored volume, for example 1.35 as "135%".
                GUI.Label(new Rect(x + width - 51f, lineY - 2f, 55f, 23f),
                    Mathf.RoundToInt(value * 100f).ToString() + "%", playerValueStyle);
                GUI.color = previousColor;
            }
            foreach (KeyValuePair<long, NativeSliderControl> entry in nativeSliders)
                entry.Value.SetVisible(visible.Contains(entry.Key));
        }

        /// <summary>
        /// Builds a case-insensitive set of known names plus the local name. Every active text that
        /// contains one of them, or a host marker, and that sits inside a row-sized box is switched
        /// to the Averia font. The box test checks the component and up to four ancestors.
        /// </summary>
        private void ApplyAveriaToPlayerNames()
        {
            if (averiaFont == null && averiaTmpFont == null)
                return;
            HashSet<string> names = new HashSet<string>(knownNames.Values, StringComparer.OrdinalIgnoreCase);
            string localName = GetLocalPlayerName();
            if (!string.IsNullOrEmpty(localName))
                names.Add(localName);
            if (names.Count == 0)
                return;
            try
            {
                Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
                for (int canvasIndex = 0; canvasIndex < canvases.Length; canvasIndex++)
                {
                    Canvas canvas = canvases[canvasIndex];
                    if (canvas == null || !canvas.gameObject.activeInHierarchy)
                        continue;
                    Component[] components = canvas.GetComponentsInChildren<Component>(false);
                    for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                    {
                        Component component = components[componentIndex];
                        if (component == null || !component.gameObject.activeInHierarchy)
                            continue;
                        Type type = component.GetType();
                        if (type.Name != "Text" && type.Name != "TextMeshProUGUI" && type.Name != "TMP_Text")
                            continue;
                        PropertyInfo textProperty = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                        string text = textProperty == null ? null : textProperty.GetValue(component, null) as string;
                        if (string.IsNullOrEmpty(text))
                            continue;
                        bool likelyPlayerRow = text.IndexOf("(Host)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               text.IndexOf("(Хост)", StringComparison.OrdinalIgnoreCase) >= 0;
                        foreach (string name in names)
                        {
                            if (!string.IsNullOrEmpty(name) && text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                likelyPlayerRow = true;
                                break;
                            }
                        }
                        if (!likelyPlayerRow)
                            continue;
                        bool inPlayerBox = false;
                        Transform transform = component.transform;
                        for (int parentLevel = 0; parentLevel < 5 && transform != null; parentLevel++, transform = transform.parent)
                        {
                            RectTransform rt = transform as RectTransform;
                            if (rt == null)
                                continue;
                            Rect rect = ScreenRect(rt, canvas);
                            if (rect.width >= 620f && rect.height >= 95f && rect.height <= 180f &&
                                rect.y >= 0f && rect.yMax <= Screen.height)
                            {
                                inPlayerBox = true;
                                break;
                            }
                        }
                        if (inPlayerBox)
                            ApplyAveriaFont(component);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only on frames divisible by 600, which keeps a repeating
                // error from flooding the log.
                if (Time.frameCount % 600 == 0)
                    Logger.LogWarning("Could not apply Averia to player names: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries a parameterless GetPlayerName method first, then an m_name field; returns null
        /// when there is no local player or on any error.
        /// </summary>
        private string GetLocalPlayerName()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return null;
                Type type = player.GetType();
                MethodInfo getName = type.GetMethod("GetPlayerName",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (getName != null)
                    return getName.Invoke(player, null) as string;
                FieldInfo nameField = type.GetField("m_name",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return nameField == null ? null : nameField.GetValue(player) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Assigns whichever loaded font fits the component's font property type: a Font for legacy
        /// Text, or the TextMeshPro asset for TMP components. Components without a writable font
        /// property are left alone.
        /// </summary>
        private void ApplyAveriaFont(Component textComponent)
        {
            if (textComponent == null)
                return;
            try
            {
                PropertyInfo fontProperty = textComponent.GetType().GetProperty("font", BindingFlags.Instance | BindingFlags.Public);
                if (fontProperty == null || !fontProperty.CanWrite)
                    return;
                if (averiaFont != null && fontProperty.PropertyType.IsInstanceOfType(averiaFont))
                    fontProperty.SetValue(textComponent, averiaFont, null);
                else if (averiaTmpFont != null && fontProperty.PropertyType.IsInstanceOfType(averiaTmpFont))
                    fontProperty.SetValue(textComponent, averiaTmpFont, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies font, size, style and color from playerValueStyle on every call, so a later font
        /// swap carries over, while keeping left alignment.
        /// </summary>
        private GUIStyle GetVoiceCaptionStyle()
        {
            if (playerVoiceStyle == null)
                playerVoiceStyle = new GUIStyle(playerValueStyle);
            playerVoiceStyle.font = playerValueStyle.font;
            playerVoiceStyle.fontSize = playerValueStyle.fontSize;
            playerVoiceStyle.fontStyle = playerValueStyle.fontStyle;
            playerVoiceStyle.alignment = TextAnchor.MiddleLeft;
            playerVoiceStyle.normal.textColor = playerValueStyle.normal.textColor;
            return playerVoiceStyle;
        }

        /// <summary>
        /// Creates the three styles once from GUI.skin.label, which only works inside OnGUI, where
        /// this is called. Later calls only switch to the Averia font once it becomes available.
        /// </summary>
        private void EnsurePlayerLabelStyles()
        {
            if (playerLabelStyle != null)
            {
                if (averiaFont != null && playerLabelStyle.font != averiaFont)
                {
                    playerLabelStyle.font = averiaFont;
                    playerValueStyle.font = averiaFont;
                    playerLabelStyle.fontStyle = FontStyle.Bold;
                    playerValueStyle.fontStyle = FontStyle.Bold;
                    if (playerVoiceStyle != null)
                    {
                        playerVoiceStyle.font = averiaFont;
                        playerVoiceStyle.fontStyle = FontStyle.Bold;
                    }
                }
                return;
            }

            playerLabelStyle = new GUIStyle(GUI.skin.label);
            playerLabelStyle.fontSize = 16;
            playerLabelStyle.fontStyle = FontStyle.Bold;
            playerLabelStyle.alignment = TextAnchor.MiddleLeft;
            playerLabelStyle.normal.textColor = new Color(0.98f, 0.86f, 0.55f, 1f);
            playerValueStyle = new GUIStyle(playerLabelStyle);
            playerValueStyle.alignment = TextAnchor.MiddleRight;
            playerValueStyle.fontStyle = FontStyle.Bold;
            playerValueStyle.normal.textColor = new Color(1f, 0.88f, 0.52f, 1f);
            playerVoiceStyle = new GUIStyle(playerValueStyle);
            playerVoiceStyle.alignment = TextAnchor.MiddleLeft;
            playerVoiceStyle.fontStyle = FontStyle.Bold;
            if (averiaFont != null)
            {
                playerLabelStyle.font = averiaFont;
                playerValueStyle.font = averiaFont;
                playerVoiceStyle.font = averiaFont;
            }
        }

        /// <summary>
        /// Returns the cached slider for the uid when one exists. Otherwise it scans every loaded
        /// Slider, skipping this plugin's own clones by name prefix, and prefers one whose handle
        /// already shows a sprite, else the first whose name contains "slider". It returns false
        /// when nothing is found, so the IMGUI fallback is used and the search repeats on the next
        /// GUI event.
        /// </summary>
        private bool TryCreateNativeSlider(long uid, out NativeSliderControl control)
        {
            if (nativeSliders.TryGetValue(uid, out control))
                return true;
            try
            {
                if (nativeSliderType == null)
                    return false;
                UnityEngine.Object[] sliders = Resources.FindObjectsOfTypeAll(nativeSliderType);
                Component source = null;
                for (int i = 0; i < sliders.Length; i++)
                {
                    Component candidate = sliders[i] as Component;
                    if (candidate == null || candidate.gameObject == null || candidate.gameObject.name.StartsWith("PPV_PlayerVolume_", StringComparison.Ordinal))
                        continue;
                    Transform handle = candidate.GetComponent<RectTransform>()?.Find("Handle Slide Area/Handle");
                    // Best source: vanilla instance whose handle already has an image sprite.
                    if (handle != null && handle.GetComponent<Image>()?.sprite != null)
                    {
                        source = candidate;
                        break;
                    }
                    if (source == null && candidate.gameObject.name.IndexOf("slider", StringComparison.OrdinalIgnoreCase) >= 0)
                        source = candidate;
                }
                if (source == null)
                    return false;
                EnsurePlayerControlsCanvas();
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, playerControlsCanvas.transform, false);
                clone.name = "PPV_PlayerVolume_" + uid.ToString();
                clone.SetActive(true);
                control = new NativeSliderControl(this, uid, clone, nativeSliderType);
                nativeSliders[uid] = control;
                Logger.LogInfo("Created isolated volume slider for player UID " + uid.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not clone Valheim slider: " + ex.Message);
                return false;
            }
        }

        private void HideNativeSliders()
        {
            foreach (KeyValuePair<long, NativeSliderControl> entry in nativeSliders)
                entry.Value.SetVisible(false);
        }

        /// <summary>
        /// Clamps and rounds to hundredths before storing; SetPlayerVolume then rounds again with
        /// the same result.
        /// </summary>
        private void OnNativeSliderChanged(long uid, float value)
        {
            SetPlayerVolume(uid, Mathf.Round(Mathf.Clamp(value, 0f, 2f) * 100f) / 100f);
        }

        /// <summary>
        /// Finds the first active text containing the name, compared by substring and ignoring
        /// case, then searches the component and up to four ancestors for a box at least 620×95, at
        /// most 180 tall, and fully on screen vertically. The same size limits are used by
        /// ApplyAveriaToPlayerNames.
        /// </summary>
        private bool TryFindPlayerRow(string playerName, out Rect result)
        {
            result = new Rect();
            if (string.IsNullOrEmpty(playerName))
                return false;
            try
            {
                Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
                for (int c = 0; c < canvases.Length; c++)
                {
                    Canvas canvas = canvases[c];
                    if (canvas == null || !canvas.gameObject.activeInHierarchy)
                        continue;
                    Component[] components = canvas.GetComponentsInChildren<Component>(false);
                    for (int i = 0; i < components.Length; i++)
                    {
                        Component component = components[i];
                        if (component == null || !component.gameObject.activeInHierarchy)
                            continue;
                        Type type = component.GetType();
                        if (type.Name != "Text" && type.Name != "TextMeshProUGUI" && type.Name != "TMP_Text")
                            continue;
                        PropertyInfo textProperty = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                        string text = textProperty == null ? null : textProperty.GetValue(component, null) as string;
                        if (string.IsNullOrEmpty(text) || text.IndexOf(playerName, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        Transform t = component.transform;
                        for (int p = 0; p < 5 && t != null; p++, t = t.parent)
                        {
                            RectTransform rt = t as RectTransform;
                            if (rt == null)
                                continue;
                            Rect rect = ScreenRect(rt, canvas);
                            if (rect.width < 620f || rect.height < 95f || rect.height > 180f ||
                                rect.y < 0f || rect.yMax > Screen.height)
                                continue;
                            result = rect;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Time.frameCount % 600 == 0)
                    Logger.LogWarning("Player row UI: " + ex.Message);
            }
            return false;
        }

        private bool NetworkReady() { return ZNet.instance != null && ZRoutedRpc.instance != null; }

        /// <summary>
        /// Finds the generic Register&lt;T&gt; that takes two parameters and registers Receive for
        /// ZPackage payloads, then finds the three-parameter InvokeRoutedRPC whose second parameter
        /// is a string. registeredOn is set only after both lookups succeed, so any failure is
        /// retried every 2 s.
        /// </summary>
        private void TryRegister()
        {
            object rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == registeredOn)
                return;
            try
            {
                Type type = rpc.GetType();
                MethodInfo register = null;
                MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name == "Register" && methods[i].IsGenericMethodDefinition &&
                        methods[i].GetGenericArguments().Length == 1 && methods[i].GetParameters().Length == 2)
                    { register = methods[i]; break; }
                }
                if (register == null)
                    throw new MissingMethodException("ZRoutedRpc.Register<T>");
                Action<long, ZPackage> handler = Receive;
                register.MakeGenericMethod(typeof(ZPackage)).Invoke(rpc, new object[] { RpcName, handler });
                // Cleared before the search so a stale method from an earlier instance is never
                // used with a new one.
                invokeRpc = null;
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name == "InvokeRoutedRPC" && methods[i].GetParameters().Length == 3 &&
                        methods[i].GetParameters()[1].ParameterType == typeof(string))
                    { invokeRpc = methods[i]; break; }
                }
                if (invokeRpc == null)
                    throw new MissingMethodException("ZRoutedRpc.InvokeRoutedRPC");
                registeredOn = rpc;
                Logger.LogInfo("Voice RPC registered");
            }
            catch (Exception ex)
            {
                if (!warned) { Logger.LogError("Voice RPC registration failed: " + ex); warned = true; }
            }
        }

        private void LogMicrophones()
        {
            string[] devices = Microphone.devices;
            Logger.LogInfo("Available microphone devices (" + devices.Length + "):");
            foreach (string device in devices)
                Logger.LogInfo("  Microphone: " + device);
            Logger.LogInfo("Configured microphone: " + (string.IsNullOrWhiteSpace(microphoneDevice.Value)
                ? "<system default>" : microphoneDevice.Value));
        }

        /// <summary>
        /// Does nothing when a clip is already running or no device exists. A configured name is
        /// matched ignoring case; an empty name passes null, the system default. When the name is
        /// not found, capture stays off and the warning repeats at most every 15 s. The looping
        /// clip holds 2 s, which is 32000 samples at 16 kHz.
        /// </summary>
        private void StartMicrophone()
        {
            if (microphone != null) return;
            string[] devices = Microphone.devices;
            if (devices.Length == 0) return;
            string configured = (microphoneDevice.Value ?? "").Trim();
            string selectedDevice = null;
            if (configured.Length > 0)
            {
                bool found = false;
                for (int i = 0; i < devices.Length; i++)
                {
                    if (string.Equals(devices[i], configured, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedDevice = devices[i];
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    if (Time.unscaledTime >= nextMicLog)
                    {
                        Logger.LogWarning("Configured microphone not found: " + configured + ". Voice capture disabled until corrected.");
                        LogMicrophones();
                        nextMicLog = Time.unscaledTime + 15f;
                    }
                    return;
                }
            }
            try
            {
                // lastMicPosition restarts at 0 because the new clip's write position starts from
                // the beginning.
                micName = selectedDevice; microphone = Microphone.Start(micName, true, 2, Rate); lastMicPosition = 0;
                if (microphone != null) Logger.LogInfo("Microphone started: " + (micName ?? "<system default>"));
                else Logger.LogWarning("Microphone.Start returned null");
            }
            catch (Exception ex) { Logger.LogError("Microphone start failed: " + ex); microphone = null; }
        }

        private void StopMicrophone()
        {
            if (microphone == null) return;
            try { Microphone.End(micName); }
            catch (Exception ex) { Logger.LogWarning("Microphone stop: " + ex.Message); }
            microphone = null;
            micName = null;
            lastMicPosition = 0;
        }

        /// <summary>
        /// Returns 0 when ZNet is absent or the GetUID call fails.
        /// </summary>
        private long LocalUid()
        {
            if (ZNet.instance == null)
                return 0L;
            try
            {
                MethodInfo getUid = typeof(ZNet).GetMethod("GetUID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                return getUid == null ? 0L : Convert.ToInt64(getUid.Invoke(ZNet.instance, null));
            }
            catch { return 0L; }
        }

        /// <summary>
        /// True only when ZNet's GetUID matches the sender; the first failure is logged under the
        /// shared warned flag.
        /// </summary>
        private bool IsOwnVoice(long sender)
        {
            if (ZNet.instance == null)
                return false;
            try
            {
                MethodInfo getUid = typeof(ZNet).GetMethod("GetUID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (getUid != null)
                    return Convert.ToInt64(getUid.Invoke(ZNet.instance, null)) == sender;
            }
            catch (Exception ex)
            {
                if (!warned) { Logger.LogWarning("Cannot check local voice UID: " + ex.Message); warned = true; }
            }
            return false;
        }

        /// <summary>
        /// Sends at most one 1600-sample frame per call, only once that many new samples exist.
        /// With a 32000-sample clip, last position 31000 and current position 1000, the count is
        /// (1000 − 31000 + 32000) % 32000 = 2000, so one frame is sent.
        /// </summary>
        private void CaptureAndSend()
        {
            StartMicrophone();
            if (microphone == null || invokeRpc == null)
                return;
            int pos = Microphone.GetPosition(micName);
            if (pos < 0)
                return;
            int len = microphone.samples;
            int available = (pos - lastMicPosition + len) % len;
            if (available < Frame)
                return;
            // A backlog above 8000 samples (0.5 s) is dropped by jumping to one frame behind the
            // write head. Wrap example: pos 500 gives (500 − 1600 + 32000) % 32000 = 30900.
            if (available > 8000)
                lastMicPosition = (pos - Frame + len) % len;

            int sourceChannels = Math.Max(1, microphone.channels);
            if (captureBufferChannels != sourceChannels || captureInterleaved == null ||
                captureInterleaved.Length != Frame * sourceChannels)
            {
                captureInterleaved = new float[Frame * sourceChannels];
                captureBufferChannels = sourceChannels;
            }
            if (captureSamples == null || captureSamples.Length != Frame)
                captureSamples = new float[Frame];
            if (captureEncoded == null || captureEncoded.Length != Frame)
                captureEncoded = new byte[Frame];

            if (!microphone.GetData(captureInterleaved, lastMicPosition)) return;
            lastMicPosition = (lastMicPosition + Frame) % len;
            // Channel 0 averages all channels; any other value selects that 1-based channel,
            // clamped to those present. For example, with 2 channels, setting 2 picks index 1 and
            // setting 5 is also clamped to index 1.
            int selectedChannel = microphoneChannel.Value;
            int fixedChannel = Mathf.Clamp(selectedChannel - 1, 0, sourceChannels - 1);
            for (int i = 0; i < Frame; i++)
            {
                float sample = 0f;
                int sourceIndex = i * sourceChannels;
                for (int ch = 0; ch < sourceChannels; ch++)
                    sample += captureInterleaved[sourceIndex + ch];
                captureSamples[i] = selectedChannel == 0 ? sample / sourceChannels : captureInterleaved[sourceIndex + fixedChannel];
            }
            // One byte per sample, so every packet carries 1600 bytes of audio.
            for (int i = 0; i < Frame; i++)
                captureEncoded[i] = MuLawEncode(captureSamples[i]);

            try
            {
                // Packet layout is token, x, y, z, sample count, then the byte array; Receive
                // reads the fields in exactly this order, so both sides must change together.
                ZPackage pkg = new ZPackage();
                Vector3 p = Player.m_localPlayer.transform.position;
                pkg.Write(sessionToken);
                pkg.Write(p.x); pkg.Write(p.y); pkg.Write(p.z);
                pkg.Write(captureEncoded.Length); pkg.Write(captureEncoded);
                // The package is wrapped in its own object array because the reflected invoke
                // method takes the RPC payload as a params array argument.
                invokeRpc.Invoke(registeredOn, new object[] { 0L, RpcName, new object[] { pkg } });
            }
            catch (Exception ex) { if (!warned) { Logger.LogError("Voice send failed: " + ex); warned = true; } }
        }

        /// <summary>
        /// Checks in order: own token, token length, finite position, distance within range plus 2
        /// m (27 m at the default 25), and exactly 1600 samples in both count and array. A passing
        /// packet moves the sender's speaker, refreshes lastLocated for Update's freshness windows
        /// and queues the audio.
        /// </summary>
        private void Receive(long sender, ZPackage packet)
        {
            // Packets are dropped while there is no local player, since the distance check needs
            // its position.
            if (packet == null || Player.m_localPlayer == null) return;
            try
            {
                string token = packet.ReadString();
                if (token == sessionToken) return;
                if (string.IsNullOrEmpty(token) || token.Length != 32) return;
                Vector3 p = new Vector3(packet.ReadSingle(), packet.ReadSingle(), packet.ReadSingle());
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) ||
                    float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) return;
                if (Vector3.Distance(p, Player.m_localPlayer.transform.position) > range.Value + 2f) return;
                int count = packet.ReadInt();
                if (count != Frame) return;
                byte[] data = packet.ReadByteArray();
                if (data == null || data.Length != Frame) return;
                Speaker speaker;
                if (!speakers.TryGetValue(sender, out speaker))
                {
                    // The speaker's initial max distance comes from the current range; Update
                    // overwrites it every frame anyway.
                    speaker = new Speaker(sender, Rate, range.Value);
                    speakers[sender] = speaker;
                }
                speaker.source.transform.position = p;
                speaker.lastLocated = Time.unscaledTime;
                // Gain is clamped to 0.1..24, then raised by any final volume above 1, before the
                // soft limiter inside Push.
                speaker.Push(data, Mathf.Clamp(voiceGain.Value, 0.1f, 24f) * speaker.amplification);
            }
            catch (Exception ex) { if (!warned) { Logger.LogWarning("Voice receive failed: " + ex); warned = true; } }
        }

        /// <summary>
        /// Calls ZNet's GetPeer(long) by reflection and reads the peer's m_refPos field; returns
        /// false with a zero vector on any missing piece or error.
        /// </summary>
        private bool FindPeerPosition(long uid, out Vector3 position)
        {
            position = Vector3.zero;
            if (ZNet.instance == null) return false;
            try
            {
                MethodInfo getPeer = typeof(ZNet).GetMethod("GetPeer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(long) }, null);
                object peer = getPeer == null ? null : getPeer.Invoke(ZNet.instance, new object[] { uid });
                if (peer == null) return false;
                FieldInfo refPos = peer.GetType().GetField("m_refPos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (refPos == null) return false;
                position = (Vector3)refPos.GetValue(peer);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Standard G.711 mu-law with a bias of 132. For example, 0.5 becomes 16384, plus 132 is
        /// 16516; the top set bit gives exponent 7, mantissa (16516 &gt;&gt; 10) &amp; 15 = 0, and
        /// the inverted byte is 143. Silence, 0, encodes as 255.
        /// </summary>
        private static byte MuLawEncode(float value)
        {
            const int max = 32635; // Prevent integer wraparound at +PCM_MAX.
            int sample = Mathf.Clamp(Mathf.RoundToInt(value * 32767f), -32768, 32767);
            // The arithmetic shift of a negative int sets bit 7 of the result, so sign is 128 for
            // negative samples and 0 otherwise.
            int sign = (sample >> 8) & 128;
            if (sign != 0) sample = -sample;
            if (sample > max) sample = max;
            sample += 132;
            // Counts down from exponent 7 until the mask reaches the sample's highest set bit; a
            // biased value of 132 only stops at exponent 0.
            int exponent = 7; for (int mask = 0x4000; exponent > 0 && (sample & mask) == 0; exponent--, mask >>= 1) { }
            int mantissa = (sample >> (exponent + 3)) & 15;
            return (byte)~(sign | (exponent << 4) | mantissa);
        }

        /// <summary>
        /// Reverses the encoding: 143 inverts to 112, the mantissa gives 132, and shifting by
        /// exponent 7 gives 16896; minus the bias that is 16764, or about 0.512 of full scale,
        /// against the 0.5 that was encoded.
        /// </summary>
        private static float MuLawDecode(byte encoded)
        {
            int value = ~encoded & 255;
            int magnitude = ((value & 15) << 3) + 132;
            magnitude <<= (value >> 4) & 7;
            return Mathf.Clamp(((value & 128) != 0 ? 132 - magnitude : magnitude - 132) / 32768f, -1f, 1f);
        }

        /// <summary>
        /// Destroying the canvas also destroys the cloned sliders parented to it, which is why
        /// nativeSliders only needs clearing.
        /// </summary>
        private void OnDestroy()
        {
            if (micIconTexture != null)
            {
                UnityEngine.Object.Destroy(micIconTexture);
                micIconTexture = null;
            }
            StopMicrophone();
            foreach (Speaker speaker in speakers.Values)
                if (speaker.source) UnityEngine.Object.Destroy(speaker.source.gameObject);
            speakers.Clear();
            if (playerControlsCanvas != null)
                UnityEngine.Object.Destroy(playerControlsCanvas.gameObject);
            nativeSliders.Clear();
        }

        /// <summary>
        /// Wraps one cloned game slider by reflection. The constructor sets a continuous 0–2 range,
        /// hides the handle graphics, blanks child texts, replaces the value-changed listeners with
        /// a SliderRelay for this uid, and loads the stored volume.
        /// </summary>
        private sealed class NativeSliderControl
        {
            private static Sprite goldHandleSprite;
            private readonly Plugin owner;
            private readonly long uid;
            private readonly GameObject gameObject;
            private readonly RectTransform rect;
            private readonly Component slider;
            private readonly PropertyInfo valueProperty;
            /// <summary>
            /// Set while SetValue is writing, so a nested SetValue call during that write returns
            /// at once.
            /// </summary>
            private bool changing;

            internal NativeSliderControl(Plugin plugin, long playerUid, GameObject clone, Type sliderType)
            {
                owner = plugin;
                uid = playerUid;
                gameObject = clone;
                rect = clone.transform as RectTransform;
                slider = clone.GetComponent(sliderType);
                valueProperty = sliderType.GetProperty("value");
                // The range is set before the first SetValue, so a stored 2.0 is not clamped to
                // the range of the slider that was cloned.
                sliderType.GetProperty("minValue")?.SetValue(slider, 0f, null);
                sliderType.GetProperty("maxValue")?.SetValue(slider, 2f, null);
                sliderType.GetProperty("wholeNumbers")?.SetValue(slider, false, null);
                HideHandleArtwork(clone);
                Component[] labels = clone.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < labels.Length; i++)
                {
                    Component label = labels[i];
                    if (label == null || label == slider)
                        continue;
                    string labelType = label.GetType().Name;
                    if (labelType != "Text" && labelType != "TextMeshProUGUI" && labelType != "TMP_Text")
                        continue;
                    PropertyInfo textProperty = label.GetType().GetProperty("text");
                    if (textProperty != null && textProperty.CanWrite)
                        textProperty.SetValue(label, "", null);
                }
                try
                {
                    object onValueChanged = sliderType.GetProperty("onValueChanged")?.GetValue(slider, null);
                    // Listeners on the clone's event are removed before the relay is added, so
                    // moving this slider reports only to this player's volume.
                    MethodInfo remove = onValueChanged?.GetType().GetMethod("RemoveAllListeners");
                    remove?.Invoke(onValueChanged, null);
                    MethodInfo add = onValueChanged?.GetType().GetMethod("AddListener");
                    if (add != null)
                    {
                        // The delegate type is taken from AddListener's parameter, and the
                        // delegate is bound to the relay's Changed(float) method.
                        Type delegateType = add.GetParameters()[0].ParameterType;
                        SliderRelay relay = new SliderRelay(owner, uid);
                        Delegate listener = Delegate.CreateDelegate(delegateType, relay, typeof(SliderRelay).GetMethod("Changed"));
                        add.Invoke(onValueChanged, new object[] { listener });
                    }
                }
                catch (Exception ex)
                {
                    owner.Logger.LogWarning("Could not bind native slider: " + ex.Message);
                }
                SetValue(owner.GetPlayerVolume(uid));
            }

            /// <summary>
            /// Disables every Graphic under the handle, including inactive ones, so the cloned
            /// slider shows its track without the original handle art.
            /// </summary>
            private static void HideHandleArtwork(GameObject clone)
            {
                Slider vanillaSlider = clone.GetComponent<Slider>();
                if (vanillaSlider == null || vanillaSlider.handleRect == null)
                    return;

                Graphic[] handleGraphics = vanillaSlider.handleRect.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < handleGraphics.Length; i++)
                    handleGraphics[i].enabled = false;
            }

            /// <summary>
            /// Draws a 48×48 disc once and caches it in a static field. Alpha is clamp01((22.56 −
            /// d) × 1.5): the centre pixel is opaque gold, and at d = 22 it is 0.84 alpha brown,
            /// since beyond radius 19.2 the colour switches to the dark rim.
            /// </summary>
            private static Sprite MakeGoldHandleSprite()
            {
                if (goldHandleSprite != null)
                    return goldHandleSprite;
                const int size = 48;
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.name = "PPV_GoldSliderHandle";
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = x - size * 0.5f + 0.5f;
                        float dy = y - size * 0.5f + 0.5f;
                        float distance = Mathf.Sqrt(dx * dx + dy * dy);
                        float alpha = Mathf.Clamp01((size * 0.47f - distance) * 1.5f);
                        Color color = distance > size * 0.40f
                            ? new Color(0.38f, 0.23f, 0.07f, alpha)
                            : new Color(1f, 0.78f, 0.27f, alpha);
                        texture.SetPixel(x, y, color);
                    }
                }
                texture.Apply();
                goldHandleSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
                return goldHandleSprite;
            }

            internal void SetValue(float value)
            {
                if (slider == null || valueProperty == null || changing)
                    return;
                changing = true;
                try { valueProperty.SetValue(slider, Mathf.Clamp(value, 0f, 2f), null); }
                catch { }
                changing = false;
            }

            /// <summary>
            /// Converts a GUI rect with a top-left origin into an anchored position measured from
            /// the canvas centre. On a 1920×1080 screen, x 926.5, y 368, 79×24 has its centre at
            /// (966, 380), giving (6, 160).
            /// </summary>
            internal void SetRect(float x, float y, float width, float height)
            {
                if (rect == null)
                    return;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(
                    x + width * 0.5f - Screen.width * 0.5f,
                    Screen.height * 0.5f - (y + height * 0.5f));
                rect.sizeDelta = new Vector2(width, height);
            }

            /// <summary>
            /// Calls SetActive only when the state actually changes.
            /// </summary>
            internal void SetVisible(bool visible)
            {
                if (gameObject != null && gameObject.activeSelf != visible)
                    gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Exists as the delegate target for a slider's value-changed event, carrying the uid that
        /// the callback needs.
        /// </summary>
        private sealed class SliderRelay
        {
            private readonly Plugin owner;
            private readonly long uid;

            internal SliderRelay(Plugin plugin, long playerUid)
            {
                owner = plugin;
                uid = playerUid;
            }

            public void Changed(float value)
            {
                owner.OnNativeSliderChanged(uid, value);
            }
        }

        /// <summary>
        /// One remote voice: a fully 3D AudioSource with linear rolloff from 5 m, a reverb filter
        /// and a low-pass filter that both start disabled, and a looping one-second streaming clip
        /// fed by Fill. The ring holds rate × 3 samples, which is 3 s at 16 kHz.
        /// </summary>
        private sealed class Speaker
        {
            internal readonly AudioSource source;
            private readonly AudioReverbFilter dungeonReverb;
            private readonly AudioLowPassFilter occlusionFilter;
            internal float lastLocated;
            internal float occlusionGain = 1f;
            internal float amplification = 1f;
            private readonly float[] ring;
            private int write, read;
            private float lastReverbLevel = float.NaN;
            private float lastReverbDecay = float.NaN;
            private float lastOcclusionGain = float.NaN;
            private float lastCutoff = float.NaN;
            private readonly object gate = new object();
            internal Speaker(long id, int rate, float distance)
            {
                GameObject target = new GameObject("PerfectProximityVoice_" + id.ToString());
                DontDestroyOnLoad(target);
                source = target.AddComponent<AudioSource>();
                source.spatialBlend = 1f;
                source.reverbZoneMix = 0f;
                source.bypassEffects = false;
                // Listener effects and game reverb zones are bypassed, while the source's own
                // filters stay active, so only this class's reverb and low-pass shape the voice.
                source.bypassListenerEffects = true;
                source.bypassReverbZones = true;
                dungeonReverb = target.AddComponent<AudioReverbFilter>();
                dungeonReverb.enabled = false;
                occlusionFilter = target.AddComponent<AudioLowPassFilter>();
                occlusionFilter.enabled = false;
                occlusionFilter.cutoffFrequency = 22000f;
                occlusionFilter.lowpassResonanceQ = 1f;
                dungeonReverb.reverbPreset = AudioReverbPreset.User;
                // A dry level of 0 mB leaves the direct voice at full level; reverbLevel and
                // decayTime set here are later replaced by SetDungeonReverb's config values.
                dungeonReverb.dryLevel = 0f;
                dungeonReverb.room = -650f;
                dungeonReverb.roomHF = -350f;
                dungeonReverb.roomLF = -800f;
                dungeonReverb.decayTime = 1.45f;
                dungeonReverb.decayHFRatio = 0.72f;
                dungeonReverb.reflectionsLevel = -850f;
                dungeonReverb.reflectionsDelay = 0.035f;
                dungeonReverb.reverbLevel = -350f;
                dungeonReverb.reverbDelay = 0.045f;
                dungeonReverb.diffusion = 75f;
                dungeonReverb.density = 70f;
                dungeonReverb.hfReference = 5000f;
                dungeonReverb.lfReference = 250f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 5f;
                source.maxDistance = distance;
                source.loop = true;
                ring = new float[rate * 3];
                // Creating the clip with stream set to true and Fill as its reader means Fill
                // supplies the samples during playback, and it outputs silence whenever the ring
                // is empty.
                source.clip = AudioClip.Create("Voice_" + id.ToString(), rate, 1, rate, true, Fill);
                source.Play();
            }

            /// <summary>
            /// Clamps gain to 0.1–1 and cutoff to 500–22000 Hz, and applies them only when they
            /// move by more than 0.005 or 5 Hz. The filter runs only while something is muffled:
            /// (1, 22000) turns it off and (0.58, 2200) turns it on.
            /// </summary>
            internal void SetOcclusion(float gain, float cutoff)
            {
                gain = Mathf.Clamp(gain, 0.1f, 1f);
                cutoff = Mathf.Clamp(cutoff, 500f, 22000f);
                if (float.IsNaN(lastOcclusionGain) || Mathf.Abs(lastOcclusionGain - gain) > 0.005f)
                {
                    occlusionGain = gain;
                    lastOcclusionGain = gain;
                }
                if (occlusionFilter == null)
                    return;
                if (float.IsNaN(lastCutoff) || Mathf.Abs(lastCutoff - cutoff) > 5f)
                {
                    occlusionFilter.cutoffFrequency = cutoff;
                    lastCutoff = cutoff;
                }
                bool shouldEnable = gain < 0.999f || cutoff < 21999f;
                if (occlusionFilter.enabled != shouldEnable)
                    occlusionFilter.enabled = shouldEnable;
            }

            /// <summary>
            /// Called every frame per speaker; the filter's level and decay are written only when
            /// they move by more than 1 mB or 0.01 s.
            /// </summary>
            internal void SetDungeonReverb(bool enabled, float level, float decay)
            {
                if (dungeonReverb == null)
                    return;
                level = Mathf.Clamp(level, -10000f, 2000f);
                decay = Mathf.Clamp(decay, 0.1f, 3f);
                if (float.IsNaN(lastReverbLevel) || Mathf.Abs(lastReverbLevel - level) > 1f)
                {
                    dungeonReverb.reverbLevel = level;
                    lastReverbLevel = level;
                }
                if (float.IsNaN(lastReverbDecay) || Mathf.Abs(lastReverbDecay - decay) > 0.01f)
                {
                    dungeonReverb.decayTime = decay;
                    lastReverbDecay = decay;
                }
                // Only toggle the filter when its state changes.
                if (dungeonReverb.enabled != enabled)
                    dungeonReverb.enabled = enabled;
            }

            /// <summary>
            /// Decodes each byte, applies gain and soft-limits with x / (1 + |x|), which keeps
            /// every stored sample below 1 in magnitude: 0.25 × 8 = 2 becomes 2/3. When the writer
            /// catches up with the reader, the read index advances, dropping the oldest sample.
            /// </summary>
            internal void Push(byte[] data, float gain)
            {
                lock (gate)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        float sample = Plugin.MuLawDecode(data[i]) * gain;
                        ring[write] = sample / (1f + Mathf.Abs(sample));
                        write = (write + 1) % ring.Length;
                        if (write == read)
                            read = (read + 1) % ring.Length;
                    }
                }
            }

            /// <summary>
            /// Copies queued samples in order and writes zeros once the ring is empty. It takes the
            /// same lock as Push because the two can run on different threads.
            /// </summary>
            private void Fill(float[] output)
            {
                lock (gate)
                {
                    for (int i = 0; i < output.Length; i++)
                    {
                        if (read == write) output[i] = 0f;
                        else { output[i] = ring[read]; read = (read + 1) % ring.Length; }
                    }
                }
            }
        }
    }
}
