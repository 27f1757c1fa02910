/*
 * Loads a plain-text parameter file into a string dictionary and converts entries on request, next
 * to a class of setting fields with defaults. paramreader.init must run first: it clears the
 * table, seeds "iterations" with "1000", then stores each line as a key and value, so a later line
 * for the same key overrides an earlier one or the seed. The typed getters parse the stored text
 * with the invariant culture, so decimals use a point, and return zero, an empty string or false
 * for an absent key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Parameters
{
    public class param
    {
        public int movie_start_anim; 
        public int cuda;
		public int opencl_platform;
		public int opencl_device;
		public int pic_width_offset; 
		public int pic_height_offset; 
		public string cl_build_options;

        public int test;

        // defaults :

        public int parallell_processes = 8;
        public int cache_splits = 8;
        public int cl_iter = 5000000; // iterations for opencl
        public int movie_stop_anim = 10;
        public int movie_anim_speed = 1;
        public int pic_width = 800; 
        public int pic_height = 600;
        public int pic_width_total = 800;
        public int pic_height_total = 600;

        public string timeformat = "HH:mm:ss";
        public string ifs_file = "";
        public string scene_file = "";

        public string notepad = "notepad.exe";

    }

    public class paramreader
    {
        /// <summary>
        /// Maps keys to their raw value text; values are parsed only when a getter asks for them.
        /// </summary>
        Dictionary<string,string> _param = new Dictionary<string,string>();

        public bool init(string parameterfile)
        {
            // Any exception while opening or reading the file makes init return false and keeps
            // the entries stored up to that point.
            try
            {
                _param.Clear();
                _param.Add("iterations", "1000");
                string s;
                using (StreamReader file = new StreamReader(parameterfile))
                {
                    while ((s = file.ReadLine()) != null)
                    {
                        s = s.Trim();
                        // Because the whole line is lowercased, getters must be called with
                        // lowercase names, and string values such as file names come back
                        // lowercased.
                        s = s.ToLower();
                        // Text from the first // onward is dropped, so "pic_width 640 // wide"
                        // keeps "pic_width 640".
                        if (s.Contains("//"))
                            s = s.Substring(0, s.IndexOf("//"));
                        // Length of the first word, for example 7 for "cl_iter 5000000", which
                        // splits the line into key and value.
                        int key_length = s.TakeWhile(c => !char.IsWhiteSpace(c)).Count();
                        string key = s.Substring(0, key_length).Trim();
                        string value = s.Substring(key_length, s.Length - key_length).Trim();
                        // A blank or comment-only line yields an empty key with an empty value,
                        // which is stored like any other entry.
                        if (_param.ContainsKey(key))
                            _param[key] = value;
                        else
                            _param.Add(key, value);
                    }
                    file.Close();
                }
            }
            catch { return false; }
            return true;
        }

        public float get_float(string parameter)
        {
            // A stored value that is not a valid number throws from Parse instead of returning the
            // default.
            if (_param.ContainsKey(parameter))
                return float.Parse(_param[parameter], CultureInfo.InvariantCulture);
            return 0.0f;
        }

        public double get_double(string parameter)
        {
            if (_param.ContainsKey(parameter))
                return double.Parse(_param[parameter], CultureInfo.InvariantCulture);
            return 0.0;
        }

        public string get_string(string parameter)
        {
            if (_param.ContainsKey(parameter))
                return _param[parameter];
            return "";
        }

        public int get_int(string parameter)
        {
            if (_param.ContainsKey(parameter))
                return int.Parse(_param[parameter], CultureInfo.InvariantCulture);
            return 0;
        }

        public long get_long(string parameter)
        {
            if (_param.ContainsKey(parameter))
                return long.Parse(_param[parameter], CultureInfo.InvariantCulture);
            return 0;
        }

        public bool get_bool(string parameter)
        {
            // bool.Parse accepts only true or false, ignoring case, so a value such as 1 or yes
            // throws.
            if (_param.ContainsKey(parameter))
                return bool.Parse(_param[parameter]);
            return false;
        }

        public Vector4 get_vec4(string parameter)
        {
            Vector4 m = new Vector4();
            if (_param.ContainsKey(parameter))
            {
                // Splits on commas and fills at most the first four entries of _v in order:
                // "1,2,3" sets three, and a fifth value is ignored.
                string [] res_split = _param[parameter].Split(new Char [] {','});
                for (int i=0; i<Math.Min(4,res_split.Count()); i++)
                    m._v[i] = float.Parse(res_split[i], CultureInfo.InvariantCulture);
            }
            return m;
        }

    }
}
