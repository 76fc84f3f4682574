// Stand-in for UnityEngine.Color32: an RGBA colour of bytes, convertible to and from Color.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        // Each channel is clamped to [0, 1], scaled to 255 and rounded.
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        static byte ToByte(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }
}
