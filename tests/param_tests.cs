/*
 * Tests the scene-file reader, the named stopwatch timers and saving of the user configuration,
 * mostly by writing text to a file and reading it back through paramreader. The read helper writes
 * a string to a new temporary file and returns a reader already initialised on it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Parameters;
using StyrofoamIFS;
using Xunit;

// The program keeps static state (Program._param, the Main window, the timers): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class param_tests
{
    static paramreader read(string text)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        paramreader reader = new paramreader();
        // A test fails here if the file cannot be read, not on a later lookup.
        Assert.True(reader.init(file));
        return reader;
    }

    [Fact]
    public void paramreader_reads_key_value_lines()
    {
        // The trailing comment must be stripped, and size appears twice, in two cases, so the
        // later line wins once keys are lowercased.
        paramreader reader = read("Name Sierpinski // a comment\nsize 5\nSIZE 7\nscale 2.5\nsmooth TRUE\ncolour 1,2\n");

        Assert.Equal("sierpinski", reader.get_string("name"));
        // Values are lowercased too, and the mixed-case key finds nothing, giving an empty string.
        Assert.Equal("", reader.get_string("Name"));
        Assert.Equal(7, reader.get_int("size"));
        Assert.Equal(2.5f, reader.get_float("scale"));
        Assert.True(reader.get_bool("smooth"));
        // An absent iterations reads as 1000 but an absent double reads as 0; a given iterations
        // replaces that default.
        Assert.Equal(1000, reader.get_long("iterations"));
        Assert.Equal(0.0, reader.get_double("missing"));
        // A vector with fewer than four comma-separated parts is padded with zeros.
        Assert.Equal(new float[] { 1, 2, 0, 0 }, reader.get_vec4("colour")._v);
        Assert.Equal(new float[] { 0, 0, 0, 0 }, reader.get_vec4("missing")._v);
        Assert.Equal(50L, read("iterations 50").get_long("iterations"));
    }

    [Fact]
    public void paramreader_fails_on_a_missing_file_and_throws_on_a_bad_value()
    {
        Assert.False(new paramreader().init(Path.Combine(Path.GetTempPath(), "no_such_scene.txt")));
        Assert.Throws<FormatException>(() => read("size five").get_int("size"));
    }

    [Fact]
    public void plain_timers_add_up_and_m_timers_keep_the_longest()
    {
        // timings is static, so earlier timer state is cleared first.
        timings.ClearTimers();
        timings.StartTimer("a");
        Thread.Sleep(100);
        timings.StopTimer("a");
        timings.StartTimer("a");
        Thread.Sleep(100);
        timings.StopTimer("a");
        timings.mStartTimer("m");
        Thread.Sleep(300);
        timings.mStopTimer("m");
        timings.mStartTimer("m");
        Thread.Sleep(200);
        timings.mStopTimer("m");
        // Stopping a timer that was never started must not throw.
        timings.StopTimer("unknown");

        Assert.InRange(timings.GetTimespan("a").TotalMilliseconds, 190, 1000);
        Assert.Equal(TimeSpan.Zero, timings.GetTimespan("unknown"));
        // m-timers do not show through GetTimespan, only in GetTimes after the plain timers.
        Assert.Equal(TimeSpan.Zero, timings.GetTimespan("m"));
        string[] lines = timings.GetTimes().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("a:0:00:00.", lines[0]);
        Assert.StartsWith("max m:", lines[1]);
        // Substring(6) skips "max m:"; the 300 ms run beats the 200 ms one, so the value lies near
        // 300, not the 500 ms sum.
        double longest = TimeSpan.ParseExact(lines[1].Substring(6), @"h\:mm\:ss\.ff", CultureInfo.InvariantCulture).TotalMilliseconds;
        Assert.InRange(longest, 290, 490);
    }

    [Fact]
    public void user_config_is_read_back_by_paramreader()
    {
        dir_manager.datadir = job_tests.new_folder();
        Program._param = new param();
        new Main();
        Program._param.cl_iter = 1234;

        // The order is height, width, height offset, width offset, height total, width total: 60
        // comes back as pic_height.
        StyrofoamIFS.Main.SaveUserConfig(60, 80, 120, 160, 180, 240);

        paramreader reader = new paramreader();
        Assert.True(reader.init(dir_manager.GetDataDir("", "user.config")));
        Assert.Equal(80, reader.get_int("pic_width"));
        Assert.Equal(60, reader.get_int("pic_height"));
        Assert.Equal(160, reader.get_int("pic_width_offset"));
        Assert.Equal(120, reader.get_int("pic_height_offset"));
        Assert.Equal(240, reader.get_int("pic_width_total"));
        Assert.Equal(180, reader.get_int("pic_height_total"));
        // cl_iter comes from Program._param, and pic_width_total is stored back into it.
        Assert.Equal(1234, reader.get_int("cl_iter"));
        Assert.Equal(240, Program._param.pic_width_total);
    }
}
