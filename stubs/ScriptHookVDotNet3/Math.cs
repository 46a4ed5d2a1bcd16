// Stand-in for the ScriptHookVDotNet v3 GTA.Math vectors: plain vector arithmetic.
using System;

namespace GTA.Math
{
    /// <summary>A 2D vector.</summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => new Vector2();
        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y);
        public Vector2 Normalized => Length() == 0 ? Zero : this / Length();
        public float DistanceTo(Vector2 v) => (v - this).Length();

        /// <summary>Game heading in degrees: 0 is +Y, 90 is -X.</summary>
        public float ToHeading() => Vector3.Heading(X, Y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator *(float s, Vector2 a) => a * s;
        public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public bool Equals(Vector2 v) => X == v.X && Y == v.Y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);
        public override string ToString() => FormattableString.Invariant($"X:{X} Y:{Y}");
    }

    /// <summary>A 3D vector.</summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3();
        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3 Normalized => Length() == 0 ? Zero : this / Length();
        public float DistanceTo(Vector3 v) => (v - this).Length();
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Game heading in degrees: 0 is +Y, 90 is -X.</summary>
        public float ToHeading() => Heading(X, Y);

        /// <summary>
        /// Atan2 returns a value in (-π, π], so before the % 360 the angle lies in (0, 360]. For
        /// example, (0, 1) gives Atan2(0, -1) = π, then 2π, which is 360 degrees, and % 360 turns
        /// that into 0. For such a vector this stub returns 0, where the ScriptHookVDotNet vector,
        /// which has no modulo, returns 360.
        /// </summary>
        internal static float Heading(float x, float y) => (float)((System.Math.Atan2(x, -y) + System.Math.PI) * 180.0 / System.Math.PI) % 360f;

        /// <summary>The unit vector a game heading points along.</summary>
        internal static Vector3 FromHeading(float heading)
        {
            double r = heading * System.Math.PI / 180.0;
            return new Vector3((float)-System.Math.Sin(r), (float)System.Math.Cos(r), 0);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public static explicit operator Vector2(Vector3 v) => new Vector2(v.X, v.Y);
        public bool Equals(Vector3 v) => X == v.X && Y == v.Y && Z == v.Z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
        public override string ToString() => FormattableString.Invariant($"X:{X} Y:{Y} Z:{Z}");
    }
}
