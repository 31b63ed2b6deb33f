// The start: loads the plug-in as the game and BepInEx do, as single player, dedicated server or client, then runs frames
// and takes the player's commands from standard input. It does the host's part and no more.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using DalraLia;
using UnityEngine;

namespace Example
{
    public sealed class Host
    {
        public GameObject Manager { get; private set; }
        public Player Player { get; private set; }
        /// <summary>
        /// Set only by the wait command. While Time.time is below it, Main keeps running frames but
        /// takes no commands; it starts at 0, so commands run at once.
        /// </summary>
        float _waitUntil;

        /// <summary>BepInEx loads the plug-in: a manager object, and the plug-in's [BepInPlugin] class on it.</summary>
        public void LoadPlugin()
        {
            Manager = new GameObject("BepInEx_Manager");
            // Takes the first type in the plug-in's assembly that derives from BaseUnityPlugin and
            // carries [BepInPlugin], and First throws if there is none. AddComponent runs the
            // component's Awake at once, and Main calls this before GameContent.Load, so the
            // plug-in exists when the object database comes up.
            var type = typeof(CurtainsPlugin).Assembly.GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            Manager.AddComponent(type);
        }

        /// <summary>The session starts as server (listening when a port is given) or as a client, then the player spawns.</summary>
        public void StartSession(bool server, string host, int port, bool player)
        {
            ZNet.StartSession(server, host, port);
            if (!player) return;
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            var go = new GameObject("Player");
            // Added before Player because Character.Awake, which runs inside AddComponent, looks
            // up the CapsuleCollider.
            go.AddComponent<CapsuleCollider>();
            Player = go.AddComponent<Player>();
            // Fills the build list from the hammer's table, so GameContent.Load must already have
            // made the object database.
            Player.SetLocalPlayer();
        }

        public static int Main(string[] args)
        {
            bool server = args.Contains("--server"), plugin = !args.Contains("--no-plugin");
            string connect = Arg(args, "--connect");
            int port = int.Parse(Arg(args, "--port") ?? connect?.Split(':')[1] ?? "0", CultureInfo.InvariantCulture);
            if (server) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;

            var host = new Host();
            if (plugin) host.LoadPlugin();
            GameContent.Load();
            // Without --connect the process is the server, and with port 0 no listener opens,
            // which is single player. A dedicated server spawns no player.
            host.StartSession(server || connect == null, connect?.Split(':')[0], port, !server);
            Print(server ? $"Dedicated server listening on 127.0.0.1:{port}" : connect != null ? $"Joined {connect}" : "Single player");

            var input = new BlockingCollection<string>();
            // Console.ReadLine blocks, so a background thread fills the queue while frames keep
            // running. CompleteAdding at end of input lets the loop finish, and IsBackground lets
            // the process exit while the thread still waits.
            new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) input.Add(line); input.CompleteAdding(); }) { IsBackground = true }.Start();
            const float frame = 1f / 30f;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (long n = 0; ; n++)
            {
                // Lines are taken only once the current wait has run out; a wait command raises
                // _waitUntil, so the lines after it stay queued until then.
                while (Time.time >= host._waitUntil && input.TryTake(out var line))
                    if (!host.Execute(line)) return 0;
                // Ends once input has closed and the last wait has run out, so a trailing wait
                // still gets its frames.
                if (input.IsCompleted && Time.time >= host._waitUntil) return 0;
                Engine.RunFrame(frame);
                // Paces the loop against the start time, not per frame: n = 3 gives a target of
                // 100 ms, so at 80 ms elapsed it sleeps 20 ms; when behind it skips the sleep, so
                // later frames catch up.
                int sleep = (int)(n * frame * 1000 - clock.ElapsedMilliseconds);
                if (sleep > 0) Thread.Sleep(sleep);
            }
        }

        static string Arg(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            // The word after the flag, or null when the flag is absent or is the last argument.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        static void Print(string text)
        {
            System.Console.WriteLine(text);
            System.Console.Out.Flush();
        }

        /// <summary>Runs one of the player's commands; false on quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            if (words[0] == "quit") return false;
            // quit and wait are handled before the player check, so they also work on a dedicated
            // server; for example, wait 1.5 holds the following commands for 1.5 game seconds.
            if (words[0] == "wait") { _waitUntil = Time.time + float.Parse(words[1], CultureInfo.InvariantCulture); return true; }
            if (!Player) { Print("No player here."); return true; }
            var hover = Player.GetHoverObject();
            switch (words[0])
            {
                case "pieces":
                    var pieces = Buildable();
                    foreach (var p in pieces) Print($"{p.gameObject.name}  {p.m_name}");
                    Print($"{pieces.Length} Curtains pieces to build");
                    break;
                case "place":
                    var piece = words.Length > 1 ? Buildable().FirstOrDefault(p => p.gameObject.name == words[1]) : null;
                    if (!piece) { Print("Can't build " + (words.Length > 1 ? words[1] : "nothing") + " here."); break; }
                    // Spawns a copy 2 m along world +Z from the player and makes it the hover
                    // target, so hover, use and look act on it next.
                    var placed = UnityEngine.Object.Instantiate(piece.gameObject, Player.transform.position + Vector3.forward * 2f, Quaternion.identity);
                    Player.SetHoverObject(placed);
                    Print("Placed " + placed.name);
                    break;
                case "hover":
                    var hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
                    Print(hoverable == null ? "Nothing to aim at." : Localization.instance.Localize(hoverable.GetHoverText()));
                    break;
                case "use":
                    var interactable = hover ? hover.GetComponentInParent<Interactable>() : null;
                    Print(interactable == null ? "Nothing to use." : "Used: " + interactable.Interact(Player, false, false));
                    break;
                case "key":
                    var key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true);
                    // Runs one extra frame with the key held, plus LeftShift when shift is among
                    // the words; the key name is matched case-insensitively, as in "key e shift".
                    Engine.RunFrame(1f / 30f, words.Contains("shift") ? new[] { key, KeyCode.LeftShift } : new[] { key });
                    break;
                case "chat":
                    Chat.instance.m_focused = !Chat.instance.m_focused;
                    Print(Chat.instance.m_focused ? "Chat open" : "Chat closed");
                    break;
                case "look":
                    if (hover) Look(hover.transform, "");
                    else Print("Nothing to aim at.");
                    break;
                default:
                    Print("Commands: pieces, place <prefab>, hover, use, key <KeyCode> [shift], chat, look, wait <seconds>, quit");
                    break;
            }
            return true;
        }

        /// <summary>The Curtains pieces the player can build now, as the hammer shows them.</summary>
        static Piece[] Buildable()
        {
            // Keeps only the build pieces that the hammer's table files under the Curtains
            // category; with no hammer table the result is empty.
            var hammer = Jotunn.Managers.PieceManager.Instance.GetPieceTable("Hammer");
            return Player.m_localPlayer.GetBuildPieces()
                .Where(p => hammer != null && hammer.m_categories.TryGetValue(p.gameObject, out var c) && c == "Curtains").ToArray();
        }

        static void Look(Transform t, string indent)
        {
            var line = new StringBuilder($"{indent}{t.name} active={t.gameObject.activeInHierarchy} pos={t.localPosition} scale={t.localScale}");
            var cloth = t.GetComponent<CurtainCloth>();
            var mesh = cloth ? t.GetComponent<SkinnedMeshRenderer>()?.sharedMesh : null;
            if (cloth) line.Append($" simulating={cloth.Simulating}");
            if (mesh)
            {
                var vertices = mesh.vertices;
                // The bounds start at the first vertex with zero size and grow to hold each
                // vertex; for example, (0,0,0) and (1,2,0) give min (0,0,0) and max (1,2,0).
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                line.Append($" vertices={b.min}..{b.max}");
            }
            Print(line.ToString());
            foreach (Transform child in t) Look(child, indent + "  ");
        }
    }
}
