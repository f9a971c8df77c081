/*
 * Drives simulated game clients through the voice plugin and checks what they hear, log, draw and
 * keep in their config files. Each test starts clients with Start or Pair, which write the config
 * before the plugin starts. One client then talks through Talk, Game.Run advances every client
 * together, and Level, Speakers and Drawn measure the result. Keys pressed by a test stay held
 * until the test clears them, and tests run one at a time because the assembly turns off test
 * parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Example;
using PerfectProximityVoice;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class VoiceTests
    {
        /// <summary>
        /// A client whose config file holds the given text before its plugin starts.
        /// </summary>
        internal static Game Start(string name, long uid, string config = "")
        {
            // The config must be on disk before StartPlugin so the plugin reads it at start; the
            // default empty string still writes an empty file.
            Game game = new Game(name, uid);
            File.WriteAllText(Path.Combine(game.configFolder, "perfect.proximity.voice.cfg"), config);
            game.StartPlugin();
            return game;
        }

        /// <summary>
        /// Alice (uid 1001) at the origin and Bob (uid 2002) 10 m away, connected and running.
        /// </summary>
        internal static Game[] Pair(string bobConfig = "", string aliceConfig = "")
        {
            Game alice = Start("Alice", 1001, aliceConfig);
            Game bob = Start("Bob", 2002, bobConfig);
            alice.Connect(bob);
            // Bob is moved after connecting, and the half-second run lets both clients settle
            // before a test acts.
            bob.player.transform.position = new Vector3(10f, 0f, 0f);
            Game.Run(0.5f, alice, bob);
            return new[] { alice, bob };
        }

        internal static Func<float, int, float> Tone(double hz)
        {
            // The channel is ignored, so every channel gets the same sine with a peak of 0.05; a
            // Level above 0.1 therefore means the voice was amplified on its way to the listener.
            return (time, channel) => 0.05f * (float)Math.Sin(2 * Math.PI * hz * time);
        }

        /// <summary>
        /// The amplitude at one frequency over the last half second heard.
        /// </summary>
        internal static double Level(List<float> heard, double hz)
        {
            double re = 0, im = 0;
            // At least 8000 samples must have been heard, or the first index is negative and the
            // list throws. The phase comes from the sample index, which does not change the
            // magnitude.
            for (int i = heard.Count - 8000; i < heard.Count; i++)
            {
                re += heard[i] * Math.Cos(2 * Math.PI * hz * i / Game.HearingRate);
                im += heard[i] * Math.Sin(2 * Math.PI * hz * i / Game.HearingRate);
            }
            // Correlating with one cosine and sine gives about A·N/2 for a sine of peak A, so
            // doubling and dividing by N returns A; for example, a peak of 0.05 measures as 0.05.
            return 2 * Math.Sqrt(re * re + im * im) / 8000;
        }

        internal static List<AudioSource> Speakers(Game game)
        {
            List<AudioSource> found = new List<AudioSource>();
            // Every object the simulated engine holds is scanned, so each AudioSource that exists
            // counts, whether it is playing or not.
            foreach (UnityEngine.Object item in game.engine.objects)
                if (item is AudioSource)
                    found.Add((AudioSource)item);
            return found;
        }

        internal static List<GuiCall> Drawn(Game game, string what)
        {
            List<GuiCall> found = new List<GuiCall>();
            foreach (GuiCall call in game.engine.drawn)
                if (call.what == what)
                    found.Add(call);
            return found;
        }

        /// <summary>
        /// Alice talks with the sound on her microphone for the given time.
        /// </summary>
        internal static void Talk(Game alice, Game bob, Func<float, int, float> sound, float seconds)
        {
            // V is the push-to-talk key in the default config; it stays held after Run returns,
            // and tests clear engine.keys to stop talking.
            alice.engine.microphones[0].sound = sound;
            alice.engine.keys.Add(KeyCode.V);
            Game.Run(seconds, alice, bob);
        }

        [Fact]
        public void StartWritesEverySettingAndKeepsTheStoredOne()
        {
            // RangeMeters is stored as 30 beforehand, so expecting 30 shows a stored value is kept
            // while every missing key gets its default.
            Game game = Start("Alice", 1001, "[Voice]\nRangeMeters = 30\n");
            Dictionary<string, string> settings = new Dictionary<string, string>();
            string section = "";
            foreach (string line in game.ConfigText().Split('\n'))
            {
                // Only lines with the exact " = " separator count; section headers set the prefix
                // and "#" lines are skipped, so description lines are not read as settings.
                int equals = line.IndexOf(" = ", StringComparison.Ordinal);
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (equals > 0 && !line.StartsWith("#"))
                    settings[section + "." + line.Substring(0, equals)] = line.Substring(equals + 3);
            }
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                ["Voice.PushToTalk"] = "V", ["Voice.MuteAllPlayersKey"] = "None", ["Voice.RangeMeters"] = "30",
                ["Voice.Volume"] = "1", ["Voice.VoiceGain"] = "8", ["Voice.IndividualVolumes"] = "",
                ["Voice.MicrophoneDevice"] = "", ["Voice.MicrophoneChannel"] = "1",
                ["Audio.DungeonReverb"] = "True", ["Audio.DungeonReverbLevel"] = "-350",
                ["Audio.DungeonReverbDecay"] = "1.45", ["Audio.ObstructionEnabled"] = "True",
                ["Audio.WallVoiceVolume"] = "0.58", ["Audio.DoorVoiceVolume"] = "0.42",
                ["Audio.WallLowPassHz"] = "2200", ["Audio.DoorLowPassHz"] = "1500"
            };
            // The count check fails on any extra or missing setting, not only on a wrong value.
            Assert.Equal(expected.Count, settings.Count);
            foreach (KeyValuePair<string, string> setting in expected)
                Assert.Equal(setting.Value, settings[setting.Key]);
            string log = game.log.ToString();
            Assert.Contains("Available microphone devices (1):", log);
            Assert.Contains("Microphone: Default Microphone", log);
            Assert.Contains("Exact AveriaSansLibre-Bold font asset found.", log);
            Assert.Contains("Perfect Proximity Voice 0.2.5 initialized", log);
            Assert.DoesNotContain("not found", log);
            Assert.DoesNotContain("Could not decode", log);
        }

        [Fact]
        public void BobHearsAliceTalkAndAliceHearsNothingOfHerself()
        {
            Game[] pair = Pair();
            Talk(pair[0], pair[1], Tone(440), 1.5f);
            Assert.True(Level(pair[1].heard, 440) > 0.1);
            // The 660 Hz check shows Bob hears the tone itself, not broadband noise that would
            // also raise the 440 Hz level.
            Assert.True(Level(pair[1].heard, 660) < 0.01);
            // Every sample Alice hears is exactly zero, so her own voice never comes back to her.
            Assert.All(pair[0].heard, sample => Assert.Equal(0f, sample));
            Assert.Single(pair[0].engine.recordings);
            // Releasing V must end the recording within 0.1 s.
            pair[0].engine.keys.Clear();
            Game.Run(0.1f, pair);
            Assert.Empty(pair[0].engine.recordings);
        }

        [Fact]
        public void MicrophoneChannelPicksOneChannelOrMixesAll()
        {
            // Channel 0 carries 440 Hz and channel 1 carries 660 Hz, so the tones Bob hears show
            // which channels were used.
            Func<float, int, float> sound = (time, channel) => Tone(channel == 0 ? 440 : 660)(time, channel);
            foreach (int setting in new[] { 2, 0 })
            {
                Game[] pair = Pair("", "[Voice]\nMicrophoneChannel = " + setting + "\n");
                // The two-channel device replaces the default one before Talk sets its sound.
                pair[0].engine.microphones[0] = new MicrophoneDevice { name = "Interface", channels = 2 };
                Talk(pair[0], pair[1], sound, 1.5f);
                Assert.True(Level(pair[1].heard, 660) > 0.1);
                // With setting 2, only the second channel (660 Hz) reaches Bob; with 0 both
                // channels are mixed, so 440 Hz is heard only then.
                Assert.Equal(setting == 0, Level(pair[1].heard, 440) > 0.1);
            }
        }

        [Fact]
        public void FarSendersAndMalformedPacketsAreDropped()
        {
            // These distances fall on either side of 27 m: at 26.5 m Bob must get a speaker and
            // hear the tone, and at 27.5 m neither.
            foreach (float distance in new[] { 26.5f, 27.5f })
            {
                Game[] pair = Pair();
                pair[1].player.transform.position = new Vector3(distance, 0f, 0f);
                Talk(pair[0], pair[1], Tone(440), 1f);
                Assert.Equal(distance < 27f, Speakers(pair[1]).Count == 1);
                Assert.Equal(distance < 27f, Level(pair[1].heard, 440) > 0.1);
            }
            Game[] clients = Pair();
            // Each packet holds a token string, three floats, a length and that many zero bytes.
            // Only a 32-character token with 1600 bytes may create a speaker. The clients are
            // reused, so the three earlier combinations must create none before the last one
            // creates one.
            foreach (int tokenLength in new[] { 31, 32 })
            {
                foreach (int count in new[] { 1599, 1600 })
                {
                    ZPackage packet = new ZPackage();
                    packet.Write(new string('a', tokenLength));
                    packet.Write(0f);
                    packet.Write(0f);
                    packet.Write(0f);
                    packet.Write(count);
                    packet.Write(new byte[count]);
                    clients[0].rpc.InvokeRoutedRPC(0L, "PPV_Audio_018", packet);
                    Game.Run(0.1f, clients);
                    Assert.Equal(tokenLength == 32 && count == 1600, Speakers(clients[1]).Count == 1);
                }
            }
        }

        [Fact]
        public void SpeakerVolumeFollowsSettingsAndFallsSilentAfterTalk()
        {
            Game[] pair = Pair("[Voice]\nVolume = 0.5\nIndividualVolumes = 1001=150\n");
            Talk(pair[0], pair[1], Tone(440), 1f);
            AudioSource speaker = Speakers(pair[1])[0];
            // An overall volume of 0.5 times 150% for uid 1001 gives 0.75.
            Assert.Equal(0.75f, speaker.volume);
            pair[0].engine.keys.Clear();
            // The source keeps its volume for at least 1.3 s after the key is released and drops
            // to zero before 1.6 s.
            Game.Run(1.3f, pair);
            Assert.Equal(0.75f, speaker.volume);
            Game.Run(0.3f, pair);
            Assert.Equal(0f, speaker.volume);

            // Above 100% a player sounds louder still, though a source's volume stops at 1.
            double[] levels = new double[2];
            for (int i = 0; i < 2; i++)
            {
                // The first pass uses 100% and the second 200%, both with the default overall
                // volume.
                Game[] other = Pair("[Voice]\nIndividualVolumes = 1001=" + (100 + 100 * i) + "\n");
                Talk(other[0], other[1], Tone(440), 1f);
                levels[i] = Level(other[1].heard, 440);
            }
            // The failure message prints both amplitudes so a near miss is visible.
            Assert.True(levels[1] > levels[0] * 1.2, levels[0] + " then " + levels[1]);
        }

        [Fact]
        public void WallsAndDoorsBetweenMuffleTheVoice()
        {
            // Each case: Bob's config, the colliders between them, then the gain and cutoff heard.
            (string config, string[] colliders, float gain, float cutoff)[] cases =
            {
                ("", new[] { "stone_wall_4x2" }, 0.58f, 2200f),
                ("", new[] { "wood_door/Collider" }, 0.42f, 1500f),
                ("", new[] { "stone_wall_4x2", "stone_wall_4x2" }, 0.58f * 0.72f, 2200f * 0.72f),
                ("", new[] { "Pine_tree", "trigger:stone_wall_4x2", "layer2:stone_wall_4x2" }, 1f, 22000f),
                ("[Audio]\nObstructionEnabled = false\n", new[] { "stone_wall_4x2" }, 1f, 22000f)
            };
            // Two walls give a gain of 0.58 × 0.72 = 0.4176 and a cutoff of 2200 × 0.72 = 1584. A
            // tree, a trigger wall and a wall on layer 2 leave the voice unmuffled, and so does
            // turning obstruction off.
            foreach ((string config, string[] colliders, float gain, float cutoff) in cases)
            {
                Game[] pair = Pair(config);
                for (int i = 0; i < colliders.Length; i++)
                {
                    // A "/" splits off a parent object name, as with a door's "Collider" child. A
                    // "trigger:" or "layer2:" prefix is dropped from the collider's own name by
                    // the [^1] index.
                    string[] names = colliders[i].Split('/');
                    Transform parent = names.Length > 1 ? new GameObject(names[0]).transform : null;
                    // Boxes stand at x = 3, 5 and so on, between Alice at 0 and Bob at 10, and
                    // span y from -0.5 to 2.5, so the line between the players passes through each
                    // box.
                    BoxCollider box = pair[1].AddCollider(names[names.Length - 1].Split(':')[^1],
                        new Vector3(3f + 2f * i, 1f, 0f), new Vector3(0.5f, 3f, 4f), parent);
                    box.isTrigger = colliders[i].StartsWith("trigger:");
                    box.gameObject.layer = colliders[i].StartsWith("layer2:") ? 2 : 0;
                }
                Talk(pair[0], pair[1], Tone(440), 1f);
                AudioSource speaker = Speakers(pair[1])[0];
                AudioLowPassFilter filter = speaker.GetComponent<AudioLowPassFilter>();
                Assert.Equal(gain, speaker.volume, 3);
                // The low-pass filter is on only when something muffles the voice, so the 22000
                // cutoff of the unmuffled cases is never compared.
                Assert.Equal(gain < 1f, filter.enabled);
                if (gain < 1f)
                    Assert.Equal(cutoff, filter.cutoffFrequency, 1);
            }
        }

        [Fact]
        public void DungeonsAddReverbToIncomingVoices()
        {
            // A level of -20000 is configured but -10000 is expected, so the configured level is
            // held at -10000.
            string tuned = "[Audio]\nDungeonReverbLevel = -20000\nDungeonReverbDecay = 2.5\n";
            (string config, string environment, float height, bool reverb)[] cases =
            {
                (tuned, "Crypt", 0f, true),
                ("", "Meadows", 3001f, true),
                ("", "Meadows", 0f, false),
                ("[Audio]\nDungeonReverb = false\n", "Crypt", 0f, false)
            };
            foreach ((string config, string environment, float height, bool reverb) in cases)
            {
                Game[] pair = Pair(config);
                pair[1].environment.m_currentEnv.m_name = environment;
                // Both players are raised together so they stay 10 m apart; at 3001 m the Meadows
                // case still expects reverb.
                pair[0].player.transform.position = new Vector3(0f, height, 0f);
                pair[1].player.transform.position = new Vector3(10f, height, 0f);
                Talk(pair[0], pair[1], Tone(440), 1.5f);
                AudioReverbFilter filter = Speakers(pair[1])[0].GetComponent<AudioReverbFilter>();
                Assert.Equal(reverb, filter.enabled);
                if (config == tuned)
                {
                    Assert.Equal(-10000f, filter.reverbLevel);
                    Assert.Equal(2.5f, filter.decayTime);
                }
            }
        }

        [Fact]
        public void PlayerListGetsAVolumeSliderForEachOtherPlayer()
        {
            Game[] pair = Pair("[Voice]\nVolume = 0.5\n");
            Game bob = pair[1];
            // Opening the player list and running 0.1 s gives the plugin a step to add its
            // controls.
            bob.OpenPlayerList(true);
            Game.Run(0.1f, pair);
            List<Slider> copies = new List<Slider>();
            foreach (UnityEngine.Object item in bob.engine.objects)
                if (item is Slider && item.name.StartsWith("PPV_PlayerVolume_"))
                    copies.Add((Slider)item);
            // There is exactly one copy, because Bob gets a slider for Alice but none for himself.
            Slider copy = Assert.Single(copies);
            Assert.Equal("PPV_PlayerVolume_1001", copy.name);
            Assert.Equal("PerfectProximityVoice_PlayerControls", copy.transform.parent.name);
            Assert.True(copy.gameObject.activeInHierarchy);
            // The copy starts at 1 (100%) even with an overall volume of 0.5, so it shows the
            // per-player value.
            Assert.Equal(1f, copy.value);
            // The copy's handle image is hidden, while the game's own settings slider keeps its
            // handle and still sets its value.
            Assert.False(copy.handleRect.GetComponent<Image>().enabled);
            Assert.True(bob.settingsSlider.handleRect.GetComponent<Image>().enabled);
            bob.settingsSlider.value = 0.3f;
            Assert.Equal(0.3f, bob.settingsValue);
            List<string> labels = new List<string>();
            foreach (GuiCall call in Drawn(bob, "Label"))
                labels.Add(call.text);
            // Exactly these two labels are drawn, the title and Alice's percentage; any extra
            // label fails the test.
            Assert.Equal(new[] { "Голос", "100%" }, labels);
            foreach (UnityEngine.Object item in bob.engine.objects)
                if (item is Text && ((Text)item).text == "Alice")
                    Assert.Same(bob.font, ((Text)item).font);

            // Setting the copy to 1.5 is stored at once as 150 for uid 1001 and is heard as 0.5 ×
            // 1.5 = 0.75.
            copy.value = 1.5f;
            Assert.Contains("IndividualVolumes = 1001=150", bob.ConfigText());
            Talk(pair[0], bob, Tone(440), 1f);
            Assert.Equal(0.75f, Speakers(bob)[0].volume);
            bob.OpenPlayerList(false);
            Game.Run(0.1f, pair);
            // Closing the list deactivates the copy instead of destroying it, since the same
            // object is checked afterwards.
            Assert.False(copy.gameObject.activeSelf);
        }

        [Fact]
        public void WithoutAGameSliderTheDrawnSliderFollowsTheMouse()
        {
            Game[] pair = Pair();
            Game bob = pair[1];
            // With the game's settings slider gone, the plugin draws its own HorizontalSlider
            // instead.
            UnityEngine.Object.Destroy(bob.settingsSlider.gameObject);
            bob.OpenPlayerList(true);
            Game.Run(0.1f, pair);
            Rect slider = Assert.Single(Drawn(bob, "HorizontalSlider")).where;
            // Holding the mouse at 76% of the slider's width, halfway down, must store 150% for
            // Alice.
            bob.engine.mouse = new Vector2(slider.x + slider.width * 0.76f, slider.y + slider.height / 2f);
            bob.engine.mouseHeld = true;
            Game.Run(0.1f, pair);
            Assert.Contains("IndividualVolumes = 1001=150", bob.ConfigText());
        }

        [Fact]
        public void IconShowsWhileTheMicrophoneRuns()
        {
            Game[] pair = Pair();
            Talk(pair[0], pair[1], Tone(440), 0.5f);
            GuiCall icon = Assert.Single(Drawn(pair[0], "DrawTexture"));
            Assert.Equal("PPV_PushToTalk_Mic_Stone", icon.text);
            // The icon is 66 × 78 px, its left edge 15 px left of 12.2% of the screen width and
            // its top 190 px above the bottom.
            Assert.Equal(Screen.width * 0.122f - 15f, icon.where.x, 3);
            Assert.Equal(Screen.height - 190f, icon.where.y, 3);
            Assert.Equal(66f, icon.where.width);
            Assert.Equal(78f, icon.where.height);
            pair[0].engine.keys.Clear();
            Game.Run(0.1f, pair);
            Assert.Empty(Drawn(pair[0], "DrawTexture"));
        }

        [Fact]
        public void MuteKeyTogglesAllIncomingVoices()
        {
            // The first pass binds M as the mute key; the second keeps the default None, where M
            // must do nothing.
            foreach (string config in new[] { "[Voice]\nMuteAllPlayersKey = M\n", "" })
            {
                Game[] pair = Pair(config);
                Game bob = pair[1];
                bool muting = config != "";
                bob.engine.keys.Add(KeyCode.M);
                Talk(pair[0], bob, Tone(440), 1f);
                Assert.Equal(muting, bob.log.ToString().Contains("All incoming player voices muted."));
                Assert.Equal(muting ? 0f : 1f, Speakers(bob)[0].volume);
                // M is released for one step before it is pressed again, so the second press
                // registers and unmutes.
                bob.engine.keys.Remove(KeyCode.M);
                Game.Run(0.1f, pair);
                bob.engine.keys.Add(KeyCode.M);
                Game.Run(0.1f, pair);
                Assert.Equal(muting, bob.log.ToString().Contains("All incoming player voices unmuted."));
                Assert.Equal(1f, Speakers(bob)[0].volume);
            }
        }

        [Fact]
        public void AutoPickupMovesToLOnceTheInputManagerExists()
        {
            Game[] pair = Pair();
            // Auto Pickup starts on V, the push-to-talk key, and the plugin moves it to L.
            Assert.Equal(KeyCode.L, pair[0].input.buttons["AutoPickup"]);
            Assert.Contains("Vanilla Auto Pickup shortcut reassigned to L", pair[0].log.ToString());
            Game carol = Start("Carol", 3003);
            ZInput input = carol.input;
            // Carol's input manager is hidden for 4 s and her binding must stay on V. Once it is
            // back, the binding must change to L within 3.5 s, so the plugin keeps checking for
            // it.
            carol.input = null;
            Game.Run(4f, carol);
            Assert.Equal(KeyCode.V, input.buttons["AutoPickup"]);
            carol.input = input;
            Game.Run(3.5f, carol);
            Assert.Equal(KeyCode.L, input.buttons["AutoPickup"]);
        }

        [Fact]
        public void MicrophoneDeviceSettingChoosesTheDevice()
        {
            Game[] pair = Pair("", "[Voice]\nMicrophoneDevice = Headset\n");
            // With no device named Headset, Alice records nothing over 14 s and Bob gets no
            // speaker; the default device is not used instead.
            Talk(pair[0], pair[1], Tone(440), 14f);
            string log = pair[0].log.ToString();
            // Split gives one more part than there are matches, so the not-found line appears once
            // and the default-device line twice.
            Assert.Equal(2, log.Split("Configured microphone not found: Headset").Length);
            Assert.Equal(3, log.Split("Microphone: Default Microphone").Length);
            Assert.Empty(pair[0].engine.recordings);
            Assert.Empty(Speakers(pair[1]));
            Game.Run(2f, pair);
            // Two more seconds bring a second not-found line, so the check repeats while the
            // device stays missing.
            Assert.Equal(2, pair[0].log.ToString().Split("Configured microphone not found").Length - 1);

            pair = Pair("", "[Voice]\nMicrophoneDevice = usb headset\n");
            Game alice = pair[0];
            // The configured name is matched ignoring case. The device's own 660 Hz sound is what
            // Bob hears, because Talk only sets the first device.
            alice.engine.microphones.Add(new MicrophoneDevice { name = "USB Headset", sound = Tone(660) });
            Talk(alice, pair[1], Tone(440), 1f);
            Assert.Equal(new[] { "USB Headset" }, alice.engine.recordings.Keys);
            Assert.True(Level(pair[1].heard, 660) > 0.1);
            alice.MakeCurrent();
            // Changing the bound setting stops the old recording at once, and the new device
            // starts recording within 0.02 s.
            alice.pluginObject.GetComponent<Plugin>().Config.Bind("Voice", "MicrophoneDevice", "", "").Value =
                "Default Microphone";
            Assert.Empty(alice.engine.recordings);
            Game.Run(0.02f, pair);
            Assert.Equal(new[] { "Default Microphone" }, alice.engine.recordings.Keys);
            Game.Run(1f, pair);
            Assert.True(Level(pair[1].heard, 440) > 0.1);
        }

        [Fact]
        public void DestroyingThePluginCleansUp()
        {
            Game[] pair = Pair();
            Game bob = pair[1];
            bob.OpenPlayerList(true);
            // Bob also holds V so his own microphone runs and the icon texture exists.
            bob.engine.keys.Add(KeyCode.V);
            Talk(pair[0], bob, Tone(440), 1f);
            AudioSource speaker = Speakers(bob)[0];
            Canvas canvas = null;
            Texture2D icon = null;
            foreach (UnityEngine.Object item in bob.engine.objects)
            {
                if (item.name == "PerfectProximityVoice_PlayerControls" && item is Canvas)
                    canvas = (Canvas)item;
                if (item.name == "PPV_PushToTalk_Mic_Stone")
                    icon = (Texture2D)item;
            }
            // Unity objects convert to false once destroyed, and the asserts after the destroy
            // rely on this.
            Assert.True(canvas && icon);
            Assert.Single(bob.engine.recordings);
            bob.MakeCurrent();
            // Destroying the plugin's object must remove the speaker's object, the player-list
            // canvas, the icon texture and Bob's recording in the same call, with no Run in
            // between.
            UnityEngine.Object.Destroy(bob.pluginObject);
            Assert.False(speaker.gameObject);
            Assert.False(canvas.gameObject);
            Assert.False(icon);
            Assert.Empty(bob.engine.recordings);
        }
    }
}
