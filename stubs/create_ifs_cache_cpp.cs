// Stand-in for create_ifs_cache_cpp, the helper that builds the sphere caches (see README):
//   bankv3 IFS CACHE SCENE ITERATIONS SPLIT SPLIT_COUNT ANIM SEED   the chaos game of an IFS file
//   xyz XYZ CACHE SCENE SPLIT SPLIT_COUNT                           every SPLIT_COUNT-th point from SPLIT
//   escape CACHE SCENE SPLIT SPLIT_COUNT ANIM                       the Mandelbrot set in the z = 0 plane
//   split CACHE C                                                   the first (C 0) or second half to CACHE + C
// An IFS file has one affine map a line: the 3x3 matrix row by row, then the translation; an XYZ
// file one point "x y z" a line; text after // is ignored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

static class create_ifs_cache_cpp
{
    static int Main(string[] args)
    {
        try
        {
            string cache = args[0] == "escape" || args[0] == "split" ? args[1] : args[2];
            List<float[]> points;
            if (args[0] == "bankv3")
                points = chaos_game(numbers(args[1]), long.Parse(args[4]), int.Parse(args[8]));
            else if (args[0] == "xyz")
            {
                int split = int.Parse(args[4]), split_count = int.Parse(args[5]);
                points = numbers(args[1]).Where((p, i) => i % split_count == split).ToList();
            }
            else if (args[0] == "escape")
                points = mandelbrot(int.Parse(args[3]), int.Parse(args[4]));
            else if (args[0] == "split")
            {
                List<float[]> all = cache_file.read(cache);
                points = args[2] == "0" ? all.Take(all.Count / 2).ToList() : all.Skip(all.Count / 2).ToList();
                cache += args[2];
            }
            else
                throw new Exception("unknown command " + args[0]);

            cache_file.write(cache, points);
            Console.WriteLine(args[0] + ": " + points.Count.ToString() + " spheres written to " + Path.GetFileName(cache));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("create_ifs_cache_cpp " + string.Join(" ", args) + ": " + e.Message);
            return 1;
        }
    }

    // The numbers of each line that holds any.
    static List<float[]> numbers(string file)
    {
        List<float[]> lines = new List<float[]>();
        foreach (string line in File.ReadAllLines(file))
        {
            string[] words = line.Split(new string[] { "//" }, StringSplitOptions.None)[0].Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0)
                lines.Add(words.Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray());
        }
        return lines;
    }

    static List<float[]> chaos_game(List<float[]> maps, long iterations, int seed)
    {
        if (maps.Count == 0 || maps.Any(m => m.Length != 12))
            throw new Exception("an IFS map is a line of 12 numbers");
        Random rnd = new Random(seed);
        List<float[]> points = new List<float[]>();
        double x = 0, y = 0, z = 0;
        // The first 20 points are left out while the point falls onto the set.
        for (long i = -20; i < iterations; i++)
        {
            float[] m = maps[rnd.Next(maps.Count)];
            double nx = m[0] * x + m[1] * y + m[2] * z + m[9];
            double ny = m[3] * x + m[4] * y + m[5] * z + m[10];
            z = m[6] * x + m[7] * y + m[8] * z + m[11];
            x = nx;
            y = ny;
            if (i >= 0)
                points.Add(new float[] { (float)x, (float)y, (float)z });
        }
        return points;
    }

    // The points of a 400 x 400 grid over [-2, 0.5] x [-1.25, 1.25] that stay bounded, rows split of
    // split_count.
    static List<float[]> mandelbrot(int split, int split_count)
    {
        const int size = 400;
        List<float[]> points = new List<float[]>();
        for (int row = split; row < size; row += split_count)
            for (int col = 0; col < size; col++)
            {
                double cx = -2 + 2.5 * col / size, cy = -1.25 + 2.5 * row / size, x = 0, y = 0;
                int n = 0;
                for (; n < 100 && x * x + y * y <= 4; n++)
                {
                    double t = x * x - y * y + cx;
                    y = 2 * x * y + cy;
                    x = t;
                }
                if (n == 100)
                    points.Add(new float[] { (float)cx, (float)cy, 0 });
            }
        return points;
    }
}
