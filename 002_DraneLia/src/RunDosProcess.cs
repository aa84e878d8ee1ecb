/*
 * Runs a console program with no window, passing each line of its standard output to OnLine and
 * its exit code to OnProcessExit, both tagged with the Guid given at construction. When a Window
 * is supplied, both callbacks are queued on that window's dispatcher, so handlers may touch the
 * UI. Otherwise they run on whatever thread raised the process event. Standard input is redirected
 * so that WriteLine can send text to the program. Run must come before WriteLine, Kill or
 * IsRunning, since those use the process it creates.
 */
using System;
using System.Windows.Threading;
using System.Windows;

namespace DraneLia
{
    public class RunDosProcess
    {
        public delegate void LineHandler(Guid id, string line);
        public delegate void ProcessExitHandler(Guid id, int exitCode);

        public LineHandler OnLine;
        public ProcessExitHandler OnProcessExit;

        System.Diagnostics.Process p;
        Guid id = Guid.Empty;
        Window win;

        public RunDosProcess(Guid id_, Window win_)
        {
            id = id_;
            win = win_;
        }

        public bool Run(string procName, string procArgs)
        {
            // Each instance starts at most one process; a second Run returns false.
            if (p != null) return false;
            p = new System.Diagnostics.Process();

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = procName;
            p.StartInfo.Arguments = procArgs;
            p.StartInfo.CreateNoWindow = true;
            // Without this the Exited event is not raised.
            p.EnableRaisingEvents = true;
            p.Exited += new EventHandler(this.OnProcessExited);

            p.StartInfo.RedirectStandardOutput = true;
            p.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(OutDataReceivedEventHandler);
            p.StartInfo.RedirectStandardInput = true;

            p.Start();
            // Asynchronous line reading can only begin after Start; it raises OutputDataReceived
            // once per line.
            p.BeginOutputReadLine();

            // AutoFlush sends each WriteLine to the program at once instead of leaving it in the
            // buffer.
            p.StandardInput.AutoFlush = true;

            return true;
        }

        public void WriteLine(string line)
        {
            p.StandardInput.WriteLine(line);
        }

        public void Kill()
        {
            p.Kill();
        }

        public bool IsRunning()
        {
            return !p.HasExited;
        }


        /// <summary>
        /// When the output stream closes, this event fires once more with Data null, so OnLine can
        /// receive a null line.
        /// </summary>
        private void OutDataReceivedEventHandler(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (win != null)
            {
                Dispatcher disp = win.Dispatcher;
                disp.BeginInvoke(OnLine, id, e.Data);
            }
            else
            {
                OnLine(id, e.Data);
            }
        }

        private void OnProcessExited(object sender, System.EventArgs e)
        {
            if (win != null)
            {
                Dispatcher disp = win.Dispatcher;
                disp.BeginInvoke(OnProcessExit, id, p.ExitCode);
            }
            else
            {
                OnProcessExit(id, p.ExitCode);
            }
        }
    }
}
