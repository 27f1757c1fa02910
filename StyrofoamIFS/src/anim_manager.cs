/*
 * Drives the render modes: a single still, a frame-by-frame movie, re-rendering from an existing
 * cache list, escape-time frames, splitting caches, and a cache check without rendering. Each mode
 * gets a cache_manager, either cache_manager_ifs for a single .ifs or .xyz file or
 * cache_manager_grp for anything else, and calls it in order. The still path builds the cache
 * files, validates them with count_spheres, raytraces, and joins tiles into one PNG. The movie
 * path skips the join, and the retrace paths reuse the existing cache list and skip building.
 * Timing goes through the shared Parameters.timings timers, frame ranges come from Program._param,
 * and progress goes to Main.Log.
 */
using System;
using System.IO;

namespace StyrofoamIFS
{
    public class anim_manager
    {
        /// <summary>
        /// Renders one still at frame movie_start_anim. Whether sierp succeeds or fails, the Total
        /// timer is stopped and the timings and stats are logged.
        /// </summary>
        public void run_single(string ifs_file, string scenefile, int width_splits, int height_splits, string outputfile = null)
        {
            Main.Log("Start: " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
            Parameters.timings.ClearTimers();
            Parameters.timings.StartTimer("Total");

            string debug;

            // A name ending in .ifs or .xyz, in any case, selects cache_manager_ifs; any other
            // name is read as a group file by cache_manager_grp.
            cache_manager cm = get_cache_manager(is_single_file(ifs_file));
            sierp(cm, out debug, ifs_file, Program._param.movie_start_anim, scenefile, width_splits, height_splits, outputfile);
            string cm_stats = cm.get_stats();

            Parameters.timings.StopTimer("Total");
            Main.Log(Environment.NewLine + Parameters.timings.GetTimes() + cm_stats);
        }

        /// <summary>
        /// Returns false at the first failing stage, so caches with NaN or infinite values are
        /// never raytraced. When no output file is given, a fresh autosave name is picked before
        /// rendering.
        /// </summary>
        private bool sierp(cache_manager cm, out string debug, string ifs_file, int anim, string scenefile, int width_splits, int height_splits, string outputfile)
        {
            debug = "";
            if (!cm.create_cache(ifs_file, scenefile, anim))
                return false;

            if (!count_spheres(cm))
                return false;

            if (outputfile == null)
                outputfile = get_autosave_filename();

            if (!cm.call_raytrace_cl(outputfile, scenefile, true, anim, width_splits, height_splits))
                return false;

            cm.call_join_png(outputfile, width_splits, height_splits);

            // call_raytrace_cl already shows an unsplit image, and with splits outputfile only
            // exists once join_png has merged the tiles, so the merged picture is shown here.
            if ((width_splits > 1 || height_splits > 1) && File.Exists(outputfile))
            {
                Main.Log(Path.GetFileName(outputfile) + Environment.NewLine);
                Main.SetPic(outputfile);
            }

            return true;
        }

        /// <summary>
        /// Renders frames from movie_start_anim up to but excluding movie_stop_anim, stepping by
        /// movie_anim_speed, each to data_anim/animtest_NNNN.png. For example, start 0, stop 10 and
        /// speed 2 give frames 0, 2, 4, 6 and 8. The first frame that fails logs its debug text and
        /// ends the whole run.
        /// </summary>
        public void run_movie(string ifs_file, string scenefile, int width_splits, int height_splits)
        {
            Parameters.timings.ClearTimers();
            string debug;

            for (int anim = Program._param.movie_start_anim; anim < Program._param.movie_stop_anim; anim += Program._param.movie_anim_speed)
            {
                string outputfile = dir_manager.GetDataDir(dir_manager.data_anim, "animtest_" + anim.ToString("0000") + ".png");

                Main.Log("Start: " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                // There is no estimate on the first frame, which also keeps the divisor below from
                // being zero.
                if (anim > Program._param.movie_start_anim)
                {
                    TimeSpan time = Parameters.timings.GetTimespan("Total");
                    // Total accumulates over all frames because the timers are cleared only once
                    // before the loop, so elapsed time divided by frames done gives time per anim
                    // unit. Example: start 0, anim 20, stop 100 and 40 s elapsed give 40·80/20 =
                    // 160 s still to go.
                    double estimatedtimeticks = (double)time.Ticks * (Program._param.movie_stop_anim - anim) / (anim - Program._param.movie_start_anim);

                    DateTime t = DateTime.Now + new TimeSpan((long)estimatedtimeticks);
                    Main.Log("Finish: " + t.ToString(Program._param.timeformat) + Environment.NewLine);
                }

                Parameters.timings.StartTimer("Total");

                // A new manager is made for every frame, so it starts with no banks left from the
                // previous frame.
                cache_manager cm = get_cache_manager(is_single_file(ifs_file));

                if (!sierpanim(cm, ifs_file, anim, outputfile, out debug, scenefile, width_splits, height_splits))
                {
                    Main.Log(debug);
                    return;
                }

                Parameters.timings.StopTimer("Total");
                Main.Log(Environment.NewLine + Parameters.timings.GetTimes() + cm.get_stats());
            }
        }

        /// <summary>
        /// Works like sierp but writes straight to the given frame file. It neither joins tiles nor
        /// shows the picture itself.
        /// </summary>
        protected bool sierpanim(cache_manager cm, string ifs_file, int anim, string filename, out string debug, string scenefile, int width_splits, int height_splits)
        {
            debug = "";
            if (!cm.create_cache(ifs_file, scenefile, anim))
                return false;

            if (!count_spheres(cm))
                return false;

            if (!cm.call_raytrace_cl(filename, scenefile, true, anim, width_splits, height_splits))
                return false;

            return true;
        }

        /// <summary>
        /// Re-renders from the cache list file left by an earlier build without rebuilding. Because
        /// create_cache is false, call_raytrace_cl logs a message and fails if that file is
        /// missing.
        /// </summary>
        public void run_retrace(string scenefile, int width_splits, int height_splits)
        {
            cache_manager cm = get_cache_manager(true);

            Main.Log("Start: " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);

            Parameters.timings.ClearTimers();
            Parameters.timings.StartTimer("Total");

            string debug;
            string outputfile = get_autosave_filename();

            sierp_retrace(cm, out debug, outputfile, Program._param.movie_start_anim, scenefile, width_splits, height_splits);

            Parameters.timings.StopTimer("Total");
            Main.Log(Environment.NewLine + Parameters.timings.GetTimes() + cm.get_stats());
        }

        /// <summary>
        /// Uses the same frame loop and finish estimate as run_movie, but one manager and the
        /// existing cache list serve every frame; only anim changes between calls.
        /// </summary>
        public void run_retrace_movie(string scenefile, int width_splits, int height_splits)
        {
            cache_manager cm = get_cache_manager(true);

            Parameters.timings.ClearTimers();

            string debug;

            for (int anim = Program._param.movie_start_anim; anim < Program._param.movie_stop_anim; anim += Program._param.movie_anim_speed)
            {
                string outputfile = dir_manager.GetDataDir(dir_manager.data_anim, "animtest_" + anim.ToString("0000") + ".png");

                Main.Log("Start: " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                if (anim > Program._param.movie_start_anim)
                {
                    TimeSpan time = Parameters.timings.GetTimespan("Total");
                    double estimatedtimeticks = (double)time.Ticks * (Program._param.movie_stop_anim - anim) / (anim - Program._param.movie_start_anim);

                    DateTime t = DateTime.Now + new TimeSpan((long)estimatedtimeticks);
                    Main.Log("Finish: " + t.ToString(Program._param.timeformat) + Environment.NewLine);
                }

                Parameters.timings.StartTimer("Total");

                if (!sierp_retrace(cm, out debug, outputfile, anim, scenefile, width_splits, height_splits))
                {
                    Main.Log(debug);
                    return;
                }
                Parameters.timings.StopTimer("Total");
                Main.Log(Environment.NewLine + Parameters.timings.GetTimes() + cm.get_stats());
            }
        }

        /// <summary>
        /// Raytraces without rewriting the cache list, then joins and shows tiles as sierp does.
        /// </summary>
        private bool sierp_retrace(cache_manager cm, out string debug, string outputfile, int anim, string scenefile, int width_splits, int height_splits)
        {
            debug = "";
            if (!cm.call_raytrace_cl(outputfile, scenefile, false, anim, width_splits, height_splits))
                return false;

            cm.call_join_png(outputfile, width_splits, height_splits);
            if ((width_splits > 1 || height_splits > 1) && File.Exists(outputfile))
            {
                Main.Log(Path.GetFileName(outputfile) + Environment.NewLine);
                Main.SetPic(outputfile);
            }

            return true;
        }

        /// <summary>
        /// Both subclasses share the base cache_manager pipeline and differ in how they read the
        /// input file and write the cache list.
        /// </summary>
        private cache_manager get_cache_manager(bool single_ifs)
        {
            if (single_ifs)
            {
                return new cache_manager_ifs();
            }

            return new cache_manager_grp();
        }

        /// <summary>
        /// Checks the caches named in the list file from an earlier run without rendering;
        /// read_membanks must come first so that count_spheres has files to open.
        /// </summary>
        public bool run_test()
        {
            cache_manager cm = get_cache_manager(true);

            cm.read_membanks();
            return cm.count_spheres();
        }

        public bool count_spheres(cache_manager cm)
        {
            return cm.count_spheres();
        }

        /// <summary>
        /// Unlike the movie loops, the timers are cleared for every frame, so each logged time
        /// covers one frame. The result of escape_time is not checked, so the loop goes on after a
        /// failed frame.
        /// </summary>
        public void run_escape_time(string scenefile, int width_splits, int height_splits)
        {
            string debug;

            for (int anim = Program._param.movie_start_anim; anim < Program._param.movie_stop_anim; anim += Program._param.movie_anim_speed)
            {
                cache_manager cm = get_cache_manager(true);

                Main.Log("Start: " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);

                Parameters.timings.ClearTimers();
                Parameters.timings.StartTimer("Total");

                escape_time(cm, out debug, anim, scenefile, width_splits, height_splits);
                string cm_stats = cm.get_stats();

                Parameters.timings.StopTimer("Total");
                Main.Log(Environment.NewLine + Parameters.timings.GetTimes() + cm_stats);
            }
        }

        /// <summary>
        /// Builds one bank per cache_splits, then raytraces with create_cache true, so
        /// call_raytrace_cl rewrites the cache list from these banks through the subclass's
        /// create_cachelist.
        /// </summary>
        private bool escape_time(cache_manager cm, out string debug, int anim, string scenefile, int width_splits, int height_splits)
        {
            debug = "";
            if (!cm.create_escape_time_cache(scenefile, anim))
                return false;

            string outputfile = dir_manager.GetDataDir(dir_manager.data_anim, "animtest_" + anim.ToString("0000") + ".png");

            if (!cm.call_raytrace_cl(outputfile, scenefile, true, anim, width_splits, height_splits))
                return false;

            return true;
        }

        /// <summary>
        /// The name has the form autosave_yyyyMMdd_HHmm.png in data_autosave. If that file exists,
        /// _1, _2 and so on are appended until the name is free, so renders made in the same minute
        /// don't overwrite each other.
        /// </summary>
        private string get_autosave_filename()
        {
            //Construct day string
            string output = DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");

            //Construct hour string
            string output2 = DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00");

            //Construct filename until a free filename is found
            string extstr = "";
            int ext = 0;
            while (File.Exists(dir_manager.GetDataDir(dir_manager.data_autosave, "autosave_" + output + "_" + output2 + extstr + ".png")))
            {
                ext++;
                extstr = "_" + ext.ToString();
            }

            return dir_manager.GetDataDir(dir_manager.data_autosave, "autosave_" + output + "_" + output2 + extstr + ".png");
        }

        /// <summary>
        /// Compares only the extension, case-insensitively.
        /// </summary>
        private bool is_single_file(string file)
        {
            return (file.ToLower().EndsWith(".ifs") || (file.ToLower().EndsWith(".xyz")));
        }

        /// <summary>
        /// Reloads the bank names from the list file, halves every cache file, and then rewrites
        /// the list with seed 0 so the next retrace sees twice as many banks.
        /// </summary>
        public void run_split()
        {
            cache_manager cm = get_cache_manager(true);

            cm.read_membanks();
            cm.split_cache();
            cm.create_cachelist();

            Main.Log("Splitting done" + Environment.NewLine);
        }
    }
}
