// The host: what the engine's player does for this project. It starts a play session, loads the
// scene, then runs typed commands: wait SECONDS, click LABEL, keys LETTERS, show, quit.
using System;
using System.Globalization;
using System.Linq;
using DefaultNamespace.Global;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 for a missing or unknown scene name and 0 otherwise, whether the input ends or
        /// quit is given.
        /// </summary>
        public static int Main(string[] args)
        {
            string scene = args.FirstOrDefault();
            if (scene != "prototype" && scene != "game")
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- prototype|game");
                return 2;
            }

            // This is set before the session starts so that lines logged by the
            // [RuntimeInitializeOnLoadMethod] methods are printed too.
            Engine.Output = Console.WriteLine;
            Engine.StartPlaySession();
            if (scene == "prototype") new GameObject("Zombie prototype").AddComponent<ZombiePrototype>();
            else GameScene.Load();

            // A line may hold several commands split by ';', as in 'keys d; wait 1.5; show', and
            // quit drops any commands left on its line.
            for (string line; (line = Console.ReadLine()) != null;)
                foreach (string command in line.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
                    if (!Execute(command)) return 0;
            return 0;
        }

        private static bool Execute(string command)
        {
            // The verb is the first word and the argument is everything after it, trimmed: 'click
            // New game' gives click and 'New game'.
            string verb = command.Split(' ')[0], argument = command.Substring(verb.Length).Trim();
            switch (verb)
            {
                case "wait":
                    // A non-number throws FormatException, which nothing here catches.
                    Engine.Run(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "click":
                    GUI.Click(argument);
                    // The click only waits for the next frame's OnGUI, so one frame of 1/60 s is
                    // run to let the button see it.
                    Engine.Frame();
                    break;
                case "keys":
                    // The held set is replaced, not added to. Each character is one key, so 'keys
                    // wd' holds w and d, and a bare 'keys' releases all of them.
                    Engine.HeldKeys.Clear();
                    foreach (char key in argument) Engine.HeldKeys.Add(key.ToString());
                    break;
                case "show":
                    Show();
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine($"unknown command '{verb}': wait, click, keys, show, quit");
                    break;
            }
            return true;
        }

        /// <summary>Prints what would be drawn: the GUI text, then each visible sprite, text and UI image.</summary>
        private static void Show()
        {
            Console.WriteLine($"--- {Time.time:F2} s");
            Console.Write(GUI.Screen);
            foreach (GameObject go in Engine.AllObjects.Where(go => go.activeInHierarchy))
            {
                string at = ((Vector2)go.transform.position).ToString();
                // Only an enabled renderer that has a sprite is listed.
                if (go.GetComponent<SpriteRenderer>() is { enabled: true, sprite: not null } sprite)
                    Console.WriteLine($"sprite {go.name} at {at}{(sprite.flipX ? " flipped" : "")}");
                if (go.GetComponent<TextMesh>() is { } text)
                    Console.WriteLine($"text \"{text.text}\" at {at}");
                if (go.GetComponent<Image>() != null)
                    Console.WriteLine($"image {go.name} at {at}" + (go.transform is RectTransform rect ? $" size {rect.sizeDelta}" : ""));
            }
        }
    }
}
