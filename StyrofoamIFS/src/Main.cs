/*
 * Builds the main window: path fields, tile size, split and frame-range numbers, and one button
 * per job. Each button calls start_job and, if that succeeds, the matching anim_manager method
 * with the split counts. start_job copies the fields into the shared Program._param, reads
 * Program._scene when the job needs a scene, and writes user.config for a whole picture. The Stop
 * button only raises a flag that stop() reports. The static members reach the window through
 * main_form, so a Main must be built before Log, SetPic, stop, GetWidth or GetHeight run, and they
 * use the last Main built.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace StyrofoamIFS
{
    /// <summary>
    /// The main window: the files and sizes of a render, a button for each anim_manager job, the
    /// log and the last picture.
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// Set in the constructor; every static helper dereferences it, and building another Main
        /// replaces it.
        /// </summary>
        static Main main_form;
        /// <summary>
        /// Raised by stop_click, cleared only by start_job and read through stop(), so a job
        /// started without start_job sees whatever value was left.
        /// </summary>
        bool stop_request;

        TextBox ifs_file = new TextBox();
        TextBox scene_file = new TextBox();
        NumericUpDown width, height, width_splits, height_splits, start_anim, stop_anim;
        TextBox log_box = new TextBox();
        PictureBox picture = new PictureBox();
        anim_manager anim = new anim_manager();

        public Main()
        {
            main_form = this;
            Text = "StyrofoamIFS";
            Size = new Size(1000, 700);

            FlowLayoutPanel fields = new FlowLayoutPanel();
            fields.Dock = DockStyle.Top;
            fields.Height = 70;
            ifs_file.Width = scene_file.Width = 250;
            // The initial texts come from Program._param, so it must be filled before the window
            // is built; start_job later replaces these settings with full paths.
            ifs_file.Text = Program._param.ifs_file;
            scene_file.Text = Program._param.scene_file;
            add_field(fields, "IFS file", ifs_file);
            add_field(fields, "Scene file", scene_file);
            width = add_number(fields, "Width", Program._param.pic_width);
            height = add_number(fields, "Height", Program._param.pic_height);
            // The split counts always start at 1, whatever Program._param holds.
            width_splits = add_number(fields, "Width splits", 1);
            height_splits = add_number(fields, "Height splits", 1);
            start_anim = add_number(fields, "First frame", Program._param.movie_start_anim);
            stop_anim = add_number(fields, "Stop frame", Program._param.movie_stop_anim);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.Height = 35;
            add_button(buttons, "Render IFS", delegate
            {
                // start_job has just replaced Program._param.ifs_file with the full path, so the
                // job gets that path and not the raw field text.
                if (start_job(true))
                    anim.run_single(Program._param.ifs_file, Program._param.scene_file, (int)width_splits.Value, (int)height_splits.Value);
            });
            add_button(buttons, "Render movie", delegate
            {
                if (start_job(true))
                    anim.run_movie(Program._param.ifs_file, Program._param.scene_file, (int)width_splits.Value, (int)height_splits.Value);
            });
            add_button(buttons, "Retrace", delegate
            {
                if (start_job(true))
                    anim.run_retrace(Program._param.scene_file, (int)width_splits.Value, (int)height_splits.Value);
            });
            add_button(buttons, "Retrace movie", delegate
            {
                if (start_job(true))
                    anim.run_retrace_movie(Program._param.scene_file, (int)width_splits.Value, (int)height_splits.Value);
            });
            add_button(buttons, "Escape time", delegate
            {
                if (start_job(true))
                    anim.run_escape_time(Program._param.scene_file, (int)width_splits.Value, (int)height_splits.Value);
            });
            add_button(buttons, "Test caches", delegate
            {
                // Test and split read no scene, so start_job is told to skip it. run_test's bool
                // result goes straight to the log.
                if (start_job(false))
                    Log("Test caches: " + anim.run_test().ToString() + Environment.NewLine);
            });
            add_button(buttons, "Split caches", delegate
            {
                if (start_job(false))
                    anim.run_split();
            });
            add_button(buttons, "Stop", stop_click);

            log_box.Multiline = true;
            log_box.ScrollBars = ScrollBars.Vertical;
            log_box.Dock = DockStyle.Left;
            log_box.Width = 350;
            log_box.Name = "log_box";
            picture.Dock = DockStyle.Fill;
            picture.SizeMode = PictureBoxSizeMode.Zoom;

            // Docked controls are laid out from the last added to the first. So fields take the
            // top edge, buttons go below them and the log takes the left side. The picture, added
            // first, fills what is left.
            Controls.Add(picture);
            Controls.Add(log_box);
            Controls.Add(buttons);
            Controls.Add(fields);
        }

        void add_field(Control panel, string label, Control field)
        {
            Label text = new Label();
            text.Text = label;
            text.AutoSize = true;
            panel.Controls.Add(text);
            panel.Controls.Add(field);
        }

        NumericUpDown add_number(Control panel, string label, int value)
        {
            NumericUpDown number = new NumericUpDown();
            // Setting Value throws ArgumentOutOfRangeException outside 0 (the default Minimum) to
            // 100000, so a negative or larger value in Program._param stops the window from being
            // built.
            number.Maximum = 100000;
            number.Value = value;
            number.Width = 70;
            add_field(panel, label, number);
            return number;
        }

        void add_button(Control panel, string label, EventHandler click)
        {
            Button button = new Button();
            button.Text = label;
            button.AutoSize = true;
            button.Click += click;
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Clears the stop request, copies the fields into Program._param, reads the scene where the
        /// job takes one and writes user.config for a whole picture.
        /// </summary>
        bool start_job(bool takes_scene)
        {
            // Cleared first, so a stop pressed during an earlier job does not end this one.
            stop_request = false;
            // Full paths, since the helpers run in the bin folder.
            Program._param.ifs_file = Path.Combine(dir_manager.datadir, ifs_file.Text);
            // Path.Combine returns the second part unchanged when it is already rooted, so an
            // absolute path typed into a field is kept as is.
            Program._param.scene_file = Path.Combine(dir_manager.datadir, scene_file.Text);
            Program._param.movie_start_anim = (int)start_anim.Value;
            Program._param.movie_stop_anim = (int)stop_anim.Value;

            // If init rejects the scene, the job ends before user.config is written, and the
            // caller does not start the anim_manager method.
            if (takes_scene && !Program._scene.init(Program._param.scene_file))
            {
                Log("The scene file can't be read: " + Program._param.scene_file + Environment.NewLine);
                return false;
            }

            // Height comes first, as in the signature. Zero offsets and totals equal to the size
            // describe one tile covering the whole picture; for example, 64 x 48 gives offsets 0,
            // 0 and totals 64, 48.
            SaveUserConfig(GetHeight(), GetWidth(), 0, 0, GetHeight(), GetWidth());
            return true;
        }

        public void stop_click(object sender, EventArgs e)
        {
            stop_request = true;
            Log("Stop requested" + Environment.NewLine);
        }

        public static void Log(string text)
        {
            main_form.log_box.AppendText(text);
        }

        /// <summary>
        /// Shows a copy of the picture, so the file stays free to be written again.
        /// </summary>
        public static void SetPic(string file)
        {
            using (Image image = Image.FromFile(file))
                main_form.picture.Image = new Bitmap(image);
        }

        public static bool stop()
        {
            return main_form.stop_request;
        }

        public static int GetWidth()
        {
            return (int)main_form.width.Value;
        }

        public static int GetHeight()
        {
            return (int)main_form.height.Value;
        }

        /// <summary>
        /// Stores the picture sizes and writes user.config, the ray tracer's settings, as "key value"
        /// lines keyed by the param field names.
        /// </summary>
        public static void SaveUserConfig(int pic_height, int pic_width, int pic_height_offset, int pic_width_offset, int pic_height_total, int pic_width_total)
        {
            // p is the same object as Program._param, so these sizes stay set there for whatever
            // reads them next.
            Parameters.param p = Program._param;
            p.pic_height = pic_height;
            p.pic_width = pic_width;
            p.pic_height_offset = pic_height_offset;
            p.pic_width_offset = pic_width_offset;
            p.pic_height_total = pic_height_total;
            p.pic_width_total = pic_width_total;

            string config = "";
            // Each key must name a public field of param, or GetField returns null and the call
            // throws. Values are formatted with the invariant culture, so decimals use '.' on any
            // system; for example, pic_width 64 becomes the line "pic_width 64".
            foreach (string key in new string[] { "pic_width", "pic_height", "pic_width_offset", "pic_height_offset", "pic_width_total", "pic_height_total", "cuda", "opencl_platform", "opencl_device", "cl_iter", "cl_build_options" })
                config += key + " " + Convert.ToString(typeof(Parameters.param).GetField(key).GetValue(p), CultureInfo.InvariantCulture) + Environment.NewLine;
            // The whole file is rewritten on every call, so a later call with tile sizes replaces
            // the whole-picture values that start_job wrote.
            File.WriteAllText(dir_manager.GetDataDir("", "user.config"), config);
        }
    }
}
