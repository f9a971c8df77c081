// The host's part: one game client as the game, Unity and BepInEx would hold it. Several run in
// one process; Frame makes this one current, delivers its RPCs and sends its frame's messages.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PerfectProximityVoice;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public sealed class Game
    {
        /// <summary>
        /// Frames last 20 ms of the session clock; what a player hears is mixed at 16 kHz.
        /// </summary>
        public const float FrameSeconds = 0.02f;
        public const int HearingRate = 16000;
        public readonly string name;
        public readonly Client engine = new Client();
        public readonly string configFolder;
        public readonly Player player;
        public readonly ZNet net;
        public readonly ZRoutedRpc rpc;
        public readonly EnvMan environment = new EnvMan();
        public ZInput input = new ZInput();
        public readonly Font font;
        public readonly Slider settingsSlider;
        /// <summary>
        /// The value the game's own settings slider last reported to the game.
        /// </summary>
        public float settingsValue;
        public readonly GameObject playerList;
        public GameObject pluginObject;
        /// <summary>
        /// What this player has heard, one sample per 1/16000 s since the client was made.
        /// </summary>
        public readonly List<float> heard = new List<float>();
        public readonly StringWriter log = new StringWriter();
        private int heardUntil;
        private int rows;

        public Game(string name, long uid)
        {
            this.name = name;
            configFolder = Path.Combine(Path.GetTempPath(), "ppv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configFolder);
            net = new ZNet(uid);
            rpc = new ZRoutedRpc(uid);
            environment.m_currentEnv.m_name = "Meadows";
            input.buttons["AutoPickup"] = KeyCode.V;
            engine.microphones.Add(new MicrophoneDevice { name = "Default Microphone" });
            heardUntil = (int)Math.Round(Time.unscaledTime * HearingRate);
            MakeCurrent();
            player = new GameObject("Player").AddComponent<Player>();
            player.m_name = name;
            font = new Font("AveriaSansLibre-Bold");

            // The settings menu is closed, but its volume slider is loaded.
            GameObject menu = Ui("SettingsMenu", null, 0f, 0f, 0f, 0f);
            menu.AddComponent<Canvas>();
            menu.SetActive(false);
            GameObject slider = Ui("VolumeSlider", menu.transform, 0f, 0f, 300f, 30f);
            GameObject area = Ui("Handle Slide Area", slider.transform, 0f, 0f, 280f, 30f);
            GameObject handle = Ui("Handle", area.transform, 0f, 0f, 20f, 30f);
            handle.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(20, 30, TextureFormat.RGBA32, false),
                new Rect(0f, 0f, 20f, 30f), new Vector2(0.5f, 0.5f), 100f);
            settingsSlider = slider.AddComponent<Slider>();
            settingsSlider.handleRect = (RectTransform)handle.transform;
            settingsSlider.onValueChanged.AddListener(value => settingsValue = value);

            // The player list, closed until OpenPlayerList; it has a row for each player.
            playerList = Ui("PlayerList", null, 0f, 0f, 0f, 0f);
            playerList.AddComponent<Canvas>();
            playerList.SetActive(false);
            Ui("Title", playerList.transform, 0f, 480f, 400f, 50f).AddComponent<Text>().text = "Player list";
            AddPlayerRow(name);
        }

        private static GameObject Ui(string name, Transform parent, float x, float y, float width, float height)
        {
            GameObject item = new GameObject(name);
            RectTransform rect = item.AddComponent<RectTransform>();
            rect.parent = parent;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return item;
        }

        private void AddPlayerRow(string playerName)
        {
            MakeCurrent();
            GameObject row = Ui("PlayerRow", playerList.transform, 0f, 300f - 130f * rows++, 700f, 110f);
            Ui("Name", row.transform, -200f, 20f, 250f, 40f).AddComponent<Text>().text = playerName;
        }

        public void MakeCurrent()
        {
            Client.current = engine;
            Player.m_localPlayer = player;
            ZNet.instance = net;
            ZRoutedRpc.instance = rpc;
            EnvMan.instance = environment;
            ZInput.instance = input;
        }

        /// <summary>
        /// Makes the two clients peers: each lists the other and its RPCs reach the other.
        /// </summary>
        public void Connect(Game other)
        {
            net.GetPeers().Add(new ZNetPeer { m_uid = other.net.GetUID(), m_playerName = other.name });
            other.net.GetPeers().Add(new ZNetPeer { m_uid = net.GetUID(), m_playerName = name });
            rpc.peers.Add(other.rpc);
            other.rpc.peers.Add(rpc);
            AddPlayerRow(other.name);
            other.AddPlayerRow(name);
        }

        /// <summary>
        /// Loads the plugin as BepInEx does: a GameObject with the plugin component, its config in
        /// this client's own folder.
        /// </summary>
        public void StartPlugin()
        {
            AsThisClient(() =>
            {
                Paths.ConfigPath = configFolder;
                pluginObject = new GameObject("BepInEx_Manager");
                pluginObject.AddComponent<Plugin>();
            });
        }

        public string ConfigText()
        {
            return File.ReadAllText(Path.Combine(configFolder, "perfect.proximity.voice.cfg"));
        }

        public void OpenPlayerList(bool open)
        {
            playerList.SetActive(open);
        }

        /// <summary>
        /// Places a box collider in this client's world, under a parent when one is given.
        /// </summary>
        public BoxCollider AddCollider(string colliderName, Vector3 position, Vector3 size, Transform parent = null)
        {
            MakeCurrent();
            GameObject item = new GameObject(colliderName);
            item.transform.parent = parent;
            item.transform.position = position;
            BoxCollider box = item.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        /// <summary>
        /// One frame: RPCs queued for this client, Update and OnGUI to its active GameObjects, then
        /// what its playing sources streamed since the last frame.
        /// </summary>
        public void Frame()
        {
            AsThisClient(() =>
            {
                rpc.Deliver();
                SendToAll("Update");
                engine.drawn.Clear();
                SendToAll("OnGUI");
                engine.keysBefore.Clear();
                engine.keysBefore.UnionWith(engine.keys);
                Hear();
            });
        }

        private void SendToAll(string message)
        {
            foreach (UnityEngine.Object item in engine.objects.ToArray())
            {
                GameObject gameObject = item as GameObject;
                if (gameObject && gameObject.activeInHierarchy)
                    gameObject.SendMessage(message);
            }
        }

        private void Hear()
        {
            int until = (int)Math.Round(Time.unscaledTime * HearingRate);
            float[] mix = new float[until - heardUntil];
            float[] part = new float[mix.Length];
            foreach (UnityEngine.Object item in engine.objects.ToArray())
            {
                AudioSource source = item as AudioSource;
                if (source == null || !source.isPlaying || source.clip == null || source.clip.reader == null)
                    continue;
                source.clip.reader(part);
                for (int i = 0; i < mix.Length; i++)
                    mix[i] += part[i] * source.volume;
            }
            heard.AddRange(mix);
            heardUntil = until;
        }

        /// <summary>
        /// Runs an action as this client, with what it logs kept in its log and shown on the console.
        /// </summary>
        private void AsThisClient(Action action)
        {
            MakeCurrent();
            TextWriter console = Console.Out;
            StringWriter lines = new StringWriter();
            Console.SetOut(lines);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
                log.Write(lines.ToString());
                foreach (string line in lines.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    console.WriteLine(name + " | " + line.TrimEnd());
            }
        }

        /// <summary>
        /// Moves the session clock on frame by frame, each client running every frame.
        /// </summary>
        public static void Run(float seconds, params Game[] clients)
        {
            for (int step = 0; step < Math.Round(seconds / FrameSeconds); step++)
            {
                Time.frameCount++;
                Time.unscaledTime = Time.frameCount * FrameSeconds;
                foreach (Game client in clients)
                    client.Frame();
            }
        }
    }
}
