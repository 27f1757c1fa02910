namespace StyrofoamIFS
{
    /// <summary>
    /// One sphere cache: the file it is written to, the IFS or point file it is built from, and the
    /// share of the points (split of split_count) it holds.
    /// </summary>
    public class mem_bank
    {
        public string filename;
        public string ifs_file;
        public string recursion;
        // 1 for an .xyz point file, 0 for an IFS file.
        public int ifs_file_type;
        public int split;
        public int split_count;
        // Zero unless a group line sets them.
        public Parameters.Vector3 offset;
        public Parameters.Vector3 rfactor;

        public mem_bank Clone()
        {
            return (mem_bank)MemberwiseClone();
        }
    }
}
