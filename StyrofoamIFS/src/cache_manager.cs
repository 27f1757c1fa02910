/*
 * A base class that runs the three native tools: create_ifs_cache_cpp writes one cache file per
 * mem_bank, raytrace_cl_cpp renders them, and join_png_cpp merges tiles. All of them share _banks:
 * a subclass fills it in read_ifsfile and writes it in create_cachelist to
 * _raytrace_cl_parameters.txt, a semicolon-separated list that the tracer and read_membanks both
 * read. Cache building keeps up to parallell_processes children alive at once and pumps UI
 * messages while it waits. count_spheres reads each cache file's header and half-precision payload
 * so that NaN or infinite values are caught before rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace StyrofoamIFS
{
    public class cache_manager
    {
        protected const UInt64 ifs_pass0_iter = 10000;
        protected const bool get_create_cache_output = true;
        /// <summary>
        /// Holds one entry per cache file. create_cache, create_escape_time_cache and read_membanks
        /// clear and refill it, and split_cache replaces it.
        /// </summary>
        protected List<mem_bank> _banks = new List<mem_bank>();

        private string create_ifs_cache = "create_ifs_cache_cpp";
        private string raytrace_cl = "raytrace_cl_cpp";
        private string join_png = "join_png_cpp";

        /// <summary>
        /// Points the three tool names at files in the data_bin directory.
        /// </summary>
        public cache_manager()
        {
            create_ifs_cache = dir_manager.GetDataDir(dir_manager.data_bin, "create_ifs_cache_cpp");
            raytrace_cl = dir_manager.GetDataDir(dir_manager.data_bin, "raytrace_cl_cpp");
            join_png = dir_manager.GetDataDir(dir_manager.data_bin, "join_png_cpp");
        }

        public int bank_count()
        {
            return _banks.Count;
        }

        /// <summary>
        /// A bank of type 1 (.xyz) gets mode xyz without iteration count, frame or seed; every
        /// other bank gets mode bankv3 with all three. Paths are quoted so spaces survive, and each
        /// bank's split index and split count are passed on.
        /// </summary>
        private string getargs(mem_bank bank, string scene_file, long iterations, int anim, int rnd)
        {
            return (bank.ifs_file_type == 1) ?
                "xyz \"" + bank.ifs_file + "\" \"" + bank.filename + "\" \"" + scene_file + "\" " + bank.split.ToString() + " " + bank.split_count.ToString() :
                "bankv3 \"" + bank.ifs_file + "\" \"" + bank.filename + "\" \"" + scene_file + "\" " + iterations.ToString() + " " + bank.split.ToString() + " " + bank.split_count.ToString() + " " + anim.ToString() + " " + rnd.ToString();
        }

        /// <summary>
        /// Fills _banks through the subclass, then runs one create_ifs_cache child per bank with at
        /// most parallell_processes alive at a time. It returns false when a child fails to start
        /// or exits nonzero, or when Main.stop() returns true. The seeds come from a Random with a
        /// fixed seed, so the same bank order gets the same seeds on every run.
        /// </summary>
        public bool create_cache(string ifs_file, string scene_file, int anim)
        {
            _banks.Clear();
            
            long iterations = Program._scene.get_long("iterations");

            read_ifsfile(ifs_file);

            console_process[] process = new console_process[Program._param.parallell_processes];
            Random cache_rnd = new Random(123456);
            
            string args;
            int i = 0;
            // The first fill starts one child per slot, up to the smaller of the bank count and
            // the slot count.
            for (; i < Math.Min(_banks.Count, Program._param.parallell_processes); i++)
            {
                Main.Log("Creating cache " + i.ToString() + ":" + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                process[i] = new console_process(true);

                args = getargs(_banks[i], scene_file, iterations, anim, cache_rnd.Next());

                if (!process[i].StartProcess(create_ifs_cache, args))
                    return false;
            }

            // For each remaining bank, this finds a slot whose child has exited, checks that
            // child's exit code and reuses the slot.
            for (; i < bank_count(); i++)
            {
                bool wait_for_process = false;
                int j = 0;
                for (; j < Program._param.parallell_processes; j++)
                {
                    if (process[j] == null)
                    {
                        wait_for_process = true;
                        break;
                    }
                    else if (process[j].HasExited())
                    {
                        if (process[j].get_output)
                            Main.Log(process[j].GetOutput());

                        if (process[j].GetExitCode() != 0)
                            return false;

                        wait_for_process = true;
                        break;
                    }
                }

                // When no slot is free, it pumps UI messages, sleeps 100 ms and undoes the loop's
                // increment, so the same bank is tried again on the next pass.
                if (!wait_for_process)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);

                    i--;
                    continue;
                }

                Main.Log("Creating cache " + i.ToString() + ":" + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                process[j] = new console_process(true);

                args = getargs(_banks[i], scene_file, iterations, anim, cache_rnd.Next());

                if (!process[j].StartProcess(create_ifs_cache, args))
                {
                    return false;
                }
            }

            // Each slot now holds the last child started in it, because earlier children were
            // checked when their slot was reused. Waiting on these covers every remaining bank.
            for (int j = 0; j < Program._param.parallell_processes; j++)
            {
                if (process[j] != null)
                {
                    process[j].WaitForExit();
                    if (process[j].get_output)
                        Main.Log(process[j].GetOutput());

                    if (process[j].GetExitCode() != 0)
                    {
                        Main.Log("Exit code: " + process[j].GetExitCode().ToString() + Environment.NewLine);
                        Main.Log(process[j].GetArgs() + Environment.NewLine);

                        return false;
                    }
                    else
                    {
                        Main.Log(process[j].GetOutput());
                    }
                }
            }

            Parameters.timings.StopTimer("IFS pass 2");

            // The result is false whenever Main.stop() returns true, even if every child
            // succeeded.
            return !Main.stop();
        }

        /// <summary>
        /// Subclasses must fill _banks from the given file; this base version throws.
        /// </summary>
        protected virtual void read_ifsfile(string ifs_file)
        {
            throw new Exception("read_ifsfile needs to be overrided");
        }

        /// <summary>
        /// Renders width_splits × height_splits tiles, each with its own raytrace_cl_cpp child that
        /// gets user.config, the cache list, the output name with a tile suffix, the scene and the
        /// frame. With create_cache set, the list is rewritten before every tile. Without it, the
        /// list must already exist.
        /// </summary>
        public bool call_raytrace_cl(string outputfile, string scenefile, bool create_cache, int anim, int width_splits, int height_splits)
        {
            string cachelist = dir_manager.GetDataDir(dir_manager.data_cache, "_raytrace_cl_parameters.txt");
            string userconfigfile = dir_manager.GetDataDir("", "user.config");
            if (!(create_cache) && !(File.Exists(cachelist)))
            {
                Main.Log("No fractal to render!" + Environment.NewLine + "Press Render IFS to create a fractal." + Environment.NewLine + Environment.NewLine);
                return false;
            }

            // A fixed seed means every rewrite of the list produces the same random positions, so
            // all tiles render the same layout.
            int create_cachelist_seed = 1448393222;

            for (int widthsplit_i = 0; widthsplit_i < width_splits; widthsplit_i++)
            {
                string splitting_text1 = "";
                if (width_splits > 1)
                    splitting_text1 = ".x" + (widthsplit_i + 1).ToString();

                for (int heightsplit_i = 0; heightsplit_i < height_splits; heightsplit_i++)
                {
                    string splitting_text2 = "";
                    if (height_splits > 1)
                        splitting_text2 = ".y" + (heightsplit_i + 1).ToString();

                    if (width_splits > 1 || height_splits > 1)
                    {
                        int total_w = Main.GetWidth();
                        int total_h = Main.GetHeight();

                        // Main.SaveUserConfig receives the tile size from GetWidth/GetHeight, the
                        // offsets heightsplit_i·h and widthsplit_i·w, and the full size
                        // h·height_splits by w·width_splits. Example: 800×600 split 2×2 makes tile
                        // x2,y1 offset 0 vertically and 800 horizontally in a 1200×1600 total.
                        Main.SaveUserConfig(total_h, total_w, heightsplit_i * total_h, widthsplit_i * total_w, total_h * height_splits, total_w * width_splits);
                    }

                    bool retrace = true;

                    Main.Log("Raytracing: " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);

                    while (retrace)
                    {
                        retrace = false;

                        Parameters.timings.StartTimer("Raytrace");

                        if (create_cache)
                        {
                            if (!create_cachelist(cachelist, create_cachelist_seed))
                                return false;
                        }

                        console_process raytrace = new console_process(false);
                        string raytrace_args = "\"" + userconfigfile + "\" \"" + cachelist + "\" \"" + outputfile + splitting_text1 + splitting_text2 + "\" \"" + scenefile + "\" " + anim.ToString();
                        raytrace.StartProcess(raytrace_cl, raytrace_args);

                        // This child was made with get_output false, so no asynchronous reader
                        // competes with these synchronous reads of stdout.
                        StreamReader raytrace_output = raytrace.process.StandardOutput;
                        // Reads progress lines while the tracer runs, and those left when it exits; an
                        // empty line ends the inner read until the next poll.
                        while (!raytrace.process.HasExited || !raytrace_output.EndOfStream)
                        {
                            System.Threading.Thread.Sleep(100);
                            string lineoutput = raytrace_output.ReadLine();
                            while (lineoutput != null && lineoutput != "")
                            {
                                Main.Log(lineoutput + " " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                                lineoutput = raytrace_output.ReadLine();
                            }
                        }

                        Parameters.timings.StopTimer("Raytrace");
                        Main.Log(raytrace.GetOutput());

                        // A nonzero exit from any tile skips all remaining tiles.
                        if (raytrace.GetExitCode() != 0)
                            return false;
                    }
                }
            }

            // Only an unsplit render writes outputfile itself; split tiles are shown by the caller
            // after joining.
            if (File.Exists(outputfile))
            {
                Main.Log(Path.GetFileName(outputfile) + Environment.NewLine);
                Main.SetPic(outputfile);
            }

            return true;
        }

        /// <summary>
        /// Rewrites the list from the current _banks with seed 0, not the fixed seed that
        /// call_raytrace_cl uses.
        /// </summary>
        public void create_cachelist()
        {
            string cachelist = dir_manager.GetDataDir(dir_manager.data_cache, "_raytrace_cl_parameters.txt");

            int create_cachelist_seed = 0;
            create_cachelist(cachelist, create_cachelist_seed);
        }

        protected virtual bool create_cachelist(string filename, int seed)
        {
            throw new Exception("create_cachelist must be overridden");
        }

        /// <summary>
        /// Replaces each cache file X with halves X0 and X1, made by two concurrent
        /// create_ifs_cache split children given 0 and 1, then deletes X. n banks become 2n, kept
        /// in order. On the first nonzero exit it returns false and _banks still holds the old
        /// list.
        /// </summary>
        public bool split_cache()
        {
            Parameters.timings.StartTimer("Split");

            List<mem_bank> newbanks = new List<mem_bank>();
            for (int i = 0; i < _banks.Count; i++)
            {
                Main.Log("Splitting cache " + _banks[i].filename + " " + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);

                Process[] process = new Process[2];

                for (int c = 0; c < 2; c++)
                {
                    process[c] = new Process();
                    string args = "split \"" + _banks[i].filename + "\" " + c.ToString();
                    process[c].StartInfo.FileName = create_ifs_cache;
                    process[c].StartInfo.Arguments = args;
                    process[c].StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    if (!process[c].Start())
                        return false;
                }

                bool retry = true;
                // Polls every 100 ms until both children have exited, pumping UI messages
                // meanwhile.
                while (retry)
                {
                    retry = false;
                    for (int c = 0; c < 2; c++)
                    {
                        if (!process[c].HasExited)
                        {
                            retry = true;
                            break;
                        }
                    }
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }

                for (int c = 0; c < 2; c++)
                {

                    int exit_code = process[c].ExitCode;
                    process[c].Dispose();
                    if (exit_code != 0)
                        return false;

                    // Only the filename is reassigned after Clone, so the two halves take their
                    // other fields from the source bank.
                    mem_bank bank = _banks[i].Clone();
                    bank.filename = _banks[i].filename + c.ToString();

                    newbanks.Add(bank);
                }

                // The source file is deleted only after both halves exited with code zero.
                File.Delete(_banks[i].filename);
            }

            _banks.Clear();
            _banks.AddRange(newbanks);

            Parameters.timings.StopTimer("Split");
            return true;
        }

        public string get_stats()
        {
            return "";
        }

        /// <summary>
        /// Runs join_png_cpp with the output name and the split counts, and blocks until it exits.
        /// </summary>
        public void call_join_png(string outputfile, int width_splits, int height_splits)
        {
            console_process joinpng = new console_process(false);
            string args = "\"" + outputfile + "\" " + width_splits.ToString() + " " + height_splits.ToString();
            joinpng.StartProcess(join_png, args);
            joinpng.WaitForExit();
        }

        /// <summary>
        /// Rebuilds _banks from the list file using only the first field of each line, the cache
        /// file name, so other bank fields keep their defaults. A missing file makes the
        /// StreamReader throw.
        /// </summary>
        public bool read_membanks()
        {
            _banks.Clear();
            using (StreamReader reader = new StreamReader(dir_manager.GetDataDir(dir_manager.data_cache, "_raytrace_cl_parameters.txt")))
            {
                string currentLine;
                while ((currentLine = reader.ReadLine()) != null)
                {
                    mem_bank bank = new mem_bank();
                    string[] data = currentLine.Split(';');
                    bank.filename = data[0];
                    _banks.Add(bank);
                }
                reader.Close();
            }

            Main.Log(_banks.Count.ToString() + " banks created" + Environment.NewLine);

            return !Main.stop();
        }

        /// <summary>
        /// For each cache file, it reads the two counts and the enclosing sphere and grows the
        /// overall extent. Unless a bad value was already found, it then scans the half-precision
        /// payload. After the first invalid value, later files only add to the counts and the
        /// extent. With no banks it logs zero counts and returns true.
        /// </summary>
        public bool count_spheres()
        {
            bool no_invalid_values = true;

            UInt64 sphere_count = 0;
            UInt64 bounding_sphere_count = 0;

            float top_x = float.MinValue;
            float bottom_x = float.MaxValue;
            float top_y = float.MinValue;
            float bottom_y = float.MaxValue;
            float top_z = float.MinValue;
            float bottom_z = float.MaxValue;

            for (int i = 0; i < _banks.Count; i++)
            {
                using (FileStream stream = new FileStream(_banks[i].filename, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        int bsphCount = reader.ReadInt32();
                        int sphCount = reader.ReadInt32();

                        sphere_count += (UInt64)sphCount;
                        bounding_sphere_count += (UInt64)bsphCount;

                        // These four floats are the centre and radius of the sphere enclosing the
                        // whole file.
                        float x = reader.ReadSingle();
                        float y = reader.ReadSingle();
                        float z = reader.ReadSingle();
                        float r = reader.ReadSingle();

                        //Check for NaN and +-infinity (infinity and NaN)
                        if (no_invalid_values)
                        {
                            if (float.IsNaN(x) || float.IsInfinity(x))
                            {
                                Main.Log("Big bounding sphere, x-value is invalid (NaN or infinity)" + Environment.NewLine);
                                no_invalid_values = false;
                            }
                            if (float.IsNaN(y) || float.IsInfinity(y))
                            {
                                Main.Log("Big bounding sphere, y-value is invalid (NaN or infinity)" + Environment.NewLine);
                                no_invalid_values = false;
                            }
                            if (float.IsNaN(z) || float.IsInfinity(z))
                            {
                                Main.Log("Big bounding sphere, z-value is invalid (NaN or infinity)" + Environment.NewLine);
                                no_invalid_values = false;
                            }
                            if (float.IsNaN(r) || float.IsInfinity(r))
                            {
                                Main.Log("Big bounding sphere, radius-value is invalid (NaN or infinity)" + Environment.NewLine);
                                no_invalid_values = false;
                            }
                        }

                        // Each axis grows by the sphere's box. For example, x = 1 and r = 2 widen
                        // x to at least -1 to 3.
                        if (top_x < x + r)
                            top_x = (x + r);
                        if (bottom_x > x - r)
                            bottom_x = (x - r);
                        if (top_y < y + r)
                            top_y = (y + r);
                        if (bottom_y > y - r)
                            bottom_y = (y - r);
                        if (top_z < z + r)
                            top_z = (z + r);
                        if (bottom_z > z - r)
                            bottom_z = (z - r);

                        if (no_invalid_values)
                        {
                            reader.BaseStream.Seek(16, SeekOrigin.Current); //Skip bounding sphere
                            // Bit 1 of the flags word makes each sphere 4 half values instead of
                            // 3.
                            UInt32 flags = reader.ReadUInt32();
                            reader.BaseStream.Seek(4, SeekOrigin.Current);

                            int dimensions = 3;
                            if ((flags & (1 << 1)) == (1 << 1))
                                dimensions = 4;

                            // The first bsphCount·4 half values are checked. Then bsphCount·4
                            // bytes are skipped, and after them come sphCount·dimensions sphere
                            // values.
                            for (int j = 0; j < bsphCount * 4; j++)
                            {
                                UInt16 testvalue = reader.ReadUInt16();
                                // In IEEE half precision, all five exponent bits set (mask 0x7C00)
                                // means infinity or NaN.
                                if ((testvalue & 0x7C00) == 0x7C00)
                                {
                                    Main.Log("Infinity or NaN value found among bounding spheres" + Environment.NewLine);

                                    no_invalid_values = false;
                                    break;
                                }
                            }

                            if (no_invalid_values)
                            {
                                reader.BaseStream.Seek(bsphCount * 4, SeekOrigin.Current);
                                for (int j = 0; j < sphCount * dimensions; j++)
                                {
                                    UInt16 testvalue = reader.ReadUInt16();
                                    if ((testvalue & 0x7C00) == 0x7C00)
                                    {
                                        Main.Log("Infinity or NaN value found among spheres" + Environment.NewLine);
                                        no_invalid_values = false;
                                        break;
                                    }
                                }
                            }
                        }

                        reader.Close();
                    }
                    stream.Close();
                }
            }

            // The extent is logged only when every value was finite and at least one file was
            // read; otherwise the MinValue and MaxValue starting bounds would appear.
            if (no_invalid_values && _banks.Count > 0)
            {
                Main.Log("x: " + bottom_x.ToString() + " to " + top_x.ToString() + Environment.NewLine);
                Main.Log("y: " + bottom_y.ToString() + " to " + top_y.ToString() + Environment.NewLine);
                Main.Log("z: " + bottom_z.ToString() + " to " + top_z.ToString() + Environment.NewLine);
            }

            Main.Log("Spheres:" + sphere_count.ToString() + Environment.NewLine);
            Main.Log("Bounding spheres:" + bounding_sphere_count.ToString() + Environment.NewLine);
            return no_invalid_values;
        }

        /// <summary>
        /// Uses the same parallel scheduler as create_cache, but builds the banks itself:
        /// cache_splits banks named _ifs_cache_i.tmp, one per split index. Every child gets mode
        /// escape with the scene, split, count and frame instead of an IFS file.
        /// </summary>
        public bool create_escape_time_cache(string scene_file, int anim)
        {
            _banks.Clear();

            string ifs_file = "escape";

            for (int i = 0; i < Program._param.cache_splits; i++)
            {
                mem_bank newbank = new mem_bank();
                newbank.filename = dir_manager.GetDataDir(dir_manager.data_cache, "_ifs_cache_" + i.ToString() + ".tmp");
                newbank.ifs_file = "";
                newbank.split = i;
                newbank.split_count = Program._param.cache_splits;
                _banks.Add(newbank);
            }

            console_process[] process = new console_process[Program._param.parallell_processes];
            Random cache_rnd = new Random(123456);
            
            string args;
            int bank_i = 0;
            for (; bank_i < Math.Min(_banks.Count, Program._param.parallell_processes); bank_i++)
            {
                Main.Log("Creating cache " + bank_i.ToString() + ":" + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                process[bank_i] = new console_process(true);

                args = ifs_file + " \"" + _banks[bank_i].filename + "\" \"" + scene_file + "\" " + _banks[bank_i].split.ToString() + " " + _banks[bank_i].split_count.ToString() + " " + anim.ToString();

                if (!process[bank_i].StartProcess(create_ifs_cache, args))
                    return false;
            }

            for (; bank_i < bank_count(); bank_i++)
            {
                bool wait_for_process = false;
                int subi = 0;
                for (; subi < Program._param.parallell_processes; subi++)
                {
                    if (process[subi] == null)
                    {
                        wait_for_process = true;
                        break;
                    }
                    else if (process[subi].HasExited())
                    {
                        if (process[subi].get_output)
                            Main.Log(process[subi].GetOutput());

                        if (process[subi].GetExitCode() != 0)
                            return false;

                        wait_for_process = true;
                        break;
                    }
                }

                if (!wait_for_process)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);

                    // Undoes the increment so the same bank waits for a free slot.
                    bank_i--;
                    continue;
                }

                Main.Log("Creating cache " + bank_i.ToString() + ":" + DateTime.Now.ToString(Program._param.timeformat) + Environment.NewLine);
                process[subi] = new console_process(true);

                args = ifs_file + " \"" + _banks[bank_i].filename + "\" \"" + scene_file + "\" " + _banks[bank_i].split.ToString() + " " + _banks[bank_i].split_count.ToString() + " " + anim.ToString();

                if (!process[subi].StartProcess(create_ifs_cache, args))
                {
                    return false;
                }
            }

            for (int i = 0; i < Program._param.parallell_processes; i++)
            {
                if (process[i] != null)
                {
                    process[i].WaitForExit();
                    if (process[i].get_output)
                        Main.Log(process[i].GetOutput());

                    if (process[i].GetExitCode() != 0)
                    {
                        Main.Log(process[i].GetArgs() + Environment.NewLine);

                        return false;
                    }
                    else
                    {
                        // On success, only slot 0's remaining output is logged.
                        if (i == 0)
                            Main.Log(process[i].GetOutput());
                    }
                }
            }

            Parameters.timings.StopTimer("IFS pass 2");

            return !Main.stop();
        }
    }
}
