// Stand-in for the maker's procedural library (RenrerenCosmos.Procedural), which no registry serves: only the members the plug-in calls.
using System;
using System.Globalization;

namespace RenrerenCosmos.Procedural
{
    /// <summary>
    /// Linear RGBA colour. Channels are not clamped until an Image is converted to bytes.
    /// </summary>
    public struct Col
    {
        public float R, G, B, A;

        public Col(float r, float g, float b) : this(r, g, b, 1f) { }

        public Col(float r, float g, float b, float a)
        {
            R = r; G = g; B = b; A = a;
        }

        /// <summary>"RRGGBB", with or without a leading '#'; alpha 1.</summary>
        public static Col Hex(string hex) => Hex(hex, 1f);

        public static Col Hex(string hex, float a)
        {
            int v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Col(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, a);
        }

        /// <summary>Unclamped linear blend of all four channels.</summary>
        public static Col Lerp(Col a, Col b, float t)
            => new Col(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);

        public Col WithA(float a) => new Col(R, G, B, a);

        /// <summary>Rec. 601 luma of the RGB channels.</summary>
        public float Luma => 0.299f * R + 0.587f * G + 0.114f * B;

        // Both operators act on all four channels; callers reset alpha where it matters.
        public static Col operator *(Col c, float k) => new Col(c.R * k, c.G * k, c.B * k, c.A * k);
        public static Col operator +(Col a, Col b) => new Col(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
    }

    /// <summary>An 8-bit RGBA pixel, laid out as Unity's Color32.</summary>
    public struct Rgba
    {
        public byte R, G, B, A;
    }

    /// <summary>
    /// A W by H float image; [i, j] with j = 0 the bottom row. Rows may be written in parallel.
    /// </summary>
    public sealed class Image
    {
        readonly Col[] _px;

        public int W { get; }
        public int H { get; }

        public Image(int w, int h)
        {
            W = w; H = h;
            _px = new Col[w * h];
        }

        public Col this[int x, int y]
        {
            set => _px[y * W + x] = value;
        }

        /// <summary>Bytes in SetPixels32 order: index j * W + i, bottom row first.</summary>
        public Rgba[] ToRgba()
        {
            var o = new Rgba[_px.Length];
            for (int k = 0; k < _px.Length; k++)
            {
                Col c = _px[k];
                o[k] = new Rgba { R = Byte(c.R), G = Byte(c.G), B = Byte(c.B), A = Byte(c.A) };
            }
            return o;
        }

        static byte Byte(float v) => (byte)Math.Round(M.Clamp01(v) * 255f);
    }

    public struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        /// <summary>Unit length copy; the zero vector stays zero.</summary>
        public V3 Normalized
        {
            get
            {
                float l = M.Sqrt(X * X + Y * Y + Z * Z);
                return l > 0f ? new V3(X / l, Y / l, Z / l) : this;
            }
        }

        public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    /// <summary>Float maths.</summary>
    public static class M
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Cos(float x) => (float)Math.Cos(x);
        public static float Pow(float x, float p) => (float)Math.Pow(x, p);
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
        public static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

        /// <summary>
        /// Smoothstep from e0 to e1. With e0 greater than e1 it falls from 1 to 0 as x rises.
        /// </summary>
        public static float Smooth(float e0, float e1, float x)
        {
            if (e0 == e1) return x < e0 ? 0f : 1f;
            float t = Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }
    }

    /// <summary>Seeded gradient noise; the same arguments give the same value in every process.</summary>
    public static class Noise
    {
        /// <summary>
        /// Fractal sum of Perlin-style gradient noise, normalised by the total amplitude and mapped
        /// to roughly 0..1 (0.5 on average).
        /// </summary>
        public static float Fbm(V3 p, int seed, int octaves, float lacunarity, float gain)
        {
            float sum = 0f, amp = 1f, norm = 0f, f = 1f;
            for (int o = 0; o < octaves; o++)
            {
                sum += amp * Perlin(p.X * f, p.Y * f, p.Z * f, seed + o * 1013);
                norm += amp;
                amp *= gain;
                f *= lacunarity;
            }
            return norm > 0f ? 0.5f + 0.5f * sum / norm : 0.5f;
        }

        // Classic 3-D gradient noise in about [-1, 1]: quintic fade between the dot products of
        // hashed lattice gradients with the offsets to the eight cell corners.
        static float Perlin(float x, float y, float z, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y), z0 = (int)Math.Floor(z);
            float fx = x - x0, fy = y - y0, fz = z - z0;
            float u = Fade(fx), v = Fade(fy), w = Fade(fz);
            float x00 = M.Lerp(Grad(x0, y0, z0, seed, fx, fy, fz), Grad(x0 + 1, y0, z0, seed, fx - 1, fy, fz), u);
            float x10 = M.Lerp(Grad(x0, y0 + 1, z0, seed, fx, fy - 1, fz), Grad(x0 + 1, y0 + 1, z0, seed, fx - 1, fy - 1, fz), u);
            float x01 = M.Lerp(Grad(x0, y0, z0 + 1, seed, fx, fy, fz - 1), Grad(x0 + 1, y0, z0 + 1, seed, fx - 1, fy, fz - 1), u);
            float x11 = M.Lerp(Grad(x0, y0 + 1, z0 + 1, seed, fx, fy - 1, fz - 1), Grad(x0 + 1, y0 + 1, z0 + 1, seed, fx - 1, fy - 1, fz - 1), u);
            return M.Lerp(M.Lerp(x00, x10, v), M.Lerp(x01, x11, v), w);
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        // The twelve cube-edge gradients, one picked per corner by an integer hash of corner and seed.
        static readonly sbyte[] Gx = { 1, -1, 1, -1, 1, -1, 1, -1, 0, 0, 0, 0 };
        static readonly sbyte[] Gy = { 1, 1, -1, -1, 0, 0, 0, 0, 1, -1, 1, -1 };
        static readonly sbyte[] Gz = { 0, 0, 0, 0, 1, 1, -1, -1, 1, 1, -1, -1 };

        static float Grad(int ix, int iy, int iz, int seed, float dx, float dy, float dz)
        {
            int g = (int)(Hash(ix, iy, iz, seed) % 12u);
            return Gx[g] * dx + Gy[g] * dy + Gz[g] * dz;
        }

        static uint Hash(int x, int y, int z, int seed)
        {
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B1u;
                h ^= (uint)x * 0x85EBCA77u; h = (h << 13) | (h >> 19);
                h ^= (uint)y * 0xC2B2AE3Du; h = (h << 13) | (h >> 19);
                h ^= (uint)z * 0x27D4EB2Fu;
                h ^= h >> 16; h *= 0x7FEB352Du;
                h ^= h >> 15; h *= 0x846CA68Bu;
                h ^= h >> 16;
                return h;
            }
        }
    }
}
