using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Parameters;
using StyrofoamIFS;
using Xunit;

/// <summary>
/// The jobs as the Main window's buttons run them, in a new data folder whose bin/ holds the
/// stand-ins from stubs/bin.
/// </summary>
public class job_tests : IDisposable
{
    /// <summary>
    /// Four maps of 12 numbers each. The matrix halves every coordinate, and the non-negative
    /// translations keep every point between 0 and 1 on each axis.
    /// </summary>
    const string tetrahedron = "0.5 0 0 0 0.5 0 0 0 0.5 0 0 0\n0.5 0 0 0 0.5 0 0 0 0.5 0.5 0 0\n0.5 0 0 0 0.5 0 0 0 0.5 0.25 0 0.43\n0.5 0 0 0 0.5 0 0 0 0.5 0.25 0.41 0.14\n";

    string dir;
    string scene;
    Main main;
    anim_manager anim = new anim_manager();

    public job_tests()
    {
        dir = new_folder();
        // Set before Main and the scene are created, so every data path resolves inside the new
        // folder.
        dir_manager.datadir = dir;
        string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin");
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        foreach (string helper in Directory.GetFiles(stubs))
            File.Copy(helper, Path.Combine(dir, "bin", Path.GetFileName(helper)));

        // Filled before new Main() because the window copies these sizes and frame numbers into
        // its fields. Two cache splits mean two banks per source file.
        Program._param = new param();
        Program._param.pic_width = 64;
        Program._param.pic_height = 48;
        Program._param.cache_splits = 2;
        Program._param.movie_stop_anim = 3;
        main = new Main();

        scene = write("scene.txt", "iterations 300");
        Assert.True(Program._scene.init(scene));
        // Height comes before width, as in the signature: one 64 x 48 tile that is the whole
        // picture.
        StyrofoamIFS.Main.SaveUserConfig(48, 64, 0, 0, 48, 64);
    }

    public void Dispose()
    {
        main.Dispose();
        Directory.Delete(dir, true);
    }

    public static string new_folder()
    {
        string folder = Path.Combine(Path.GetFullPath(Path.GetTempPath()), "styrofoam_" + Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    string write(string file, string text)
    {
        string path = Path.Combine(dir, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    string log()
    {
        return main.Controls.Find("log_box", true)[0].Text;
    }

    string[] pictures(string folder)
    {
        // Sorted by name so frames come in number order; a folder that doesn't exist counts as no
        // pictures.
        return Directory.Exists(Path.Combine(dir, folder)) ? Directory.GetFiles(Path.Combine(dir, folder), "*.png").OrderBy(f => f).ToArray() : new string[0];
    }

    string[] cachelist()
    {
        return File.ReadAllLines(dir_manager.GetDataDir(dir_manager.data_cache, "_raytrace_cl_parameters.txt"));
    }

    static Size size(string picture)
    {
        using (Image image = Image.FromFile(picture))
            return image.Size;
    }

    [Fact]
    public void render_ifs_makes_a_picture_of_the_set_size()
    {
        anim.run_single(write("tetrahedron.ifs", tetrahedron), scene, 1, 1);

        Assert.Single(pictures("autosave"));
        Assert.Equal(new Size(64, 48), size(pictures("autosave")[0]));
        // 600 matches two banks of 300 chaos-game points each.
        Assert.Contains("Spheres:600" + Environment.NewLine, log());
    }

    [Fact]
    public void helper_output_taken_while_it_runs_keeps_every_line()
    {
        console_process helper = new console_process(true);
        Assert.True(helper.StartProcess("seq", "100000"));
        System.Text.StringBuilder taken = new System.Text.StringBuilder();
        // Output is read while the helper runs and once more after WaitForExit. The joined text
        // must hold every number from 1 to 100000, in order.
        while (!helper.HasExited())
            taken.Append(helper.GetOutput());
        helper.WaitForExit();
        taken.Append(helper.GetOutput());

        Assert.Equal(Enumerable.Range(1, 100000).Select(n => n.ToString()), taken.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void render_ifs_reads_group_and_xyz_files()
    {
        write("ifs/tetrahedron.ifs", tetrahedron);
        write("ifs/points.xyz", "0 0 0\n1 0 0\n0 1 0\n0 0 1\n1 1 1\n");
        string group = write("group.grp", "// name, across, down, recursion, offset\nTetrahedron.ifs 2,1,3;4,1,2,3\npoints.xyz 1,2,0\nnotes.txt 1,1,0\n");

        anim.run_single(group, scene, 1, 1);

        string[] list = cachelist();
        Assert.Equal(4, list.Length);
        Assert.EndsWith("_ifs_cache_0.tmp;1;2;3;3,4;", list[0]);
        Assert.EndsWith("_ifs_cache_3.tmp;0;0;0;0;", list[3]);
        // 605 is the tetrahedron's 600 plus the 5 points of points.xyz. The four list lines are
        // two banks for each of the two files, so notes.txt adds none.
        Assert.Contains("Spheres:605" + Environment.NewLine, log());
        Assert.Single(pictures("autosave"));

        anim.run_single(Path.Combine(dir, "ifs", "points.xyz"), scene, 1, 1);
        Assert.Contains("xyz: 3 spheres written to _ifs_cache_0.tmp", log());
        Assert.Contains("xyz: 2 spheres written to _ifs_cache_1.tmp", log());
        Assert.Equal(2, pictures("autosave").Length);
    }

    [Fact]
    public void render_ifs_joins_split_tiles_into_one_picture()
    {
        anim.run_single(write("tetrahedron.ifs", tetrahedron), scene, 2, 2);

        Assert.Single(pictures("autosave"));
        // Two by two tiles of 64 x 48 join into 128 x 96.
        Assert.Equal(new Size(128, 96), size(pictures("autosave")[0]));
    }

    [Fact]
    public void render_movie_makes_a_frame_for_each_frame_number()
    {
        Program._param.movie_start_anim = 1;
        Program._param.movie_stop_anim = 3;

        anim.run_movie(write("tetrahedron.ifs", tetrahedron), scene, 1, 1);

        string[] frames = pictures("anim");
        Assert.Equal(new string[] { "animtest_0001.png", "animtest_0002.png" }, frames.Select(Path.GetFileName));
        Assert.NotEqual(File.ReadAllBytes(frames[0]), File.ReadAllBytes(frames[1]));
        // The log holds exactly one "Finish:", so the movie reports finishing once, not once per
        // frame.
        Assert.Single(log().Split(new string[] { "Finish:" }, StringSplitOptions.None).Skip(1));
    }

    [Fact]
    public void retrace_needs_a_render_and_builds_no_cache()
    {
        anim.run_retrace(scene, 1, 1);
        Assert.Contains("No fractal to render!", log());
        Assert.Empty(pictures("autosave"));

        anim.run_single(write("tetrahedron.ifs", tetrahedron), scene, 1, 1);
        int rendered = log().Length;
        anim.run_retrace(scene, 1, 1);
        anim.run_retrace_movie(scene, 1, 1);

        Assert.Equal(2, pictures("autosave").Length);
        Assert.Equal(3, pictures("anim").Length);
        // Only the log written after the first render is searched, so neither retrace may build
        // caches.
        Assert.DoesNotContain("Creating cache", log().Substring(rendered));
    }

    [Fact]
    public void escape_time_makes_frames_from_escape_caches()
    {
        anim.run_escape_time(scene, 1, 1);

        Assert.Equal(3, pictures("anim").Length);
        Assert.Contains("escape: ", log());
        Assert.Equal(2, cachelist().Length);
    }

    [Fact]
    public void test_caches_finds_an_infinity()
    {
        anim.run_single(write("tetrahedron.ifs", tetrahedron), scene, 1, 1);
        Assert.True(anim.run_test());
        Assert.Contains("x: ", log());

        anim.run_single(write("growing.ifs", "2 0 0 0 2 0 0 0 2 1 1 1"), scene, 1, 1);
        Assert.Contains("invalid (NaN or infinity)", log());
        // Still only one picture after both renders, so the growing set produces none.
        Assert.Single(pictures("autosave"));
        Assert.False(anim.run_test());
    }

    [Fact]
    public void split_caches_halves_every_cache()
    {
        anim.run_single(write("tetrahedron.ifs", tetrahedron), scene, 1, 1);
        string[] before = cachelist().Select(l => l.Split(';')[0]).ToArray();

        anim.run_split();

        string[] after = cachelist().Select(l => l.Split(';')[0]).ToArray();
        // Each cache c must be replaced by c0 and c1, in the same order.
        Assert.Equal(before.SelectMany(c => new string[] { c + "0", c + "1" }), after);
        Assert.All(after, c => Assert.True(File.Exists(c)));
        Assert.All(before, c => Assert.False(File.Exists(c)));
        Assert.True(anim.run_test());
        Assert.Contains("Spheres:600" + Environment.NewLine, log());
    }

    [Fact]
    public void stop_makes_render_ifs_fail()
    {
        // The flag stays set because run_single is called without start_job, which would clear it.
        main.stop_click(null, EventArgs.Empty);

        anim.run_single(write("tetrahedron.ifs", tetrahedron), scene, 1, 1);

        Assert.Empty(pictures("autosave"));
    }

    [Fact]
    public void a_failing_helper_is_logged()
    {
        anim.run_single(Path.Combine(dir, "missing.ifs"), scene, 1, 1);

        Assert.Contains("Exit code: 1", log());
        Assert.Empty(pictures("autosave"));
    }
}
