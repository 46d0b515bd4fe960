// The start of the game stand-in: makes the game folder, loads the plugins as the mod loader
// does, builds the scene for host, dedicated server or client, and runs the frame loop (about 60
// frames a second), reading one standard-input line a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    public static class Program
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double waitUntil, lagUntil;
        private static int lagMilliseconds;
        private static bool quit;

        private static double Now => clock.Elapsed.TotalSeconds;

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var plugins = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i].TrimStart('-');
                if (name == "cloud") options[name] = "true";
                else if (i + 1 >= args.Length) { Console.Error.WriteLine("Missing value for " + args[i]); return 2; }
                else if (name == "plugin") plugins.Add(args[++i]);
                else options[name] = args[++i];
            }
            string Option(string key, string fallback) => options.TryGetValue(key, out string value) ? value : fallback;
            if (!options.ContainsKey("game")) { Console.Error.WriteLine("Usage: --game DIR --plugin DLL [--mode host|server|client] ..."); return 2; }
            string mode = Option("mode", "host");
            BepInEx.Paths.GameRootPath = Path.GetFullPath(options["game"]);
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            Directory.CreateDirectory(Path.Combine(BepInEx.Paths.GameRootPath, "worlds_local"));
            Directory.CreateDirectory(Path.Combine(BepInEx.Paths.GameRootPath, "cloud"));
            string adminList = Path.Combine(BepInEx.Paths.GameRootPath, "adminlist.txt");
            if (!File.Exists(adminList)) File.WriteAllText(adminList, "");
            Logger.Listeners.Add(new DiskLogListener(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log")));
            // The file browser stand-in (xdg-open) beside the program opens folders for this process.
            Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Application.isBatchMode = mode == "server";
            UserInfo.LocalName = Option("player", "Player");
            UserInfo.LocalId = Option("user", "local-user");

            BepInEx.Bootstrap.Chainloader.Load(plugins);
            BuildScene(mode, Option("world", mode == "server" ? "Dedicated" : "World"), options.ContainsKey("cloud"),
                Option("port", null), Option("connect", null), adminList);

            // The loading frame: plugins and game objects get Start before any input arrives.
            Engine.Frame();
            var lines = new BlockingCollection<string>();
            new Thread(() => { for (string line; (line = Console.In.ReadLine()) != null;) lines.Add(line); }) { IsBackground = true }.Start();
            while (!quit)
            {
                double start = Now;
                if (start >= waitUntil && lines.TryTake(out string line)) Handle(line.Trim());
                if (quit) break;
                Engine.Frame();
                int frame = start < lagUntil ? lagMilliseconds : 16;
                int left = frame - (int)((Now - start) * 1000);
                if (left > 0) Thread.Sleep(left);
            }
            return 0;
        }

        private static void BuildScene(string mode, string worldName, bool cloud, string port, string connect, string adminList)
        {
            ZRoutedRpc.instance = new ZRoutedRpc(mode != "client");
            ZDOMan.instance = new ZDOMan(ZNet.GetUID());
            var main = new GameObject("_GameMain");
            var net = main.AddComponent<ZNet>();
            main.AddComponent<Game>();
            net.server = mode != "client";
            net.dedicated = mode == "server";
            net.admins.UnionWith(File.ReadAllLines(adminList).Select(l => l.Trim()).Where(l => l.Length > 0));
            if (net.server) net.world = World.Load(worldName, cloud ? FileHelpers.FileSource.Cloud : FileHelpers.FileSource.Local);
            if (port != null) net.Listen(int.Parse(port));
            if (mode == "client") net.Connect(connect ?? throw new ArgumentException("A client needs --connect 127.0.0.1:PORT."));
            new GameObject("Console").AddComponent<Terminal>();
            if (Application.isBatchMode) return;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
            Menu.Create(canvas.transform, () => quit = true);
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>();
            var input = new GameObject("TextInput").AddComponent<TextInput>();
            input.m_panel = new GameObject("Panel");
            input.m_panel.transform.SetParent(input.transform, false);
            input.m_panel.SetActive(false);
            var player = new GameObject("Player").AddComponent<Player>();
            player.playerName = UserInfo.LocalName;
            player.transform.position = new Vector3(12, 30, -7);
            player.m_zdo = ZDOMan.instance.CreateNewZDO(player.transform.position);
        }

        private static void Handle(string line)
        {
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "": return;
                case "/say": Say(Talker.Type.Normal, rest); return;
                case "/shout": Say(Talker.Type.Shout, rest); return;
                case "/key": Engine.Pressed.Add(Enum.TryParse(rest, true, out KeyCode key) ? key.ToString() : rest); return;
                case "/click": Click(rest); return;
                case "/screen": Screen(); return;
                case "/wait": waitUntil = Now + double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture); return;
                case "/lag":
                    string[] lag = rest.Split(' ');
                    lagMilliseconds = int.Parse(lag[0]);
                    lagUntil = Now + double.Parse(lag[1], System.Globalization.CultureInfo.InvariantCulture);
                    return;
                case "/focus": Engine.Focus(rest == "on"); return;
                case "/save":
                    if (ZNet.instance && ZNet.instance.IsServer()) ZNet.instance.Save(false, false, false);
                    else Console.WriteLine("[console] Only the server saves the world.");
                    return;
                case "/log":
                    string[] parts = rest.Split(' ', 3);
                    Logger.CreateLogSource(parts[1]).Log(Enum.Parse<LogLevel>(parts[0], true), parts.Length > 2 ? parts[2] : "");
                    return;
                case "/quit":
                    if (Game.instance) Game.instance.shuttingDown = true;
                    Engine.Quit();
                    quit = true;
                    return;
                default:
                    if (Terminal.instance) Terminal.instance.TryRunCommand(line);
                    return;
            }
        }

        private static void Say(Talker.Type type, string text)
        {
            if (Chat.instance) Chat.instance.SendText(type, text);
            else Console.WriteLine("[console] There is no chat window here.");
        }

        private static string Label(Component control) =>
            string.Join(" ", control.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled).Select(t => t.text)).Trim();

        private static bool Usable(Selectable control) => control.isActiveAndEnabled && control.IsInteractable();

        /// <summary>Clicks the popup button, or the shown, usable button or toggle, whose text is the label.</summary>
        private static void Click(string label)
        {
            PopupBase popup = UnifiedPopup.Current;
            if (popup != null)
            {
                var choice = popup.Buttons.FirstOrDefault(b => b.Label == label);
                if (choice.Click != null) choice.Click();
                else Console.WriteLine("[screen] The popup has no button " + label);
                return;
            }
            Selectable target = Engine.Roots().SelectMany(r => r.GetComponentsInChildren<Selectable>())
                .FirstOrDefault(s => (s is Button || s is Toggle) && Usable(s) && Label(s) == label);
            if (target) target.Press();
            else Console.WriteLine("[screen] Nothing to click: " + label);
        }

        /// <summary>Prints what a person sees: texts, toggles and buttons of shown windows, a popup, and the chat window.</summary>
        private static void Screen()
        {
            Console.WriteLine("[screen] ----");
            foreach (GameObject root in Engine.Roots()) Show(root.transform);
            PopupBase popup = UnifiedPopup.Current;
            if (popup != null)
            {
                Console.WriteLine("[screen] Popup: " + popup.header);
                foreach (string part in popup.text.Split('\n')) Console.WriteLine("[screen]   " + part);
                Console.WriteLine("[screen]   " + string.Join(" ", popup.Buttons.Select(b => "<" + b.Label + ">")));
            }
            if (Chat.instance)
                foreach (string chat in Chat.instance.Lines.SelectMany(l => l.Split('\n')).TakeLast(12)) Console.WriteLine("[screen] Chat: " + chat);
            Console.WriteLine("[screen] ----");
        }

        private static void Show(Transform item)
        {
            if (!item.gameObject.activeInHierarchy) return;
            if (item.GetComponent<Toggle>() is Toggle toggle && toggle.enabled)
            {
                Console.WriteLine("[screen] [" + (toggle.isOn ? "x" : " ") + "] " + Label(toggle) + (Usable(toggle) ? "" : " (disabled)"));
                return;
            }
            if (item.GetComponent<Button>() is Button button && button.enabled)
            {
                Console.WriteLine("[screen] <" + Label(button) + ">" + (Usable(button) ? "" : " (disabled)"));
                return;
            }
            if (item.GetComponent<TMP_Text>() is TMP_Text text && text.enabled && !string.IsNullOrEmpty(text.text))
                foreach (string part in text.text.Split('\n')) Console.WriteLine("[screen] " + part);
            for (int i = 0; i < item.childCount; i++) Show(item.GetChild(i));
        }
    }
}
