using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DalraLia;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The engine stand-in is global state: every test runs in this one collection, beside the same servers.</summary>
    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<Servers> { }

    /// <summary>One single-player world, started as the start starts it, shared by the tests.</summary>
    static class World
    {
        public static readonly Host Host = new Host();
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dalralia-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "com.telnotia.curtains.cfg");

        static World()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Host.LoadPlugin();
            GameContent.Load();
            Host.StartSession(true, null, 0, true);
            Engine.Run(1.1f);
        }

        public static Player Player => Host.Player;

        /// <summary>BepInEx destroys the plug-in, and loads it again into the running game.</summary>
        public static void Restart()
        {
            UnityEngine.Object.DestroyImmediate(Host.Manager);
            Host.LoadPlugin();
            Engine.Run(1.1f);
        }

        /// <summary>Restarts with one line of the settings file changed, runs the action, then puts the line back.</summary>
        public static void WithSetting(string line, string changed, Action action)
        {
            var text = File.ReadAllText(ConfigPath);
            File.WriteAllText(ConfigPath, text.Replace(line, changed));
            try { Restart(); action(); }
            finally { File.WriteAllText(ConfigPath, text); Restart(); }
        }

        /// <summary>Places the piece in front of the player as the start does, aims at it and runs a frame.</summary>
        public static CurtainControl Place(string prefab)
        {
            Host.Execute("place " + prefab);
            Engine.RunFrame();
            return Player.GetHoverObject().GetComponent<CurtainControl>();
        }

        /// <summary>What the plug-in and the game print while the action runs.</summary>
        public static string Output(Action action)
        {
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(previous); }
            return writer.ToString();
        }

        /// <summary>Leaves the session and starts another, the player staying, and runs frames for a second in it.</summary>
        public static void NewSession(bool server, int port = 0)
        {
            if (ZNet.instance) UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
            Engine.Run(1.1f);
            Host.StartSession(server, "127.0.0.1", port, false);
            Engine.Run(1.1f);
        }

        /// <summary>The routed calls' handlers of this session, keyed by the stable hash of their names.</summary>
        public static System.Collections.IDictionary Handlers()
            => (System.Collections.IDictionary)typeof(ZRoutedRpc).GetField("m_functions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ZRoutedRpc.instance);

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the start as another process in its own folder.</summary>
        public static Process Start(string args, string folder)
        {
            Directory.CreateDirectory(folder);
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" {args}")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        /// <summary>Runs a client of the start with the given commands to its end, while this process keeps running frames.</summary>
        public static string Client(int port, string commands, string folder)
        {
            var client = Start("--connect 127.0.0.1:" + port, folder);
            client.StandardInput.Write(commands + "\nquit\n");
            client.StandardInput.Close();
            var output = client.StandardOutput.ReadToEndAsync();
            RunUntil(() => client.HasExited, 90);
            if (!client.HasExited) client.Kill();
            return output.Result;
        }

        /// <summary>Leaves the session and joins the server, running frames until it has confirmed the plug-in.</summary>
        public static void Join(int port)
        {
            NewSession(false, port);
            RunUntil(() => ServerHandshake.ServerHasMod, 30);
            Engine.Run(1.1f);
        }

        /// <summary>Runs frames in real time, about 30 a second, until done or the timeout.</summary>
        static void RunUntil(Func<bool> done, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds)) { Engine.RunFrame(); Thread.Sleep(33); }
        }

        public static int Count(string output) => int.Parse(output.Split('\n').Single(l => l.EndsWith("Curtains pieces to build")).Split(' ')[0]);
    }
}
