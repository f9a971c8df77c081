using System;
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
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
            bob.player.transform.position = new Vector3(10f, 0f, 0f);
            Game.Run(0.5f, alice, bob);
            return new[] { alice, bob };
        }

        [Fact]
        public void StartWritesEverySettingAndKeepsTheStoredOne()
        {
            Game game = Start("Alice", 1001, "[Voice]\nRangeMeters = 30\n");
            Dictionary<string, string> settings = new Dictionary<string, string>();
            string section = "";
            foreach (string line in game.ConfigText().Split('\n'))
            {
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
    }
}
