/*
 * Measures how long the curtain code takes. Begin and End bracket each timed section, adding to a
 * running total and to the current frame's sum so the worst frame can be tracked. Tick is called
 * from outside with a log. It counts frames and game frame time, and every 10 s of unscaled time
 * it logs averages together with curtain and simulating-vertex counts, then resets.
 */
using BepInEx.Logging;
using System;
using System.Diagnostics;
using UnityEngine;

namespace DalraLia
{
    /// <summary>
    /// How expensive the cloth curtains actually are (<c>CurtainPerf.Enabled</c>): a periodic
    /// log line with our total cost per frame and each layer's simulated count.
    /// </summary>
    static class CurtainPerf
    {
        static readonly Stopwatch Watch = new Stopwatch();
        static double _ticks;
        static int _frames;
        static float _frameTime;
        static float _nextReport;
        static double _worstFrameMs;
        static double _thisFrameTicks;
        static int _lastFrame = -1;

        public static bool Enabled = true;

        public static long Begin()
        {
            // A zero start marks a disabled Begin, so End ignores it even if Enabled changes in
            // between.
            if (!Enabled) return 0L;
            return Stopwatch.GetTimestamp();
        }

        public static void End(long start)
        {
            if (!Enabled || start == 0L) return;
            long elapsed = Stopwatch.GetTimestamp() - start;
            _ticks += elapsed;
            // The per-frame sum restarts on the first End of a new frame, so the worst value
            // covers every curtain's sections within one frame.
            if (Time.frameCount != _lastFrame)
            {
                _lastFrame = Time.frameCount;
                _thisFrameTicks = 0d;
            }
            _thisFrameTicks += elapsed;
            double frameMs = _thisFrameTicks * 1000d / Stopwatch.Frequency;
            if (frameMs > _worstFrameMs) _worstFrameMs = frameMs;
        }

        public static void Tick(ManualLogSource log)
        {
            if (!Enabled) return;
            _frames++;
            _frameTime += Time.unscaledDeltaTime;
            // _nextReport starts at 0, so the first Tick reports after a single frame.
            if (Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 10f;

            if (_frames > 0)
            {
                CurtainCloth[] layers = UnityEngine.Object.FindObjectsByType<CurtainCloth>(FindObjectsSortMode.None);
                int simulating = 0;
                int verts = 0;
                foreach (CurtainCloth layer in layers)
                {
                    if (layer.Simulating)
                    {
                        simulating++;
                        verts += layer.VertexCount;
                    }
                }
                // The averages divide by the number of Tick calls, so they are per frame only when
                // Tick runs once per frame.
                double avgMs = _ticks * 1000d / Stopwatch.Frequency / _frames;
                float frameMs = _frameTime / _frames * 1000f;
                if (layers.Length != 0 || avgMs > 0.01)
                {
                    log.LogInfo(string.Format(
                        "Curtains perf (10 s): our code {0:0.000} ms/frame avg, {1:0.00} ms worst | {2} cloth layers, {3} simulating ({4} cloth verts) | game frame {5:0.0} ms ({6:0} fps)",
                        avgMs, _worstFrameMs, layers.Length, simulating, verts, frameMs, 1000f / Mathf.Max(0.01f, frameMs)));
                }
            }

            _ticks = 0d;
            _frames = 0;
            _frameTime = 0f;
            _worstFrameMs = 0d;
        }
    }
}
