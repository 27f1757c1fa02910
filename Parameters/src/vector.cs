namespace Parameters
{
    /// <summary>
    /// A point or direction; zero when not set.
    /// </summary>
    public struct Vector3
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
    }

    /// <summary>
    /// Four floats, zero by default, filled by paramreader.get_vec4.
    /// </summary>
    public class Vector4
    {
        public float[] _v = new float[4];
    }
}
