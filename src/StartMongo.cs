/*
 * Registers and starts a local MongoDB Windows service when the setup package commits, and removes
 * that service on uninstall. Commit builds the mongod command from the installer's "commondata"
 * and "targetdir" parameters. It writes setup.bat and uninstall.bat with the same commands into
 * the install directory. It then runs mongod to register the service and starts it through sc.
 * Both overrides swallow every exception, so a failed step never aborts the install or uninstall.
 * The two ExecuteCommand overloads run a process hidden, wait for it, and echo its output and exit
 * code.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Text;

namespace QUALAVEX.Mongo.Start
{
    [RunInstaller(true)]
    public class StartMongo : Installer
    {
        /// <summary>
        /// Designer container that InitializeComponent fills and Dispose releases.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public StartMongo()
        {
            InitializeComponent();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            try
            {
                // Keeps only the text before the first '|', or the whole value if there is none;
                // for example "C:\Data\|x" gives "C:\Data\".
                var commonDataDir = Context.Parameters["commondata"].Split('|')[0];


                var instDir = Context.Parameters["targetdir"].Split('|')[0];

                // Plain concatenation, so targetdir must end with a path separator or the file
                // names merge into the folder name.
                var bat = instDir + "setup.bat";
                var undbat = instDir + "uninstall.bat";


                // Quoted so the line still works in the batch file if the path has spaces.
                var cmd = "\"" + instDir + "bin\\mongod.exe\"";
                var arguments = "--install  --bind_ip=127.0.0.1 --serviceName=QUALAVEX.MongoDB --serviceDisplayName=QUALAVEX.MongoDB --dbpath=\"" + commonDataDir + "data\" --logpath=\"" + commonDataDir + "logs\\mongo.log\"";

                //创建文件
                //两个BAT文件
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine(cmd + " " + arguments);
                sb.AppendLine("sc config QUALAVEX.MongoDB start= auto");
                sb.AppendLine("sc start QUALAVEX.MongoDB");

                // Deleting first means AppendAllText writes only this run's commands instead of
                // adding to an older file.
                if (System.IO.File.Exists(bat))
                    System.IO.File.Delete(bat);
                System.IO.File.AppendAllText(bat, sb.ToString());


                var sb2 = new StringBuilder();
                sb2.AppendLine("@echo off");
                sb2.AppendLine("sc stop QUALAVEX.MongoDB");
                sb2.AppendLine("sc delete QUALAVEX.MongoDB");
                if (System.IO.File.Exists(undbat))
                    System.IO.File.Delete(undbat);
                System.IO.File.AppendAllText(undbat, sb2.ToString());


                // Runs mongod directly rather than through cmd.exe; the quotes added above are
                // trimmed inside ExecuteCommand.
                ExecuteCommand(cmd, arguments, false);
                //重新启动
                ExecuteCommand("sc start QUALAVEX.MongoDB");
            }
            catch (Exception)
            {
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            try
            {
                ExecuteCommand("sc stop QUALAVEX.MongoDB");
                ExecuteCommand("sc delete QUALAVEX.MongoDB");

            }
            catch
            {

            }
        }

        static void ExecuteCommand(string exeFile, string arguments, bool shellexe)
        {
            // ProcessStartInfo wants the file name without quotes, so the ones from Commit are
            // stripped here.
            ProcessStartInfo info = new ProcessStartInfo(exeFile.Trim('"'), arguments);
            info.CreateNoWindow = true;
            // Redirecting output needs UseShellExecute false; passing true makes Process.Start
            // throw.
            info.UseShellExecute = shellexe;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            process.WaitForExit();

            string outputmsg = process.StandardOutput.ReadToEnd();
            string errormsg = process.StandardError.ReadToEnd();
            int exitcode = process.ExitCode;
            Console.WriteLine("output>>" + (String.IsNullOrEmpty(outputmsg) ? "(none)" : outputmsg));
            Console.WriteLine("error>>" + (String.IsNullOrEmpty(errormsg) ? "(none)" : errormsg));
            Console.WriteLine("ExitCode: " + exitcode.ToString(), "ExecuteCommand");
            process.Close();
        }

        static void ExecuteCommand(string command)
        {
            // With /S, cmd removes only the outer quotes and runs the inner command text as
            // written.
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/S /C \"" + command + "\"");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            process.WaitForExit();

            string outputmsg = process.StandardOutput.ReadToEnd();
            string errormsg = process.StandardError.ReadToEnd();
            int exitcode = process.ExitCode;
            Console.WriteLine("output>>" + (String.IsNullOrEmpty(outputmsg) ? "(none)" : outputmsg));
            Console.WriteLine("error>>" + (String.IsNullOrEmpty(errormsg) ? "(none)" : errormsg));
            Console.WriteLine("ExitCode: " + exitcode.ToString(), "ExecuteCommand");
            process.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
