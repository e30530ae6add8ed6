/*
 * Exercises the converter end to end: through Program.Main for exit codes and stderr text, and
 * through a local BackgroundWorker harness for progress and cancellation. Each test writes XDXF
 * files into its own temp folder, converts them, then reads the resulting SQLite .dic back as
 * pipe-joined strings. Assertions cover the dictionary rows, the description, the index, the
 * folder layout and the error messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using ProgressRoller;
using Xunit;

namespace XDXF2MT2007.Tests
{
	public class ConverterTests : IDisposable
	{
		/// <summary>
		/// The rows it expects show the converter's rules: keys are trimmed and lowercased,
		/// apostrophes become double quotes, kref tags are dropped from the definition while the k
		/// tag stays, and the blank-key article yields no row.
		/// </summary>
		private const string EnRu = "<xdxf><full_name>English-<b>Russian</b></full_name>"
			+ "<ar><k>  Cat </k><def>кот, см. <kref>kitty</kref></def></ar>"
			+ "<ar><k>Don't</k><def>не 'надо'</def></ar>"
			+ "<ar><k>   </k><def>пусто</def></ar>"
			+ "<ar><k>dog</k><def>собака</def></ar></xdxf>";
		private static readonly string[] EnRuRows =
		{
			"cat|<k>  Cat </k></br>кот, см. kitty",
			"don\"t|<k>Don\"t</k></br>не \"надо\"",
			"dog|<k>dog</k></br>собака",
		};

		/// <summary>
		/// xUnit builds a fresh instance per test and calls Dispose afterwards, so each test gets
		/// its own folder and it is then deleted.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory("xdxf").FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private string Write(string name, string text)
		{
			string path = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		private static List<string> Query(string dic, string sql)
		{
			using var conn = new SQLiteConnection("Data Source=\"" + dic + "\"");
			conn.Open();
			using var cmd = new SQLiteCommand(sql, conn);
			using var reader = cmd.ExecuteReader();
			var rows = new List<string>();
			while (reader.Read())
			{
				// Joining every column with "|" lets a whole row be compared as one string;
				// GetString expects text columns.
				rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetString)));
			}
			return rows;
		}

		/// <summary>Runs ProcessFile, or ProcessFolder when dic is null, on a BackgroundWorker set up as Main sets it up.</summary>
		private static XDXF2MT2007Converter Convert(string xdxf, string dic, bool cancel, List<(string, int)> reports)
		{
			var bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			var converter = new XDXF2MT2007Converter(bw);
			var done = new ManualResetEventSlim();
			bw.DoWork += (sender, e) =>
			{
				if (cancel)
				{
					// Cancelling before conversion begins means cancellation is already pending
					// when the converter starts.
					bw.CancelAsync();
				}
				if (dic == null)
				{
					converter.ProcessFolder(xdxf);
				}
				else
				{
					converter.ProcessFile(xdxf, dic);
				}
			};
			bw.ProgressChanged += (sender, e) =>
			{
				var pData = (ProgressData)e.UserState;
				// With no synchronization context, progress handlers run on pool threads, so the
				// list needs a lock.
				lock (reports)
				{
					reports.Add((pData.File, pData.Words));
				}
			};
			bw.RunWorkerCompleted += (sender, e) => done.Set();
			bw.RunWorkerAsync();
			done.Wait();
			return converter;
		}

		[Fact]
		public void FileConvertsEntriesDescriptionAndIndexAndAgainOverItself()
		{
			string xdxf = Write("en.xdxf", EnRu);
			string dic = Path.Combine(dir, "en.dic");

			// The second run writes over the existing .dic and must leave the same three rows and
			// a single index, not duplicates.
			for (int run = 0; run < 2; run++)
			{
				Assert.Equal(0, Program.Main(new[] { xdxf, dic }));
				Assert.Equal(EnRuRows, Query(dic, "select original_word, translated_word from dictionary order by rowid"));
				Assert.Equal(new[] { "English-<b>Russian</b>" }, Query(dic, "select description from dictionary_description"));
				Assert.Equal(new[] { "words_index" }, Query(dic, "select name from sqlite_master where type = 'index'"));
			}
		}

		[Fact]
		public void FolderConvertsEachSubfolderWithDictXdxfToASiblingDic()
		{
			Write("dicts/en-ru/dict.xdxf", EnRu);
			// This one uses article/key markup and has no full_name, so its description falls back
			// to the default text; the "empty" subfolder lacks dict.xdxf and must yield no .dic.
			Write("dicts/de-ru/dict.xdxf", "<xdxf><article><key>Hund</key>собака</article></xdxf>");
			Write("dicts/empty/other.xdxf", EnRu);
			string folder = Path.Combine(dir, "dicts");

			Assert.Equal(0, Program.Main(new[] { folder }));

			// Each .dic is named after its subfolder and placed in the folder that was passed in.
			Assert.Equal(new[] { "de-ru.dic", "en-ru.dic" }, Directory.GetFiles(folder, "*.dic").Select(Path.GetFileName).Order());
			Assert.Equal(EnRuRows, Query(Path.Combine(folder, "en-ru.dic"), "select original_word, translated_word from dictionary order by rowid"));
			string deRu = Path.Combine(folder, "de-ru.dic");
			Assert.Equal(new[] { "hund|<key>Hund</key>собака" }, Query(deRu, "select original_word, translated_word from dictionary"));
			Assert.Equal(new[] { "Нет описания" }, Query(deRu, "select description from dictionary_description"));
		}

		[Fact]
		public void ProgressReportsTheFileAndCountsConvertedEntries()
		{
			string xdxf = Write("en.xdxf", EnRu);
			var reports = new List<(string, int)>();

			var converter = Convert(xdxf, Path.Combine(dir, "en.dic"), false, reports);

			Assert.Equal("", converter.ErrorMessage);
			// Progress events are raised asynchronously and may arrive after completion, so the
			// test waits for all three, one per non-blank key.
			Assert.True(SpinWait.SpinUntil(() => { lock (reports) { return reports.Count == 3; } }, 5000));
			Assert.All(reports, report => Assert.Equal(xdxf, report.Item1));
			Assert.Equal(3, reports.Max(report => report.Item2));
		}

		[Fact]
		public void CancelCommitsNothing()
		{
			string dic = Path.Combine(dir, "en.dic");

			var converter = Convert(Write("en.xdxf", EnRu), dic, true, new List<(string, int)>());

			Assert.Equal("Отменено пользователем.", converter.ErrorMessage);
			// The .dic exists with its tables, but cancellation leaves both of them without rows.
			Assert.Empty(Query(dic, "select * from dictionary"));
			Assert.Empty(Query(dic, "select * from dictionary_description"));

			Write("dicts/en-ru/dict.xdxf", EnRu);
			Write("dicts/de-ru/dict.xdxf", EnRu);
			string folder = Path.Combine(dir, "dicts");
			converter = Convert(folder, null, true, new List<(string, int)>());

			Assert.Equal("Отменено пользователем.", converter.ErrorMessage);
			// Only one .dic exists, so the folder run stops before the second subfolder, and the
			// file it made holds no rows.
			Assert.Empty(Query(Assert.Single(Directory.GetFiles(folder, "*.dic")), "select * from dictionary"));
		}

		[Fact]
		public void FailuresExitOneWithTheirMessage()
		{
			var error = new StringWriter();
			TextWriter stderr = Console.Error;
			Console.SetError(error);
			try
			{
				string broken = Write("broken.xdxf", "<xdxf><ar>");
				foreach (string input in new[] { Path.Combine(dir, "missing.xdxf"), broken })
				{
					error.GetStringBuilder().Clear();
					// Both a missing input and truncated XML must exit 1 with a message starting
					// "Exception:".
					Assert.Equal(1, Program.Main(new[] { input, Path.Combine(dir, "out.dic") }));
					Assert.StartsWith("Exception:", error.ToString());
				}

				error.GetStringBuilder().Clear();
				// An output path inside a nonexistent folder must fail with a message that names
				// that path.
				Assert.Equal(1, Program.Main(new[] { broken, Path.Combine(dir, "no", "out.dic") }));
				Assert.Contains(Path.Combine(dir, "no", "out.dic"), error.ToString());
			}
			finally
			{
				Console.SetError(stderr);
			}
		}
	}
}
