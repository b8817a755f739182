/*
 * Exercises the Gzip engine end to end: each start call returns a code at once, and the finish
 * callback later reports the job's code through the Windows Forms message loop. The constructor
 * registers callbacks that record every finish code and progress value, and Pump drives the loop
 * until the expected number of finishes has arrived. Each test gets its own temporary folder,
 * which Dispose deletes. The last test runs the Example program as a separate process under mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using GzipClass;
using Xunit;
namespace Tests
{
	/// <summary>
	/// One class: the engine's state is process-wide, and xunit runs classes in parallel.
	/// </summary>
	public class GzipTests : IDisposable
	{
		private string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		private Gzip gzip = new Gzip();
		private List<int> codes = new List<int>();
		private List<int> progress = new List<int>();
		/// <summary>
		/// Number of progress values seen when the latest finish ran, so a test can tell reports
		/// made before the finish from those made after it.
		/// </summary>
		private int progressAtFinish;

		public GzipTests()
		{
			gzip.passfinish(delegate(int ReturnValue, string ReturnString) { codes.Add(ReturnValue); progressAtFinish = progress.Count; });
			gzip.passprogress(delegate(int ProgressValue) { progress.Add(ProgressValue); });
			// Windows Forms starts on its first use, which would hold up a job's start.
			Application.DoEvents();
		}

		public void Dispose() { Directory.Delete(dir, true); }

		private string Input(string name, byte[] data)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllBytes(path, data);
			return path;
		}

		// Random bytes don't compress, so a job on a few MB of them takes a while.
		private static byte[] Noise(int size)
		{
			byte[] data = new byte[size];
			// The fixed seed makes the data the same on every run.
			new Random(1).NextBytes(data);
			return data;
		}

		// Pumps the message loop until the finish callback has run count times, or for ms.
		private void Pump(int count, int ms = 20000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// A timeout returns quietly and leaves the shortfall for the assertions that follow to
			// catch.
			while (codes.Count < count && watch.ElapsedMilliseconds < ms)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		[Fact]
		public void CompressThenUncompressGivesTheInputBack()
		{
			byte[] data = Noise(3000000);
			// A third of zeros, so that deflate does more than store.
			Array.Clear(data, 0, 1000000);
			string input = Input("in", data), packed = Path.Combine(dir, "in.gz"), back = Path.Combine(dir, "back");
			Assert.Equal(0, gzip.Compress(input, packed, 9));
			Pump(1);
			Assert.Equal(new[] { 0 }, codes);
			// Progress reported before the finish stays within 0 to 98, and exactly one 100
			// follows the finish.
			Assert.All(progress.GetRange(0, progressAtFinish), p => Assert.InRange(p, 0, 98));
			Assert.Equal(new[] { 100 }, progress.GetRange(progressAtFinish, progress.Count - progressAtFinish));
			MemoryStream decoded = new MemoryStream();
			using (GZipStream stream = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress))
				stream.CopyTo(decoded);
			Assert.Equal(data, decoded.ToArray());
			Assert.Equal(0, gzip.Uncompress(packed, back));
			Pump(2);
			Assert.Equal(new[] { 0, 0 }, codes);
			Assert.Equal(data, File.ReadAllBytes(back));
		}

		[Fact]
		public void PauseHoldsAJobAndResumeLetsItFinish()
		{
			string input = Input("in", Noise(8000000));
			Assert.Equal(0, gzip.Compress(input, input + ".gz", 9));
			// Half a second of pumping while paused must produce no finish; a second start is
			// refused with 2 and reports 13 at once, and the held job then ends with 0 after
			// resume.
			gzip.pause();
			Pump(1, 500);
			Assert.Empty(codes);
			Assert.Equal(2, gzip.Compress(input, input + ".2.gz", 9));
			Assert.Equal(new[] { 13 }, codes);
			gzip.resume();
			Pump(2);
			Assert.Equal(new[] { 13, 0 }, codes);
		}

		[Fact]
		public void CancelEndsAJobEarly()
		{
			byte[] data = Noise(8000000);
			string input = Input("in", data);
			Assert.Equal(0, gzip.Compress(input, input + ".gz", 9));
			// The cancelled job still finishes with 0.
			gzip.cancel();
			Pump(1);
			Assert.Equal(new[] { 0 }, codes);
			// A full run's output of noise is longer than the noise.
			Assert.InRange(new FileInfo(input + ".gz").Length, 0, data.Length / 2);
		}

		[Fact]
		public void ErrorsAreReportedWithTheirCodes()
		{
			string text = Input("text", new byte[] { 65, 66, 67 }), nowhere = Path.Combine(dir, "no", "out");
			MemoryStream packed = new MemoryStream();
			using (GZipStream stream = new GZipStream(packed, CompressionMode.Compress))
				stream.Write(new byte[] { 65, 66, 67 }, 0, 3);
			byte[] bad = packed.ToArray();
			// The gzip trailer ends with a 4-byte CRC32 and a 4-byte length, so this flips a bit
			// in the CRC and leaves the deflate data intact.
			bad[bad.Length - 8] ^= 1;
			// Level 0 is refused with 3 and reports 12 at once; every other failure starts with 0
			// and shows up only as a later finish code, in the order listed at the end.
			Assert.Equal(3, gzip.Compress(text, text + ".gz", 0));
			Assert.Equal(0, gzip.Compress(Path.Combine(dir, "missing"), text + ".gz", 9));
			Pump(2);
			Assert.Equal(0, gzip.Uncompress(text, text + ".out"));
			Pump(3);
			Assert.Equal(0, gzip.Uncompress(Input("bad.gz", bad), text + ".out"));
			Pump(4);
			Assert.Equal(0, gzip.Compress(text, nowhere, 9));
			Pump(5);
			Assert.Equal(0, gzip.Uncompress(Input("good.gz", packed.ToArray()), nowhere));
			Pump(6);
			Assert.Equal(new[] { 12, 7, 9, 14, 10, 11 }, codes);
		}

		private string Example(string folder, string arguments)
		{
			// Runs Example.exe under mono in the given folder and returns everything it wrote to
			// standard output.
			ProcessStartInfo start = new ProcessStartInfo("mono", "Example.exe " + arguments);
			start.WorkingDirectory = folder;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void ExampleShowsAboutAndRefusesWithoutTheEngine()
		{
			string here = AppDomain.CurrentDomain.BaseDirectory;
			Assert.Contains(gzip.controlname(), Example(here, "about"));
			// Copying every file except gzip.dll leaves the program without its engine, so the
			// start returns 1 after reporting finish code 255.
			foreach (string path in Directory.GetFiles(here))
				if (Path.GetFileName(path) != "gzip.dll")
					File.Copy(path, Path.Combine(dir, Path.GetFileName(path)));
			string output = Example(dir, "compress Example.exe out.gz 9");
			Assert.Contains("Unable to load the required DLL gzip.dll", output);
			Assert.Contains("finish 255 Unexpected internal error" + Environment.NewLine + "1" + Environment.NewLine, output);
		}
	}
}
