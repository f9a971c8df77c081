// The example session: Alice and Bob, 10 m apart in the open. Alice talks for about two seconds
// (mic.wav, or a 440 Hz tone), Bob's hearing goes to heard.wav, then Bob opens the player list.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Game alice = new Game("Alice", 1001);
            Game bob = new Game("Bob", 2002);
            alice.Connect(bob);
            bob.player.transform.position = new Vector3(10f, 0f, 0f);
            alice.StartPlugin();
            bob.StartPlugin();
            // Runs one second of both games before Alice talks, so talkStart below is read only
            // after that second.
            Game.Run(1f, alice, bob);

            // Both sound functions count time from this moment, so phase 0 or sample 0 falls when
            // V is first held.
            float talkStart = Time.unscaledTime;
            // Default sound when no file is given: a 440 Hz sine at amplitude 0.05, the same on
            // every channel; at talkStart plus 1/1760 s, a quarter period, it peaks at 0.05.
            Func<float, int, float> sound = (time, channel) => 0.05f * (float)Math.Sin(2 * Math.PI * 440 * (time - talkStart));
            if (args.Length > 0)
            {
                float[] speech = ReadWav(args[0], out int rate);
                // With a file, time maps to a sample index; 0.5 s after talkStart at 16000 Hz
                // gives index 8000, and times before the start or past the end give silence.
                sound = (time, channel) =>
                {
                    int index = (int)((time - talkStart) * rate);
                    return index >= 0 && index < speech.Length ? speech[index] : 0f;
                };
            }
            alice.engine.microphones[0].sound = sound;
            alice.engine.keys.Add(KeyCode.V);
            Console.WriteLine("Alice holds V and talks.");
            // Runs two seconds of both games while V stays in Alice's key set.
            Game.Run(2f, alice, bob);
            // Prints the GUI calls Alice's engine holds after this run.
            Show(alice);
            alice.engine.keys.Remove(KeyCode.V);
            Console.WriteLine("Alice releases V.");
            // Two more seconds after the release before Bob's samples are saved.
            Game.Run(2f, alice, bob);

            // The optional second argument names the output file.
            string heardPath = args.Length > 1 ? args[1] : "heard.wav";
            WriteWav(heardPath, bob.heard);
            Console.WriteLine("Bob's hearing written to " + heardPath);

            Console.WriteLine("Bob opens the player list.");
            bob.OpenPlayerList(true);
            Game.Run(0.5f, alice, bob);
            Show(bob);
            // Lists every Slider the registry holds, active or not, which is why activeInHierarchy
            // is printed with each one.
            foreach (UnityEngine.Object item in Resources.FindObjectsOfTypeAll<UnityEngine.UI.Slider>())
            {
                UnityEngine.UI.Slider slider = (UnityEngine.UI.Slider)item;
                Console.WriteLine("Bob | slider " + slider.name + " active " + slider.gameObject.activeInHierarchy +
                                  " value " + slider.value);
            }
        }

        private static void Show(Game game)
        {
            foreach (GuiCall call in game.engine.drawn)
                Console.WriteLine(game.name + " | drew " + call.what + " at (" + call.where.x + ", " + call.where.y +
                                  ") size " + call.where.width + "x" + call.where.height + ": " + call.text);
        }

        /// <summary>
        /// Reads a 16-bit PCM WAV file's first channel as floats.
        /// </summary>
        private static float[] ReadWav(string path, out int rate)
        {
            byte[] data = File.ReadAllBytes(path);
            // Defaults used if no fmt chunk comes before the data chunk: 16000 Hz and one channel.
            rate = 16000;
            int channels = 1;
            // Chunks start after the 12-byte RIFF header; each has a 4-byte id and a 4-byte size,
            // so the next one starts 8 plus size bytes on, and the loop stops once fewer than 8
            // bytes remain.
            for (int at = 12; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                string chunk = System.Text.Encoding.ASCII.GetString(data, at, 4);
                if (chunk == "fmt ")
                {
                    // Inside the fmt chunk, counting its 8-byte header, the channel count sits at
                    // byte 10 and the sample rate at byte 12.
                    channels = BitConverter.ToInt16(data, at + 10);
                    rate = BitConverter.ToInt32(data, at + 12);
                }
                else if (chunk == "data")
                {
                    // Frame count: the declared size, cut to the bytes actually present, divided
                    // by 2 bytes per sample and by the channel count; 64000 bytes of stereo gives
                    // 16000 frames.
                    int count = Math.Min(BitConverter.ToInt32(data, at + 4), data.Length - at - 8) / 2 / channels;
                    float[] samples = new float[count];
                    for (int i = 0; i < count; i++)
                        samples[i] = BitConverter.ToInt16(data, at + 8 + i * 2 * channels) / 32768f;
                    return samples;
                }
            }
            // Reached when no data chunk is found.
            throw new InvalidDataException(path + " holds no PCM data");
        }

        /// <summary>
        /// Writes 16 kHz mono 16-bit PCM.
        /// </summary>
        private static void WriteWav(string path, List<float> samples)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // RIFF size: 36 bytes for the WAVE id, the fmt chunk and the data header, plus 2
                // bytes per sample.
                writer.Write(36 + samples.Count * 2);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                // fmt chunk: 16 bytes long, format 1 (PCM), one channel, the rate, a byte rate of
                // 2 bytes per sample, a block of 2 and 16 bits.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(Game.HearingRate);
                writer.Write(Game.HearingRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Count * 2);
                foreach (float sample in samples)
                    writer.Write((short)Math.Round(Math.Clamp(sample, -1f, 1f) * 32767f));
            }
        }
    }
}
