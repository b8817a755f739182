using System;
using System.Windows.Forms;
using GzipClass;
namespace Example
{
	/// <summary>
	/// A caller of Gzip: compress IN OUT LEVEL, uncompress IN OUT or about.
	/// </summary>
	class Example
	{
		static int Main(string[] args)
		{
			int returnvalue;
			Gzip gzip = new Gzip();
			gzip.passprogress(delegate(int ProgressValue) { Console.WriteLine("progress " + ProgressValue); });
			gzip.passfinish(delegate(int ReturnValue, string ReturnString)
			{
				Console.WriteLine("finish " + ReturnValue + " " + ReturnString);
				Application.Exit();
			});
			if (args[0] == "about")
			{
				gzip.about();
				return 0;
			}
			if (args[0] == "compress")
				returnvalue = gzip.Compress(args[1], args[2], int.Parse(args[3]));
			else
				returnvalue = gzip.Uncompress(args[1], args[2]);
			// A start that returns non-zero has already called the finish callback.
			if (returnvalue != 0)
				Console.WriteLine(returnvalue);
			else
				Application.Run();
			return returnvalue;
		}
	}
}
