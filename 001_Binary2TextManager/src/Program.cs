/*
 * Runs a binary2text converter over the files in each subfolder of a bundle-data folder, with
 * subfolders handled in parallel. Main checks the arguments, picks the converter by version and
 * confirms it exists. Each task then deletes .resource and .resS files and converts the rest one
 * by one, each with a five-minute limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Binary2TextManager
{
	class Program
	{
		private static Dictionary<int, string> b2tDic = new Dictionary<int, string>{ { 5, "binary2text5.exe" }, {6, "binary2text6.exe"}, { 7, "binary2text7.exe" } };

		static void B2TSingle(string path, string binary2text)
		{
			foreach (var filePath in Directory.GetFiles(path))
			{
				if (filePath.EndsWith(".resource") || filePath.EndsWith(".resS"))
				{
					File.Delete(filePath);
				}
				else
				{
					var process = new Process
					{
						StartInfo = new ProcessStartInfo
						{
							FileName = AppDomain.CurrentDomain.BaseDirectory + binary2text,
							Arguments = "\"" + filePath + "\"",
							UseShellExecute = false,
							RedirectStandardInput = true,
							RedirectStandardOutput = true,
							CreateNoWindow = true
						}
					};

					process.Start();
					// Nothing uses the converter's output; it is read off as it comes so a full
					// pipe cannot block the converter.
					process.BeginOutputReadLine();
					// A converter still running after the limit is killed, so one file cannot
					// stall its subfolder's task.
					process.WaitForExit(300000);//5min*1000
					if (!process.HasExited)
						process.Kill();
					process.Close();
				}
			}
		}

		static void Main(string[] args)
		{
			// Accepted forms are no arguments, a version alone, or a folder followed by a version.
			if(args.Length > 2)
				return;

			var dir_path = args.Length == 2 ? args[0] : AppDomain.CurrentDomain.BaseDirectory + "BundleData";
			// A quoted folder argument loses its first and last characters.
			if (dir_path.StartsWith("\""))
				dir_path = dir_path.Substring(1, dir_path.Length - 2);

			if (!Directory.Exists(dir_path))
			{
				Console.WriteLine("dir not exist");
				return;
			}

			// Without a folder argument the version is the only one, and with no arguments the
			// newest converter, 7, is used.
			var ver = args.Length > 0 ? Convert.ToInt32(args[args.Length - 1]) : 7;
			// A version other than 5, 6 or 7 throws KeyNotFoundException here.
			var binary2text = b2tDic[ver];
			if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + binary2text))
			{
				Console.WriteLine("binary2text not exist");
				return;
			}

			var dirs = Directory.GetDirectories(dir_path);
			var options = new ParallelOptions();
			options.MaxDegreeOfParallelism = Environment.ProcessorCount;
			// Files lying directly in dir_path are not converted; only its subfolders are.
			Parallel.ForEach(dirs, options, dirPath => B2TSingle(dirPath, binary2text));
		}
	}
}
