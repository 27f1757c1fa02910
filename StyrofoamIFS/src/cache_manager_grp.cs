/*
 * Reads a group file that lists several .ifs or .xyz files and expands each line into a grid of
 * banks, then writes the cache list with a random position per bank. A line holds a file name,
 * whitespace, and comma fields: two grid counts, recursion values separated by ';', and optionally
 * three offset values and three rfactor values. Lines whose first word doesn't end in .ifs or .xyz
 * are skipped.
 */
using System;
using System.Linq;
using System.IO;
using System.Globalization;

namespace StyrofoamIFS
{
    public class cache_manager_grp : cache_manager
    {
        protected override void read_ifsfile(string ifs_file)
        {
            int j = 0;
            _banks.Clear();
            string line;
            using (StreamReader reader = new StreamReader(ifs_file))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines are lowercased before parsing, so the file name used in the path is
                    // lowercase too, and text after // is dropped.
                    line = line.Trim().ToLower();
                    if (line.Contains("//"))
                        line = line.Substring(0, line.IndexOf("//"));

                    // The file name runs up to the first whitespace; empty or comment-only lines
                    // give a name shorter than four characters and are skipped.
                    int i = line.TakeWhile(c => !Char.IsWhiteSpace(c)).Count();
                    string file = line.Substring(0, i).Trim();

                    if(file.Length >= 4)
                    {
                        if (file.Substring(file.Length - 4).ToLower() == ".ifs" || file.Substring(file.Length - 4).ToLower() == ".xyz")
                        {
                            string[] fields = line.Substring(i, line.Length - i).Trim().Split(',');

                            // Example: "a.ifs 2,3,1;2" makes 2·3 = 6 banks with split 0 to 2 of 3
                            // and recursion "1,2". They are numbered by a running j across all
                            // lines, so cache file names never repeat.
                            int horcount = int.Parse(fields[0].Trim(), CultureInfo.InvariantCulture);
                            int vercount = int.Parse(fields[1].Trim(), CultureInfo.InvariantCulture);
                            string rec = string.Join(",", fields[2].Split(';'));
                            for (int horcounter = 0; horcounter < horcount; horcounter++)
                            {
                                for (int vercounter = 0; vercounter < vercount; vercounter++)
                                {
                                    mem_bank newbank = new mem_bank();

                                    newbank.split = vercounter;
                                    newbank.split_count = vercount;
                                    newbank.filename = dir_manager.GetDataDir(dir_manager.data_cache, "_ifs_cache_" + j.ToString() + ".tmp");
                                    newbank.ifs_file = dir_manager.GetDataDir(dir_manager.data_ifs, file);
                                    if (file.Substring(file.Length - 4).ToLower() == ".xyz")
                                        newbank.ifs_file_type = 1;

                                    newbank.recursion = rec;
                                    // The offset needs fields 3 to 5 and rfactor needs fields 6 to
                                    // 8; otherwise the bank keeps its defaults.
                                    if (fields.Count() >= 6)
                                        newbank.offset = new Parameters.Vector3(float.Parse(fields[3].Trim(), CultureInfo.InvariantCulture), float.Parse(fields[4].Trim(), CultureInfo.InvariantCulture), float.Parse(fields[5].Trim(), CultureInfo.InvariantCulture));
                                    if (fields.Count() >= 9)
                                        newbank.rfactor = new Parameters.Vector3(float.Parse(fields[6].Trim(), CultureInfo.InvariantCulture), float.Parse(fields[7].Trim(), CultureInfo.InvariantCulture), float.Parse(fields[8].Trim(), CultureInfo.InvariantCulture));

                                    _banks.Add(newbank);
                                    j++;
                                }
                            }
                        }
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Writes one line per bank as filename;x;y;z;recursion;. x and y vary around the offset by
        /// up to half of rfactor on each side, while z runs from offset.Z up to offset.Z +
        /// rfactor.Z. Example: rfactor.X 2 and offset.X 5 give x in [4, 6). Any exception returns
        /// false.
        /// </summary>
        protected override bool create_cachelist(string filename, int seed)
        {
            try
            {
                StreamWriter stream = new StreamWriter(filename);
                Random rnd = new Random(seed);

                for (int i = 0; i < _banks.Count; i++)
                {
                    string data = _banks[i].filename + ";";
                    double v = (rnd.NextDouble() - 0.5) * _banks[i].rfactor.X + _banks[i].offset.X;
                    data += v.ToString(CultureInfo.InvariantCulture) + ";";
                    v = (rnd.NextDouble() - 0.5) * _banks[i].rfactor.Y + _banks[i].offset.Y;
                    data += v.ToString(CultureInfo.InvariantCulture) + ";";
                    v = (rnd.NextDouble()) * _banks[i].rfactor.Z + _banks[i].offset.Z;
                    data += v.ToString(CultureInfo.InvariantCulture) + ";";

                    data += _banks[i].recursion + ";";

                    stream.WriteLine(data);
                }

                stream.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
