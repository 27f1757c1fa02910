// Stand-in for join_png_cpp, the helper that joins the tiles of a split picture (see README):
//   join_png_cpp OUTPUT W H
// Places tile OUTPUT.xI.yJ (".xI" only where W > 1, ".yJ" only where H > 1) at ((I - 1) * tile
// width, (J - 1) * tile height) and writes the whole picture to OUTPUT as a PNG.
using System;
using System.Drawing;
using System.Drawing.Imaging;

static class join_png_cpp
{
    static int Main(string[] args)
    {
        try
        {
            int w = int.Parse(args[1]), h = int.Parse(args[2]);
            // A single tile is the picture already.
            if (w * h <= 1)
                return 0;
            Bitmap whole = null;
            for (int i = 1; i <= w; i++)
                for (int j = 1; j <= h; j++)
                    using (Image tile = Image.FromFile(args[0] + (w > 1 ? ".x" + i.ToString() : "") + (h > 1 ? ".y" + j.ToString() : "")))
                    {
                        if (whole == null)
                            whole = new Bitmap(tile.Width * w, tile.Height * h);
                        using (Graphics g = Graphics.FromImage(whole))
                            g.DrawImage(tile, (i - 1) * tile.Width, (j - 1) * tile.Height, tile.Width, tile.Height);
                    }
            whole.Save(args[0], ImageFormat.Png);
            Console.WriteLine("Joined " + (w * h).ToString() + " tiles");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("join_png_cpp: " + e.Message);
            return 1;
        }
    }
}
