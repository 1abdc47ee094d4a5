// Stand-in for the game and MelonLoader's launcher: loads the mod named on the command line, shows
// the park HUD (a day card, a clock and a status badge beside it) and one moving body, and runs about
// 60 frames a second. Each line on standard input acts in one frame: keys such as F8 or Shift+F6 are
// down in it, and "badge NAME" shows a sprite of that name on the badge. The body's speed is printed
// whenever it changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace MelonLoader
{
    public static class Game
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: MelonLoader <mod .dll>");
                return 2;
            }
            Run(args[0], Console.In, Console.Out);
            return 0;
        }

        public static void Run(string modPath, TextReader input, TextWriter output)
        {
            var info = Assembly.LoadFrom(modPath).GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(modPath + " has no MelonInfo attribute.");
            var mod = (MelonMod)Activator.CreateInstance(info.ModType)!;
            output.WriteLine($"Loaded {info.Name} {info.Version} by {info.Author}.");

            Screen.height = 1080;
            var canvas = new Canvas { renderMode = RenderMode.ScreenSpaceOverlay };
            Place(new Text { text = "Day 3" }, canvas, 100, 60);
            Place(new Text { text = "10:30" }, canvas, 200, 60);
            var badge = Place(new Image(), canvas, 320, 90);
            var sprites = new Dictionary<string, Sprite>();
            void ShowBadge(string name)
            {
                if (!sprites.TryGetValue(name, out var sprite)) sprites[name] = sprite = new Sprite { name = name };
                badge.overrideSprite = sprite;
            }
            ShowBadge("Park_Status-Open");
            var body = new Rigidbody { velocity = new Vector3(2, 0, 0) };

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                while (input.ReadLine() is { } line) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            output.WriteLine("One line a frame: keys such as F8, F9, F6 or Shift+F6, or badge NAME. End input to quit.");

            mod.OnInitializeMelon();
            var speed = float.NaN;
            while (true)
            {
                if (body.velocity.magnitude != speed)
                {
                    speed = body.velocity.magnitude;
                    output.WriteLine(string.Format(CultureInfo.InvariantCulture, "Body speed: {0:0.00} m/s", speed));
                }
                if (lines.IsCompleted) break;
                Input.KeysDown.Clear();
                if (lines.TryTake(out var line))
                {
                    line = line.Trim();
                    if (line.StartsWith("badge ", StringComparison.OrdinalIgnoreCase)) ShowBadge(line[6..].Trim());
                    else if (line.Length > 0)
                        foreach (var key in line.ToLowerInvariant().Split('+'))
                            Input.KeysDown.Add(key.Trim() == "shift" ? "left shift" : key.Trim());
                }
                mod.OnUpdate();
                Thread.Sleep(16);
            }
            mod.OnDeinitializeMelon();
            // The scene ends with the game, so a later game in the same process starts empty.
            foreach (var item in UnityEngine.Object.FindObjectsOfType(typeof(UnityEngine.Object))) UnityEngine.Object.DestroyImmediate(item);
        }

        // Puts a graphic 60 pixels below the top of the screen, centred at x, 30 pixels high.
        private static T Place<T>(T graphic, Canvas canvas, float x, float width) where T : Graphic
        {
            graphic.canvas = canvas;
            graphic.rectTransform.position = new Vector3(x, Screen.height - 60, 0);
            graphic.rectTransform.rect = new Rect(-width / 2, -15, width, 30);
            return graphic;
        }
    }
}
