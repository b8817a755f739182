/*
 * Runs file compression and decompression in a native library loaded at run time. The library's
 * single entry point is looked up once into static fields, and each command is sent to it by name
 * through CallWindowProc with three 300-character string buffers. Compress and Uncompress check
 * that no job is running, start one, then enable a 100 ms Windows Forms timer. Each timer tick
 * asks the library for progress or completion and passes the result to the callbacks set by
 * passprogress and passfinish. The handles are static, so all instances share one loaded module.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
namespace GzipClass
{
	public class Gzip
	{
		/// <summary>
		/// Receives the final code and its text: TimerTick sends 0, 7 to 11, 14 or 255, and the
		/// start checks in Compress and Uncompress send 12, 13 or 255.
		/// </summary>
		public delegate	void Finish(int ReturnValue, string ReturnString);
		/// <summary>
		/// Receives a percentage; TimerTick caps running values at 98 and sends 100 only once the
		/// job has finished.
		/// </summary>
		public delegate	void Progress(int ProgressValue);

		[DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Auto)]
		static extern int MessageBox(int hWnd, String text, String caption, int type);
		
		[DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
		static extern int GetProcAddress(int hModule, string lpProcName);

		[DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
		static extern int FreeLibrary(int hLibModule);

		[DllImport("kernel32.dll", EntryPoint = "LoadLibraryA")]
		static extern int LoadLibraryA(string lpLibFileName);

		[DllImport("gzip.dll", EntryPoint = "complevel")]
		static extern int complevel(int level);

		[DllImport("gzip.dll", EntryPoint = "setfim")]
		static extern int setfim(int level);

		[DllImport("user32.dll", EntryPoint = "CallWindowProc")]
		static extern int CallWindowProcint(int lpPrevWndFunc, string Hwnd, int msg, int wParam, int lParam);
		[DllImport("user32.dll", EntryPoint = "CallWindowProc")]
		static extern int CallWindowProcString(int lpPrevWndFunc, string Hwnd, string msg, string wParam, string lParam);
		/// <summary>
		/// Used for every command: the second argument carries the command name, and the three
		/// StringBuilder buffers are passed as writable character buffers, the first two holding
		/// file paths when a job starts.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "CallWindowProc")]
		static extern int CallWindowProcStringBuilder(int lpPrevWndFunc, string Hwnd, System.Text.StringBuilder msg, System.Text.StringBuilder wParam, System.Text.StringBuilder lParam);

		/// <summary>
		/// Module handle from LoadLibraryA; zero means not loaded, and init returns early once it
		/// is set.
		/// </summary>
		private static int dllvalue = 0 ; 
		/// <summary>
		/// Set to 1 after a failed load or lookup, so init keeps returning 3 instead of retrying
		/// and showing the message box again.
		/// </summary>
		private static int nomore = 0 ; 
		/// <summary>
		/// Address of the library entry point, passed as the first argument of every CallWindowProc
		/// call.
		/// </summary>
		private static int dllfunction = 0 ; 
		private Finish funcaointerna;
		private Progress progresso;
		private	Timer timer;
		/// <summary>
		/// Last raw percentage read, so the progress callback fires only when the library's value
		/// changes.
		/// </summary>
		private int prog;



		public Gzip()
		{
			// A load failure here only shows a message box; later calls see it through init's
			// nonzero result.
			init();
			timer = new Timer();
			timer.Enabled = false;
			timer.Interval = 100;
			timer.Tick += new EventHandler(TimerTick);
		}

		private void TimerTick(Object sender, EventArgs e)
		{
			int returnvalue, readerror;
			StringBuilder sb0 = new StringBuilder(300);
			StringBuilder sb1 = new StringBuilder(300);
			StringBuilder sb2 = new StringBuilder(300);
			// 1 means the job has ended; any other value means it is still running.
			returnvalue = CallWindowProcStringBuilder(dllfunction, "getfinished", sb0, sb1, sb2);
			if (returnvalue == 1)
			{
				// Stopped first so no later tick polls a finished job while the callbacks run.
				timer.Enabled = false;
				returnvalue = CallWindowProcStringBuilder(dllfunction, "getintret", sb0, sb1, sb2);
				readerror = CallWindowProcStringBuilder(dllfunction, "readerror", sb0, sb1, sb2);
				if (funcaointerna != null)
				{
					// The CRC mismatch wins only when the result is otherwise 0; for example,
					// readerror 1 with result 9 reports code 9.
					if (readerror == 1 && returnvalue == 0)
						funcaointerna(14, "Data error , CRC32 don't match");
					else
					{
						switch (returnvalue)
						{
							case 0:
								funcaointerna(0, "No error");
								break;
							case 7:
								funcaointerna(7, "Error opening input file");
								break;
							case 8:
								funcaointerna(8, "Error opening output file");
								break;
							case 9:
								funcaointerna(9, "Invalid gzip file");
								break;
							case 10:
								funcaointerna(10, "Error opening gzip file for write");
								break;
							case 11:
								funcaointerna(11, "Error opening output file for write");
								break;
							// Any unlisted result, such as 12, becomes 255.
							default:
								funcaointerna(255, "Unexpected error");
								break;
						}
					}
				}
				if (progresso != null) progresso(100);
			}
			else
			{
				// read the progress and send it to the progress callback
				returnvalue = CallWindowProcStringBuilder(dllfunction, "getporcentagem", sb0, sb1, sb2);
				if (returnvalue != prog)
				{
					// Values above 98 are held at 98, so only the completion branch reports 100;
					// for example, 99 arrives as 98.
					if (returnvalue > 98)
					{
						if (progresso != null) progresso(98);
					}
					else
					{
						if (progresso != null) progresso(returnvalue);
					}
				}
				prog = returnvalue;
			}
			return;
		}


		/// <summary>
		/// Returns 0 when the entry point is ready, 2 if the library fails to load, 4 if the entry
		/// point is missing, and 3 on every call after either failure.
		/// </summary>
		private int init()
		{
			if (nomore != 0)return 3;
			if (dllvalue != 0)return 0;
			dllvalue = LoadLibraryA("gzip.dll");
			if (dllvalue == 0)
			{
				MessageBox(0, "Unable to load the required DLL gzip.dll ", "DLL Error", 0);
				nomore = 1;
				return 2;
			}
			dllfunction = GetProcAddress(dllvalue, "interface1");
			if (dllfunction == 0)
			{
				MessageBox(0, "Unable to load the required function in the DLL gzip.dll ", "DLL Error", 0);
				nomore = 1;
				return 4;
			}
			return 0;
		}
		/// <summary>
		/// Returns 1 if nothing is loaded, 2 if FreeLibrary fails and the handle is kept, and 0
		/// after clearing the handle.
		/// </summary>
		private int deinit()
		{
			int returnvalue;
			if (dllvalue == 0)return 1;
			returnvalue = FreeLibrary(dllvalue);
			if (returnvalue == 0)return 2;
			dllvalue = 0;
			return 0;
		}

		//////// Wrapper functions
		public int Compress(String Inputfile, String OutPutFile, int CompressionLevel)
		{
			int returnvalue;
			StringBuilder sb0 = new StringBuilder(300);
			StringBuilder sb1 = new StringBuilder(300);
			StringBuilder sb2 = new StringBuilder(300);
			if (init() != 0)
			{
				if (funcaointerna != null) funcaointerna(255, "Unexpected internal error");
				return 1 ;
			}
			// A status of 1 means a job is already running, so a second start is refused with code
			// 13.
			returnvalue = CallWindowProcStringBuilder(dllfunction, "status", sb0, sb1, sb2);
			if (returnvalue == 1)
			{
				if (funcaointerna != null) funcaointerna(13, "Already running , cancel the execution or wait");
				return 2 ;
			}
			// complevel returning 10 is treated as a rejected level.
			returnvalue = complevel(CompressionLevel);
			if (returnvalue == 10)
			{
				if (funcaointerna != null) funcaointerna(12, "Invalid compression level");
				return 3 ;
			}
			setfim(0);
			// The paths go into the buffers that the start command receives as its first two
			// arguments.
			sb0.Append(Inputfile);
			sb1.Append(OutPutFile);
			CallWindowProcStringBuilder(dllfunction, "netcompress", sb0, sb1, sb2);
			if (progresso != null) progresso(0);
			// The call above only starts the job and the results arrive later through TimerTick,
			// so a return of 0 means started, not finished.
			timer.Enabled = true;
			return 0 ;
		}

		/// <summary>
		/// Follows the same sequence as Compress without the level step; returns 1 and 2 mean the
		/// same.
		/// </summary>
		public int Uncompress(String Inputfile, String OutPutFile)
		{
			int returnvalue;
			StringBuilder sb0 = new StringBuilder(300);
			StringBuilder sb1 = new StringBuilder(300);
			StringBuilder sb2 = new StringBuilder(300);
			if (init() != 0)
			{
				if (funcaointerna != null) funcaointerna(255, "Unexpected internal error");
				return 1 ;
			}
			returnvalue = CallWindowProcStringBuilder(dllfunction, "status", sb0, sb1, sb2);
			if (returnvalue == 1)
			{
				if (funcaointerna != null) funcaointerna(13, "Already running , cancel the execution or wait");
				return 2 ;
			}
			setfim(0);
			sb0.Append(Inputfile);
			sb1.Append(OutPutFile);
			CallWindowProcStringBuilder(dllfunction, "netuncompress", sb0, sb1, sb2);
			if (progresso != null) progresso(0);
			timer.Enabled = true;
			return 0 ;
		}

		/// <summary>
		/// Pause, resume and cancel skip init and the status check, send their command to whatever
		/// dllfunction holds, and always return 0.
		/// </summary>
		public int pause()
		{
			StringBuilder sb0 = new StringBuilder(300);
			StringBuilder sb1 = new StringBuilder(300);
			StringBuilder sb2 = new StringBuilder(300);
			CallWindowProcStringBuilder(dllfunction, "pause", sb0, sb1, sb2);
			return 0 ;
		}

		public int resume()
		{
			StringBuilder sb0 = new StringBuilder(300);
			StringBuilder sb1 = new StringBuilder(300);
			StringBuilder sb2 = new StringBuilder(300);
			CallWindowProcStringBuilder(dllfunction, "resume", sb0, sb1, sb2);
			return 0 ;
		}

		public int cancel()
		{
			StringBuilder sb0 = new StringBuilder(300);
			StringBuilder sb1 = new StringBuilder(300);
			StringBuilder sb2 = new StringBuilder(300);
			CallWindowProcStringBuilder(dllfunction, "cancel", sb0, sb1, sb2);
			return 0 ;
		}


		/// <summary>
		/// Both callbacks may stay null; each call site checks before invoking.
		/// </summary>
		public void passfinish(Finish function ) { funcaointerna = function ; }
		public void passprogress(Progress function ) { progresso = function ; }
		public void about() { MessageBox( 0, ".Net control to compress files in the standard gzip format , the code is optimized for new processors , running very fast in the win32 environment , the compression engine is loaded dinamically in the control , with the ability to pause , resume and cancel the execution", controlname(), 262208); }
		public String controlname() { return "BELTARIA Gzip Compressor .Net 1.0.0" ; }

	}
} // end of namespace
