/*
 * Sets up the cache banks for a single IFS or .xyz file. read_ifsfile replaces _banks with one
 * bank per cache split. All banks read the same source, each with its own cache file and share i
 * of cache_splits. create_cachelist then writes one line per bank in that order. A cache_splits of
 * 0 gives no banks and an empty list.
 */
using System;
using System.IO;

namespace StyrofoamIFS
{
    /// <summary>
    /// Caches of a single .ifs or .xyz file, split into cache_splits banks.
    /// </summary>
    public class cache_manager_ifs : cache_manager
    {
        protected override void read_ifsfile(string ifs_file)
        {
            _banks.Clear();
            for (int i = 0; i < Program._param.cache_splits; i++)
            {
                mem_bank newbank = new mem_bank();
                newbank.filename = dir_manager.GetDataDir(dir_manager.data_cache, "_ifs_cache_" + i.ToString() + ".tmp");
                newbank.ifs_file = ifs_file;
                // The check ignores case, so .XYZ counts too; every other name keeps the default
                // type 0.
                if (ifs_file.ToLower().EndsWith(".xyz"))
                    newbank.ifs_file_type = 1;
                newbank.split = i;
                newbank.split_count = Program._param.cache_splits;
                _banks.Add(newbank);
            }
        }

        /// <summary>
        /// One line per bank: the cache file name and ';'.
        /// </summary>
        protected override bool create_cachelist(string filename, int seed)
        {
            try
            {
                using (StreamWriter stream = new StreamWriter(filename))
                {
                    for (int i = 0; i < _banks.Count; i++)
                        stream.WriteLine(_banks[i].filename + ";");
                }
            }
            catch
            {
                // Any failure to create or write the list file gives false.
                return false;
            }
            return true;
        }
    }
}
