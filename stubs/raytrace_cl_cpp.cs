// Stand-in for raytrace_cl_cpp, the OpenCL ray tracer (see README):
//   raytrace_cl_cpp USERCONFIG CACHELIST OUTPUT SCENE ANIM
// Reads the picture and tile sizes from USERCONFIG and the cache files (with their x;y;z offsets
// where given) from CACHELIST, turns the points about the vertical axis by ANIM * 10 degrees,
// projects them orthographically onto the whole picture, fitted to their bounds, and writes this
// tile to OUTPUT as a PNG, nearer points brighter.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

static class raytrace_cl_cpp
{
    static int Main(string[] args)
    {
        try
        {
            Dictionary<string, string> config = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(args[0]))
                if (line.IndexOf(' ') > 0)
                    config[line.Substring(0, line.IndexOf(' '))] = line.Substring(line.IndexOf(' ') + 1);
            Func<string, int> setting = key => int.Parse(config[key], CultureInfo.InvariantCulture);

            double angle = int.Parse(args[4]) * 10 * Math.PI / 180;
            List<double[]> points = new List<double[]>();
            double[] low = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] high = { double.MinValue, double.MinValue, double.MinValue };
            foreach (string line in File.ReadAllLines(args[1]))
            {
                string[] fields = line.Split(';');
                double[] offset = new double[3];
                for (int k = 0; k < 3 && fields.Length > 3; k++)
                    offset[k] = double.Parse(fields[k + 1], CultureInfo.InvariantCulture);
                Console.WriteLine("Tracing " + Path.GetFileName(fields[0]));
                foreach (float[] p in cache_file.read(fields[0]))
                {
                    double x = p[0] + offset[0], y = p[1] + offset[1], z = p[2] + offset[2];
                    double[] turned = { x * Math.Cos(angle) + z * Math.Sin(angle), y, z * Math.Cos(angle) - x * Math.Sin(angle) };
                    for (int k = 0; k < 3; k++)
                    {
                        low[k] = Math.Min(low[k], turned[k]);
                        high[k] = Math.Max(high[k], turned[k]);
                    }
                    points.Add(turned);
                }
            }

            int width = setting("pic_width"), height = setting("pic_height");
            int total_width = setting("pic_width_total"), total_height = setting("pic_height_total");
            int width_offset = setting("pic_width_offset"), height_offset = setting("pic_height_offset");
            double scale = 0.95 * Math.Min(total_width / (high[0] - low[0]), total_height / (high[1] - low[1]));
            using (Bitmap picture = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                foreach (double[] p in points)
                {
                    int px = (int)(total_width / 2 + (p[0] - (low[0] + high[0]) / 2) * scale) - width_offset;
                    int py = (int)(total_height / 2 - (p[1] - (low[1] + high[1]) / 2) * scale) - height_offset;
                    int shade = (int)(255 - 195 * (p[2] - low[2]) / (high[2] - low[2] + 1e-9));
                    if (px >= 0 && py >= 0 && px < width && py < height && picture.GetPixel(px, py).R < shade)
                        picture.SetPixel(px, py, Color.FromArgb(shade, shade, shade));
                }
                picture.Save(args[2], ImageFormat.Png);
            }
            Console.WriteLine(points.Count.ToString() + " spheres traced to " + Path.GetFileName(args[2]));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("raytrace_cl_cpp: " + e.Message);
            return 1;
        }
    }
}
