/*
 * Runs an external extractor executable, located in the program's base directory, on the top-level
 * files of a bundle data directory in parallel, and writes a timestamped log. Main checks the
 * arguments, deletes subdirectories and files with listed extensions from the data directory, and
 * can load a CSV that maps file-name stems to original paths. It then hands each file to
 * ExtractSingle through Parallel.ForEach. The workers share the success and failure bags and the
 * log queue, and the queue is written to disk once, after the loop ends. Problems are reported as
 * numeric codes printed to standard output.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WebExtractManager
{
    internal class Program
    {
        private const string WebExtract = "WebExtract.exe";
        /// <summary>
        /// The failure limit is this value times the degree of parallelism; for example, 4 workers
        /// give a limit of 200.
        /// </summary>
        private const int MAX_ALLOWED_FAILED_PER_THREAD = 50;

        /// <summary>
        /// These values are printed to standard output by ParseCode; they are not returned as the
        /// process exit code.
        /// </summary>
        private enum ErrorCode
        {
            ARGS_COUNT_MISMATCH = 101,
            DIRECTORY_NOT_FOUND = 102,
            WEBEXTRACT_NOT_FOUND = 103,
            FAILED_COUNT_EXCEEDED = 304,
        }

        /// <summary>
        /// CleanDir matches these suffixes with case-sensitive EndsWith and deletes matching files
        /// before extraction starts.
        /// </summary>
        private static readonly string[] InvalidExt = { ".meta", ".doc", ".docx", ".xml", ".txt", ".csv", ".manifest", ".cs" };
        /// <summary>
        /// This starts as StreamWriter.Null, so LocalLog drops every message until Main opens the
        /// log file, including the messages CleanDir logs.
        /// </summary>
        private static StreamWriter _sw = StreamWriter.Null;
        private static ConcurrentQueue<string> _buffer = new ConcurrentQueue<string>();

        private static int ParseCode(Enum ec)
        {
            return Convert.ToInt32(ec);
        }

        private static void LocalLog(string log)
        {
            // This is a reference comparison with the Null writer: entries are queued only after
            // Main assigns a real writer.
            if (_sw.Equals(StreamWriter.Null)) return;

            string entry = String.Format("{0:g} : {1}", DateTime.Now, log);
            _buffer.Enqueue(entry);
        }

        /// <summary>
        /// Counts a run as a success unless the tool's output contains one of two error phrases; a
        /// timeout counts as a failure. It looks up the file-name stem in hashToName to log the
        /// original name. It stops the loop once failures reach the limit while there are still no
        /// successes.
        /// </summary>
        static void ExtractSingle(string path, ParallelLoopState loopState, ConcurrentBag<int> failedTotal, ConcurrentBag<int> succeedTotal, System.Collections.Generic.Dictionary<string, string> hashToName, int maxAllowedFailedCount)
        {
            var bundleName = Path.GetFileName(path);
            if (bundleName == null)
            {
                LocalLog("fail : bundleName == null for " + path);
                failedTotal.Add(1);
                return;
            }
            // Only the last extension is cut: "abc.bundle" becomes "abc" and "a.b.c" becomes
            // "a.b"; a name with no dot is left unchanged.
            var index = bundleName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
            if (index >= 0) bundleName = bundleName.Remove(index);

            var process = new Process
            {
                StartInfo =
                {
                    FileName = AppDomain.CurrentDomain.BaseDirectory + WebExtract,
                    Arguments = "\"" + path + "\"",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // The output is read while the tool runs, so a tool that fills the redirected pipe is
            // not blocked. Waits at most 60 s; on timeout the output is not used and the process
            // is killed below.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            bool exited = process.WaitForExit(60000);

            // This placeholder is logged only when the tool did not exit within the timeout.
            string output = "Not return!";

            if (exited)
            {
                output = outputTask.Result;

                // The output is lowercased before matching, so any other output, including empty
                // output, counts as a success.
                if (output.ToLower().Contains("error: can't read or not a unity web file") || output.ToLower().Contains("unable to read header from archive file"))
                {
                    failedTotal.Add(1);
                }
                else
                {
                    succeedTotal.Add(1);
                }

            }
            else
            {
                LocalLog("fail : waiting > 60 s for " + path);
                failedTotal.Add(1);
            }

            // This stays empty when no CSV was given or the stem is not in the map.
            string originalName = "";
            if (hashToName.ContainsKey(bundleName))
            {
                originalName = hashToName[bundleName];
            }
            LocalLog(string.Format("Original File : {0}", originalName));
            LocalLog("WebExtract return : \r\n" + output);


            // Kill applies only to the timed-out case; Close then releases the process handles.
            if (!process.HasExited) process.Kill();
            process.Close();

            // Each Add is one bag entry, so Count is the tally; several workers may call Stop,
            // which blocks new iterations while running ones finish.
            if (failedTotal.Count >= maxAllowedFailedCount && succeedTotal.Count == 0)
            {
                loopState.Stop();
            }
        }

        /// <summary>
        /// Works on top-level entries only: every subdirectory is deleted recursively, and files
        /// are deleted by suffix.
        /// </summary>
        static void CleanDir(string dataPath)
        {
            //清理不需要的文件
            var entries = Directory.GetFileSystemEntries(dataPath);
            foreach (var entry in entries)
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                    LocalLog("delete dir : " + entry);
                }
                if (InvalidExt.Any(entry.EndsWith))
                {
                    File.Delete(entry);
                    LocalLog("delete file : " + entry);
                }
            }
        }

        static void Main(string[] args)
        {
            // Zero, one or two arguments are accepted, but only with two are they used; a single
            // argument is ignored and the default BundleData directory applies.
            if (args.Length > 2)
            {
                Console.WriteLine(ParseCode(ErrorCode.ARGS_COUNT_MISMATCH));
                return;
            }
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + WebExtract))
            {
                Console.WriteLine(ParseCode(ErrorCode.WEBEXTRACT_NOT_FOUND));
                return;
            }
            var dataPath = args.Length == 2
                ? args[0]
                : AppDomain.CurrentDomain.BaseDirectory + "BundleData";

            // This drops the first and last characters, so "\"D:\\x\"" becomes D:\x.
            if (dataPath.StartsWith("\"")) dataPath = dataPath.Substring(1, dataPath.Length - 2);

            if (!Directory.Exists(dataPath))
            {
                Console.WriteLine(ParseCode(ErrorCode.DIRECTORY_NOT_FOUND));
                return;
            }
            CleanDir(dataPath);
            var hashToName = new System.Collections.Generic.Dictionary<string, string>();

            var dataTable = new DataTable();
            string csvPath = args.Length == 2 ? args[1] : null;
            try
            {
                // Fields are split on plain commas with no quote handling, and the header row must
                // contain index, brpath and bname columns.
                if (csvPath != null)
                using (StreamReader reader = new StreamReader(csvPath))
                {
                    // 读取CSV文件的标题行
                    string[] headerValues = reader.ReadLine().Split(',');
                    foreach (string header in headerValues)
                    {
                        dataTable.Columns.Add(header);
                    }

                    // 读取CSV文件的内容
                    while (!reader.EndOfStream)
                    {
                        string[] values = reader.ReadLine().Split(',');
                        DataRow dataRow = dataTable.NewRow();
                        // A row with fewer fields than the header throws here, so no map entries
                        // are built.
                        for (int i = 0; i < headerValues.Length; i++)
                        {
                            dataRow[i] = values[i];
                        }
                        dataTable.Rows.Add(dataRow);
                    }

                    foreach (DataRow row in dataTable.Rows)
                    {
                        var hash = row["index"].ToString();
                        var folder = row["brpath"].ToString();
                        var name = row["bname"].ToString();
                        var path = Path.Combine(folder, name);
                        // A duplicate index throws, which leaves only the entries added before it.
                        hashToName.Add(hash, path);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is printed and extraction continues with whatever map has been
                // built.
                Console.WriteLine(ex.ToString());
            }

            var logDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs\\WebExtractLogs");
            if (!Directory.Exists(logDirPath))
            {
                Directory.CreateDirectory(logDirPath);
            }

            // The file name is the current time down to the second, followed by "log.txt".
            var logPath = Path.Combine(logDirPath, DateTime.Now.ToString("yy-MM-dd-HH-mm-ss-") + "log.txt");
            _sw = new StreamWriter(logPath) { AutoFlush = false };
            LocalLog("Start WebExtract.");

            var assetPaths = Directory.GetFiles(dataPath);

            var failedTotal = new ConcurrentBag<int>();
            var succeedTotal = new ConcurrentBag<int>();

            var opt = new ParallelOptions();

            // For example, 8 logical processors give 4 workers and 1 processor gives 1.
            opt.MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2);
            int maxAllowedFailedCount = opt.MaxDegreeOfParallelism * MAX_ALLOWED_FAILED_PER_THREAD;

            // Do parallel
            Parallel.ForEach(assetPaths, opt, (bundlePath, loopState) =>
            {
                ExtractSingle(bundlePath, loopState, failedTotal, succeedTotal, hashToName, maxAllowedFailedCount);
            });

            LocalLog("WebExtract Succeeded " + succeedTotal.Count);
            LocalLog("WebExtract Failed " + failedTotal.Count);
            LocalLog("Parallel Max Degree of Parallelism " + opt.MaxDegreeOfParallelism);

            // This drains the queue in the order entries were added, so lines from parallel
            // workers are interleaved.
            while (_buffer.TryDequeue(out var line))
            {
                _sw.WriteLine(line);
            }
            _sw.Flush();

            // This is the same condition the workers check; here it makes the program report code
            // 304.
            if (failedTotal.Count >= maxAllowedFailedCount && succeedTotal.Count == 0)
            {
                Console.WriteLine(ParseCode(ErrorCode.FAILED_COUNT_EXCEEDED));
                return;
            }
        }
    }
}
