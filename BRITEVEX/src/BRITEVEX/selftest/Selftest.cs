using System.Diagnostics;
using Fennerex.Utility.Platform;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BRITEVEX.selftest
{
	public class Selftest
	{
		private const string scriptName = "/mnt/service/home/root/hwtest.sh";
		private string processName;
		private string baseArguments =  "";

		public Selftest(){

			// Off Linux without a debugger, processName stays null and RunTest cannot start a
			// process.
			if (Info.IsLinux)
			{
				processName = scriptName;
				baseArguments = Quoted("{0}");
			}
            else
            {
				if (Debugger.IsAttached)
				{
					processName = Path.Combine(@"C:\Program Files\PuTTY\plink.exe");
					// The remote path is quoted as one argument so the remote shell gets the
					// script and the test name together.
					baseArguments = "-pw PASSWORD serviceuser@192.168.50.11 " + Quoted("/mnt/service/home/root/hwtest.sh {0}");
				}
			}
		}

		private string Quoted(string value) => "\"" + value + "\"";

		public bool RunTest(string testName, out string output)
		{
			using var process = new Process();

			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.FileName = processName;
			// The test name stays one argument even with spaces, such as "test_USB CLS": on Linux
			// the script gets it directly, through plink it is quoted twice for the remote shell.
			process.StartInfo.Arguments = Info.IsLinux ? Quoted(testName) : string.Format(baseArguments,Quoted(Quoted(testName)));

			process.Start();
			// Standard error is drained in the background, so the script cannot block on a full
			// stderr pipe while standard output is read to the end.
			process.BeginErrorReadLine();

			// Synchronously read the standard output of the spawned process.
			System.IO.StreamReader reader = process.StandardOutput;
			output = reader.ReadToEnd();
			// ANSI escape sequences for cursor movement and colour are stripped so the output can
			// be parsed, for example as catalogue JSON.
			output = Regex.Replace(output, "\\e\\[(\\d+;)*(\\d+)?[ABCDHJKfmsu]", "").Trim();

			Trace.WriteLine(output);

			// Output is read to the end before waiting, so the process cannot block on a full
			// stdout pipe.
			if (!process.WaitForExit(5000))
			{
				process.Kill(true);
				return false;
			}
			return process.ExitCode == 0;

		}
	}
}
