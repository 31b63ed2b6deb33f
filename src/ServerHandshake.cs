using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalraLia
{
    /// <summary>
    /// Tells a client whether the server runs this mod and which curtain pieces it has.
    ///
    /// The client pings the server until it answers, and asks for the server's piece list, sent as stable name hashes.
    /// A server that answers the ping but not the list covers only the first-release pieces.
    /// </summary>
    internal static class ServerHandshake
    {
        const string Ping = "DalraLia_Ping";
        const string Pong = "DalraLia_Pong";
        const string Hello = "DalraLia_Hello";
        const string Pieces = "DalraLia_Pieces";

        static ZRoutedRpc _registeredOn;
        static float _nextPing;
        static HashSet<int> _serverPieces;
        static bool _serverAnswered;

        public static Func<IEnumerable<string>> LocalPieces; // the names the server sends when a client asks
        /// <summary>
        /// State only increments, so any change gives UpdateGate a new key.
        /// </summary>
        public static int State { get; private set; } // increments whenever the answer changes; the gate watches it
        public static bool ServerHasMod => IsServer || _serverAnswered;

        static bool IsServer => ZNet.instance && ZNet.instance.IsServer();

        public static bool Allows(string prefab, bool firstRelease)
        {
            if (IsServer) return true;
            // Once the server's list arrives, it alone decides, first-release pieces included. An
            // empty list hides every piece.
            if (_serverPieces != null) return _serverPieces.Contains(prefab.GetStableHashCode());
            return _serverAnswered && firstRelease; // an older server's confirmation covers only the first-release pieces
        }

        public static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || !ZNet.instance)
            {
                // Leaving the session clears the answer, so a new server must confirm again.
                if (_registeredOn != null || _serverAnswered) Reset(); // an answer from an earlier session must not carry over
                _registeredOn = null;
                return;
            }

            // A new ZRoutedRpc instance means a new session: handlers are registered again, the
            // answer is cleared and a ping goes out at once.
            if (_registeredOn != rpc)
            {
                Unregister(rpc); // an earlier copy of this assembly would otherwise shadow the names below
                rpc.Register(Ping, new Action<long>(OnPing));
                rpc.Register(Pong, new Action<long>(OnPong));
                rpc.Register(Hello, new Action<long>(OnHello));
                rpc.Register<ZPackage>(Pieces, new Action<long, ZPackage>(OnPieces));
                _registeredOn = rpc;
                Reset();
                _nextPing = 0f;
            }

            // The server never pings; it only answers.
            if (IsServer) return;
            // Polling stops once the list arrives. Before that, it retries every 5 s, or every 15
            // s after a Pong from a server that does not send the list.
            if (_serverPieces == null && Time.unscaledTime >= _nextPing)
            {
                _nextPing = Time.unscaledTime + (_serverAnswered ? 15f : 5f);
                var server = ZNet.instance.GetServerPeer();
                if (server != null)
                {
                    rpc.InvokeRoutedRPC(server.m_uid, Hello);
                    if (!_serverAnswered) rpc.InvokeRoutedRPC(server.m_uid, Ping);
                }
            }
        }

        public static void Shutdown()
        {
            if (_registeredOn != null) Unregister(_registeredOn);
            _registeredOn = null;
            Reset();
        }

        /// <summary>
        /// State is bumped so the gate re-evaluates after a reset.
        /// </summary>
        static void Reset() { _serverAnswered = false; _serverPieces = null; State++; }

        static void OnPing(long sender)
        {
            if (IsServer) ZRoutedRpc.instance.InvokeRoutedRPC(sender, Pong);
        }

        static void OnHello(long sender)
        {
            // Only the server answers Hello.
            if (!IsServer || LocalPieces == null) return;
            var list = new List<string>(LocalPieces());
            var pkg = new ZPackage();
            pkg.Write(list.Count);
            // The layout is a count, then one int hash per name. OnPieces reads the same layout.
            foreach (var name in list) pkg.Write(name.GetStableHashCode());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Pieces, pkg);
        }

        static void OnPong(long sender)
        {
            // A repeated Pong leaves State alone.
            if (_serverAnswered) return;
            _serverAnswered = true;
            State++;
        }

        static void OnPieces(long sender, ZPackage pkg)
        {
            int n = pkg.ReadInt();
            var set = new HashSet<int>();
            for (int i = 0; i < n; i++) set.Add(pkg.ReadInt());
            _serverPieces = set;
            _serverAnswered = true;
            State++;
        }

        static void Unregister(ZRoutedRpc rpc)
        {
            // The RPC table is keyed by the stable hash of the name. If the field is not found,
            // nothing is removed.
            var dict = AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(rpc) as System.Collections.IDictionary;
            if (dict == null) return;
            foreach (var n in new[] { Ping, Pong, Hello, Pieces }) dict.Remove(n.GetStableHashCode());
        }
    }
}
