// Shared by the create_ifs_cache_cpp and raytrace_cl_cpp stand-ins: the sphere cache file that
// cache_manager.count_spheres reads, little-endian, with IEEE half floats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class cache_file
{
    // Spheres that one bounding sphere holds.
    const int group_size = 256;

    /// <summary>
    /// Bounding-sphere count B, sphere count N, the big bounding sphere (x, y, z, radius floats), 16
    /// bytes, flags 0 (3 values a sphere), 4 bytes; then B bounding spheres (half floats), the first
    /// sphere index of each, and the N sphere centres (half floats).
    /// </summary>
    public static void write(string file, List<float[]> points)
    {
        int b = (points.Count + group_size - 1) / group_size;
        using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
        {
            writer.Write(b);
            writer.Write(points.Count);
            foreach (float v in bounding_sphere(points, 0, points.Count))
                writer.Write(v);
            writer.Write(new byte[24]);
            for (int i = 0; i < b; i++)
                foreach (float v in bounding_sphere(points, i * group_size, Math.Min(points.Count, (i + 1) * group_size)))
                    writer.Write(to_half(v));
            for (int i = 0; i < b; i++)
                writer.Write(i * group_size);
            foreach (float[] p in points)
                for (int k = 0; k < 3; k++)
                    writer.Write(to_half(p[k]));
        }
    }

    /// <summary>
    /// The sphere centres of a cache file.
    /// </summary>
    public static List<float[]> read(string file)
    {
        List<float[]> points = new List<float[]>();
        using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
        {
            int b = reader.ReadInt32();
            int n = reader.ReadInt32();
            reader.BaseStream.Seek(48 + b * 12, SeekOrigin.Begin);
            for (int i = 0; i < n; i++)
                points.Add(new float[] { from_half(reader.ReadUInt16()), from_half(reader.ReadUInt16()), from_half(reader.ReadUInt16()) });
        }
        return points;
    }

    // The centre of the bounds of points from..to-1 and the largest distance from it.
    static float[] bounding_sphere(List<float[]> points, int from, int to)
    {
        float[] sphere = new float[4];
        if (from == to)
            return sphere;
        List<float[]> range = points.GetRange(from, to - from);
        for (int k = 0; k < 3; k++)
            sphere[k] = (range.Min(p => p[k]) + range.Max(p => p[k])) / 2;
        foreach (float[] p in range)
            sphere[3] = (float)Math.Max(sphere[3], Math.Sqrt(Math.Pow(p[0] - sphere[0], 2) + Math.Pow(p[1] - sphere[1], 2) + Math.Pow(p[2] - sphere[2], 2)));
        return sphere;
    }

    // Half precision, cut off: a value past its range becomes infinity.
    static ushort to_half(float f)
    {
        uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);
        uint sign = (bits >> 16) & 0x8000;
        int exponent = (int)((bits >> 23) & 0xff) - 127 + 15;
        uint mantissa = bits & 0x7fffff;
        if (((bits >> 23) & 0xff) == 0xff)
            return (ushort)(sign | 0x7c00 | (mantissa != 0 ? 0x200u : 0));
        if (exponent >= 31)
            return (ushort)(sign | 0x7c00);
        if (exponent <= 0)
            return (ushort)(exponent < -10 ? sign : sign | ((mantissa | 0x800000) >> (14 - exponent)));
        return (ushort)(sign | ((uint)exponent << 10) | (mantissa >> 13));
    }

    static float from_half(ushort h)
    {
        float sign = (h & 0x8000) != 0 ? -1 : 1;
        int exponent = (h >> 10) & 0x1f;
        int mantissa = h & 0x3ff;
        if (exponent == 0)
            return sign * mantissa * (float)Math.Pow(2, -24);
        if (exponent == 31)
            return mantissa == 0 ? sign * float.PositiveInfinity : float.NaN;
        return sign * (1 + mantissa / 1024f) * (float)Math.Pow(2, exponent - 15);
    }
}
