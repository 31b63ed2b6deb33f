/*
 * Checks, against real running servers, which curtain pieces a client gets depending on what the
 * server answers in the handshake. Servers starts two dedicated server processes once, one of them
 * with --no-plugin, and waits until each is listening. Clients are then launched against those
 * ports, or sessions are hosted or joined in-process. World.Count reads the pieces from the
 * output. Tests that change the in-process session restore it in finally with
 * World.NewSession(true).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalraLia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Two dedicated servers run by the start as processes: one with the plug-in, one without it.</summary>
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// Each server gets its own free port, fixed for the lifetime of this instance.
        /// </summary>
        public readonly int WithPlugin = World.FreePort(), WithoutPlugin = World.FreePort();
        /// <summary>What the server with the plug-in printed until it listened.</summary>
        public readonly string Started = "";
        readonly Process[] _servers;

        public Servers()
        {
            // Each process runs from its own folder under World.Folder.
            _servers = new[] { World.Start("--server --port " + WithPlugin, Folder("server")), World.Start("--server --no-plugin --port " + WithoutPlugin, Folder("bare")) };
            foreach (var server in _servers)
            {
                string line;
                // An end of stream (null) stands in for the listening line, so the loop stops if a
                // server exits early instead of reading forever; only the first server's lines are
                // collected into Started.
                while (!(line = server.StandardOutput.ReadLine() ?? "Dedicated server listening").StartsWith("Dedicated server listening"))
                    if (server == _servers[0]) Started += line + "\n";
                // Drains the rest of the output in the background, so a full pipe cannot stall the
                // server.
                _ = server.StandardOutput.ReadToEndAsync();
            }
        }

        public static string Folder(string name) => Path.Combine(World.Folder, name);

        public void Dispose()
        {
            // Closes standard input, then gives each server 5000 ms to exit before killing it.
            foreach (var server in _servers) { server.StandardInput.Close(); if (!server.WaitForExit(5000)) server.Kill(); }
        }
    }

    [Collection("Engine")]
    public class HandshakeTests
    {
        /// <summary>
        /// Client commands, one per line: a wait, then the pieces listing that World.Count reads.
        /// </summary>
        const string Wait = "wait 7\npieces";
        readonly Servers _servers;

        public HandshakeTests(Servers servers) { _servers = servers; }

        [Fact]
        public void A_client_gets_all_pieces_from_a_server_with_the_plugin_and_none_from_one_without_it()
        {
            Assert.Equal(36, World.Count(World.Client(_servers.WithPlugin, Wait, Servers.Folder("client"))));
            var bare = World.Client(_servers.WithoutPlugin, Wait, Servers.Folder("client"));
            Assert.Equal(0, World.Count(bare));
            Assert.Contains("Curtains: pieces hidden - the server has not confirmed it runs DalraLia (a server without it deletes placed pieces).", bare);
        }

        [Fact]
        public void AllowOnRemoteServers_turns_all_pieces_on_without_the_server()
        {
            var folder = Servers.Folder("forced");
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // A client-side config with AllowOnRemoteServers = true, in the client's own folder,
            // is enough to get all 36 pieces from the server without the plug-in.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "com.telnotia.curtains.cfg"), "[Safety]\nAllowOnRemoteServers = true\n");
            Assert.Equal(36, World.Count(World.Client(_servers.WithoutPlugin, Wait, folder)));
        }

        [Fact]
        public void A_server_that_answers_only_the_ping_gives_the_15_first_release_pieces()
        {
            int port = World.FreePort();
            World.NewSession(true, port);
            try
            {
                var handlers = World.Handlers();
                // Without the Hello handler the server still answers the ping, so the client falls
                // back to the 15 first-release pieces, all in the five fabrics matched below.
                handlers.Remove("DalraLia_Hello".GetStableHashCode());
                var output = World.Client(port, Wait, Servers.Folder("client"));
                Assert.Equal(15, World.Count(output));
                Assert.Contains("Curtains: 15 of 36 pieces enabled - the server runs an older DalraLia", output);
                Assert.All(output.Split('\n').Where(l => l.StartsWith("renreren_")), l => Assert.Matches("_(black_satin|white_satin|white_sheer|black_over_sheer|voile)_", l));
            }
            finally { World.NewSession(true); }
        }

        [Fact]
        public void Leaving_a_session_clears_the_servers_answer()
        {
            World.Join(_servers.WithPlugin);
            try
            {
                Assert.True(ServerHandshake.Allows("renreren_curtain_red_satin_2x2", false));
                Assert.Equal(36, World.Count(World.Output(() => World.Host.Execute("pieces"))));

                // Destroying the ZNet object ends the session; after 1.1 s of engine time the
                // answer is cleared, Allows refuses even with true, and the player has no build
                // pieces.
                UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
                Engine.Run(1.1f);
                Assert.False(ServerHandshake.ServerHasMod);
                Assert.False(ServerHandshake.Allows("renreren_curtain_black_satin_2x2", true));
                Assert.Empty(World.Player.GetBuildPieces());
            }
            finally { World.NewSession(true); }
        }
    }
}
