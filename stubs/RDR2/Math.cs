// Stand-in for the game host's math types (not the real API).
using System;

namespace RDR2.Math
{
    public struct Vector3
    {
        private static readonly Random random = new Random();

        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        internal float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3 Normalized
        {
            get
            {
                float length = Length();
                return length == 0f ? Zero : this * (1f / length);
            }
        }

        public float DistanceTo(Vector3 other) => (this + other * -1f).Length();

        /// <summary>A random point on the ground plane within radius of this one.</summary>
        public Vector3 Around(float radius)
        {
            double angle = random.NextDouble() * 2 * System.Math.PI;
            // The distance is drawn from 0 to radius here, while the host library's Around puts
            // the point at exactly that distance in a random direction.
            double distance = random.NextDouble() * radius;
            return this + new Vector3((float)(System.Math.Cos(angle) * distance), (float)(System.Math.Sin(angle) * distance), 0f);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);

        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector3 v && v == this;

        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
    }
}
