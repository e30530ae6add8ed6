/*
 * Picks file or folder conversion by argument count, then blocks Main on an event until the worker
 * finishes, so its exit code can reflect the outcome: 0 on success, 1 on wrong usage or any error
 * text.
 */
using System;
using System.ComponentModel;
using System.Threading;
using XDXF2MT2007;

namespace ProgressRoller
{
	/// <summary>
	/// The console start: runs the converter on a BackgroundWorker, rolls the word count on one
	/// line, cancels on Ctrl+C and prints the converter's error.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1 || args.Length > 2)
			{
				Console.Error.WriteLine("Использование: XDXF2MT2007 <файл.xdxf> <файл.dic> | XDXF2MT2007 <папка>");
				return 1;
			}

			var bw = new BackgroundWorker();
			bw.WorkerReportsProgress = true;
			bw.WorkerSupportsCancellation = true;
			var converter = new XDXF2MT2007Converter(bw);
			var done = new ManualResetEventSlim();
			Exception error = null;

			bw.DoWork += (sender, e) =>
			{
				if (args.Length == 2)
				{
					converter.ProcessFile(args[0], args[1]);
				}
				else
				{
					converter.ProcessFolder(args[0]);
				}
			};
			bw.ProgressChanged += (sender, e) =>
			{
				var pData = (ProgressData)e.UserState;
				// The carriage return moves the cursor back to the start of the line, so each
				// report overwrites the previous one.
				Console.Write("\r" + pData.File + ": " + pData.Words);
			};
			bw.RunWorkerCompleted += (sender, e) =>
			{
				error = e.Error;
				done.Set();
			};
			ConsoleCancelEventHandler cancel = (sender, e) =>
			{
				// Setting Cancel keeps the process alive after Ctrl+C, so the worker can stop and
				// Main still prints the message and returns.
				e.Cancel = true;
				bw.CancelAsync();
			};
			Console.CancelKeyPress += cancel;

			bw.RunWorkerAsync();
			// RunWorkerAsync returns at once, so without this wait Main would exit before the
			// conversion ends.
			done.Wait();
			// Unsubscribing keeps repeated calls to Main, as the tests make, from stacking cancel
			// handlers.
			Console.CancelKeyPress -= cancel;
			Console.WriteLine();

			// The converter's own message wins; an exception escaping DoWork arrives only as
			// e.Error.
			string message = converter.ErrorMessage != "" ? converter.ErrorMessage : error?.Message;
			if (!string.IsNullOrEmpty(message))
			{
				Console.Error.WriteLine(message);
				return 1;
			}
			return 0;
		}
	}
}
