// Stand-in for UnityEngine.Rect: a 2D rectangle given by its position (minimum corner) and size.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        float _x;
        float _y;
        float _width;
        float _height;

        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }
        public Rect(Vector2 position, Vector2 size) { _x = position.x; _y = position.y; _width = size.x; _height = size.y; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _width; set => _width = value; }
        public float height { get => _height; set => _height = value; }

        public Vector2 size
        {
            get => new Vector2(_width, _height);
            set { _width = value.x; _height = value.y; }
        }

        public Vector2 center
        {
            get => new Vector2(_x + _width / 2f, _y + _height / 2f);
            set { _x = value.x - _width / 2f; _y = value.y - _height / 2f; }
        }

        // Setting a side moves it and keeps the opposite side in place.
        public float xMin
        {
            // With a negative width this getter gives x + width and xMax gives x, whereas Unity's
            // xMin always returns x and xMax x + width; so here Contains and the min setters (y
            // likewise) see a flipped rectangle in normalized form.
            get => Mathf.Min(_x, _x + _width);
            set { float old = xMax; _x = value; _width = old - _x; }
        }

        public float yMin
        {
            get => Mathf.Min(_y, _y + _height);
            set { float old = yMax; _y = value; _height = old - _y; }
        }

        public float xMax
        {
            get => Mathf.Max(_x, _x + _width);
            set => _width = value - _x;
        }

        public float yMax
        {
            get => Mathf.Max(_y, _y + _height);
            set => _height = value - _y;
        }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public static bool operator ==(Rect a, Rect b) => a._x == b._x && a._y == b._y && a._width == b._width && a._height == b._height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => this == other;
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => _x.GetHashCode() ^ (_width.GetHashCode() << 2) ^ (_y.GetHashCode() >> 2) ^ (_height.GetHashCode() >> 1);
        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_width:F2}, height:{_height:F2})";
    }
}
