// Stand-in for Unity's math types (Vector3, Quaternion, Matrix4x4, Bounds, Mathf): not Unity's code, only the
// members that the plugin calls and the transform hierarchy needs.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }

        internal static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        internal static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        /// <summary>Degrees, applied about z, then x, then y, as in Unity.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        /// <summary>The shortest rotation between two directions that are not opposite.</summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = Normalized(fromDirection);
            Vector3 b = Normalized(toDirection);
            // For opposite directions s is 0 and the division gives infinities or NaN, unlike
            // Unity, which returns a half turn about a perpendicular axis.
            float s = Mathf.Sqrt((1f + a.x * b.x + a.y * b.y + a.z * b.z) * 2f);
            return new Quaternion((a.y * b.z - a.z * b.y) / s, (a.z * b.x - a.x * b.z) / s, (a.x * b.y - a.y * b.x) / s, s * 0.5f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f;
            float sin = Mathf.Sin(half);
            return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, Mathf.Cos(half));
        }

        private static Vector3 Normalized(Vector3 v)
        {
            // A zero vector divides by zero and gives NaN or infinities, unlike Unity's normalize,
            // which returns the zero vector for very short vectors.
            return v * (1f / Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z));
        }
    }

    /// <summary>Row-major; a matrix is never changed once made.</summary>
    public struct Matrix4x4
    {
        /// <summary>
        /// In default(Matrix4x4) this array is null, so multiplying it throws a
        /// NullReferenceException, unlike Unity, whose default matrix holds sixteen zeros.
        /// </summary>
        private readonly float[] m;

        private Matrix4x4(float[] values)
        {
            m = values;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] result = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    for (int k = 0; k < 4; k++) { result[row * 4 + column] += a.m[row * 4 + k] * b.m[k * 4 + column]; }
                }
            }
            return new Matrix4x4(result);
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m[0] * point.x + m[1] * point.y + m[2] * point.z + m[3],
                m[4] * point.x + m[5] * point.y + m[6] * point.z + m[7],
                m[8] * point.x + m[9] * point.y + m[10] * point.z + m[11]);
        }

        /// <summary>Translation, then rotation, then scale, from a transform's local values.</summary>
        internal static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            float[,] r = Rotation(rotation);
            float[] s = { scale.x, scale.y, scale.z };
            float[] p = { position.x, position.y, position.z };
            float[] values = new float[16];
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++) { values[row * 4 + column] = r[row, column] * s[column]; }
                values[row * 4 + 3] = p[row];
            }
            values[15] = 1f;
            return new Matrix4x4(values);
        }

        /// <summary>The inverse of TRS: the transposed rotation, divided by the scale, after the translation.</summary>
        internal static Matrix4x4 InverseTRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            float[,] r = Rotation(rotation);
            float[] s = { scale.x, scale.y, scale.z };
            float[] p = { position.x, position.y, position.z };
            float[] values = new float[16];
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    values[row * 4 + column] = r[column, row] / s[row];
                    values[row * 4 + 3] -= r[column, row] * p[column] / s[row];
                }
            }
            values[15] = 1f;
            return new Matrix4x4(values);
        }

        private static float[,] Rotation(Quaternion q)
        {
            return new float[,]
            {
                { 1f - 2f * (q.y * q.y + q.z * q.z), 2f * (q.x * q.y - q.w * q.z), 2f * (q.x * q.z + q.w * q.y) },
                { 2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z), 2f * (q.y * q.z - q.w * q.x) },
                { 2f * (q.x * q.z - q.w * q.y), 2f * (q.y * q.z + q.w * q.x), 1f - 2f * (q.x * q.x + q.y * q.y) }
            };
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size { get { return extents * 2f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point);
            Vector3 high = Vector3.Max(max, point);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Abs(float f) { return Math.Abs(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }
    }
}
