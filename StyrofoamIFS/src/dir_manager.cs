/*
 * Builds paths inside a data directory that the static constructor sets to the process's current
 * directory, with the data_* fields naming subfolders to pass as dir. GetDataDir creates a missing
 * subfolder before returning the file's path, so callers can write there at once.
 */
using System;
using System.IO;

namespace StyrofoamIFS
{
    public static class dir_manager
    {
        public static String datadir = "";
        public static String data_autosave = "autosave";
        public static String data_cache = "cache";
        public static String data_anim = "anim";
        public static String data_ifs = "ifs";
        public static String data_bin = "bin";
        public static String data_rnd = "rnd";
        public static String data_xyz = "xyz";

        public static String GetDataDir(String dir, String file)
        {
            if (!Directory.Exists(dir_manager.datadir + Path.DirectorySeparatorChar + dir))
            {
                Directory.CreateDirectory(dir_manager.datadir + Path.DirectorySeparatorChar + dir);
            }
            // An empty dir skips the middle part, so the path gets one separator instead of two.
            if (dir == "")
            {
                return dir_manager.datadir + Path.DirectorySeparatorChar + file;
            }
            else
            {
                return dir_manager.datadir + Path.DirectorySeparatorChar + dir + Path.DirectorySeparatorChar + file;
            }
        }

        public static Boolean DataDirExists(String dir)
        {
            return Directory.Exists(dir_manager.datadir + Path.DirectorySeparatorChar + dir);
        }

        static dir_manager()
        {
            // Runs before the first use of any member, so every path follows the working directory
            // at that moment.
            dir_manager.datadir = Environment.CurrentDirectory;
        }
    }
}
