/*
 * Wraps a Process for the native tools. It starts the process hidden, with stdout redirected and
 * data_bin as the working directory. When built with getoutput, non-empty stdout lines are
 * collected asynchronously into output until GetOutput returns and clears them. Otherwise the
 * caller reads process.StandardOutput itself, since .NET does not allow synchronous and
 * asynchronous reads on one stream.
 */
using System;
using System.Diagnostics;

namespace StyrofoamIFS
{
    public class console_process
    {
        public Process process;
        public string output;
        public bool get_output;
        // The handler appends on the reader thread while GetOutput takes and clears on the caller's.
        private readonly object output_lock = new object();

        public console_process(bool getoutput = false)
        {
            process = new Process();
            get_output = getoutput;
        }

        /// <summary>
        /// Resets output first. If the start fails or throws, it logs the tool name and arguments
        /// and returns false.
        /// </summary>
        public bool StartProcess(string filename, string args)
        {
            output = "";

            process.StartInfo.FileName = filename;
            process.StartInfo.Arguments = args;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WorkingDirectory = dir_manager.GetDataDir(dir_manager.data_bin, "");

            // The handler must be attached before Start, and BeginOutputReadLine must be called
            // after it.
            if (get_output)
                process.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;
            
            try
            {
                if (!process.Start())
                    return false;
            }
            catch(Exception e)
            {
                Main.Log("StartProcess failed" + Environment.NewLine);
                Main.Log(e.Message + Environment.NewLine);
                Main.Log("Filename:" + filename + Environment.NewLine);
                Main.Log("Args:" + args + Environment.NewLine);
                return false;
            }

            if (get_output)
                process.BeginOutputReadLine();

            return true;
        }

        public bool HasExited()
        {
            return process.HasExited;
        }

        public void OutputHandler(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream, and empty lines are dropped as well.
            if (e.Data != null && e.Data.Length > 0)
                lock (output_lock)
                    output = output + e.Data + Environment.NewLine;
        }

        public string GetArgs()
        {
            return process.StartInfo.Arguments;
        }

        public string GetOutput()
        {
            lock (output_lock)
            {
                string tmp = output;
                output = "";
                return tmp;
            }
        }

        /// <summary>
        /// Only valid after the process has exited, since Process.ExitCode throws before that.
        /// </summary>
        public int GetExitCode()
        {
            return process.ExitCode;
        }

        public void WaitForExit()
        {
            process.WaitForExit();
        }
    }
}
