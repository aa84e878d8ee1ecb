/*
 * Runs a console program with no window and with standard input and output redirected. Each output
 * line and the exit code are relayed to the OnLine and OnProcessExit delegates, tagged with id.
 * When a window is given, they are marshalled asynchronously onto its dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace DraneLia
{
    public class RunDosProcess
    {
        private Process p = null;
        private int id = -1;
        private Window win = null;

        public RunDosProcess(int id_, Window win_)
        {
            id = id_;
            win = win_;
        }

        public delegate void LineHandler(int id, string line);
        public delegate void ProcessExitHandler(int id, int exitCode);
        public LineHandler OnLine = null;
        public ProcessExitHandler OnProcessExit = null;
        
        
        public bool Run(string procName, string procArgs)
        {
            // One process per object: a second Run returns false.
            if(p!=null)
                return false;

            p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = procName;
            p.StartInfo.Arguments = procArgs;
            p.StartInfo.CreateNoWindow = true;

            p.EnableRaisingEvents = true;
            p.Exited += new EventHandler(OnProcessExited);

			p.StartInfo.RedirectStandardOutput = true;
            p.OutputDataReceived += new DataReceivedEventHandler(OutDataReceivedEventHandler);

            p.StartInfo.RedirectStandardInput = true;
            p.Start();

            p.BeginOutputReadLine();
            // AutoFlush makes each WriteLine reach the child immediately.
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

        

        /// <summary>
        /// Runs on a pool thread; when the output stream closes, e.Data is null, which OnLine
        /// receives like any line.
        /// </summary>
        private void OutDataReceivedEventHandler(Object sender, DataReceivedEventArgs e)
        {
            if (win != null)
                win.Dispatcher.BeginInvoke(OnLine, id, e.Data);
            else
                OnLine(id, e.Data);
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            if (win != null)
                win.Dispatcher.BeginInvoke(OnProcessExit, id, p.ExitCode);
            else
                OnProcessExit(id, p.ExitCode);
        }
    }
}
