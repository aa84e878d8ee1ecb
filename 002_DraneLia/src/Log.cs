/*
 * Keeps timestamped log entries in one shared instance and filters them by type. Each accepted
 * entry goes to a bound observable collection for the UI and to an optional file writer in append
 * mode. The static Error, Info, Warning and Debug methods all route through Add. Bind and SetFile
 * both replay the entries already held, so a list or file attached late still gets earlier
 * messages. Save writes the same history to a separate file on demand.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace DraneLia
{
	public class LogEntry
	{
		public DateTime Time { get; private set; }
		public string Message { get; private set; }
		public LogEntryType Type { get; private set; }

		public LogEntry(LogEntryType Type, DateTime Time, string Message)
		{
			this.Time = Time;
			this.Message = Message;
			this.Type = Type;
		}
	}

	public sealed class Log : IDisposable
	{
		static readonly Log m_instance = new Log();
		ArrayList Entries;
		LogEntryType Filter;
		ObservableCollection<LogEntry> BindedEntries;
		StreamWriter LogWriter;

		Log()
		{
			Entries = new ArrayList();
			Filter = LogEntryType.All;
		}

		public void Dispose()
		{
			CloseFile();
		}

		public static Log Instance
		{
			get
			{
				return m_instance;
			}
		}

		public static void Error(string Message, params Object[] Parameters)
		{
			m_instance.Add(LogEntryType.Error, Message, Parameters);
		}

		public static void Info(string Message, params Object[] Parameters)
		{
			m_instance.Add(LogEntryType.Info, Message, Parameters);
		}

		public static void Warning(string Message, params Object[] Parameters)
		{
			m_instance.Add(LogEntryType.Warning, Message, Parameters);
		}

		public static void Debug(string Message, params Object[] Parameters)
		{
			m_instance.Add(LogEntryType.Debug, Message, Parameters);
		}

		public void Add(LogEntryType Type, string Message, params Object[] Parameters)
		{
			// Filter acts as a bit mask: an entry is dropped when its type shares no bit with the
			// current filter.
			if ((Filter & Type) == 0) return;
			// Formatting runs only when arguments are passed, so a message that contains braces
			// but has no arguments is stored as it is.
			if (Parameters.Length > 0) Message = String.Format(Message, Parameters);

			LogEntry entry = new LogEntry(Type, DateTime.Now, Message);
			Entries.Add(entry);
			if (BindedEntries != null) BindedEntries.Add(entry);
			if (LogWriter != null)
			{
				LogWriter.WriteLine(FormatLogEntry(entry, new CultureInfo("en-US")));
				// Flushing after each line keeps the file current even if the process ends without
				// closing the writer.
				LogWriter.Flush();
			}
		}

		public void Bind(ObservableCollection<LogEntry> EntriesList)
		{
			BindedEntries = EntriesList;
			if (Entries.Count > 0)
			{
				foreach (LogEntry e in Entries)
				{
					BindedEntries.Add(e);
				}
			}
		}

		public void SetFilter(LogEntryType TypeFilter)
		{
			Filter = TypeFilter;
		}

		public void CloseFile()
		{
			if (LogWriter != null)
			{
				LogWriter.Close();
				LogWriter = null;
			}
		}

		public void SetFile(string FilePath)
		{
			if (LogWriter != null) LogWriter.Close();
			try
			{
				// The file opens in append mode, so existing content is kept and the whole
				// in-memory history is written after it.
				LogWriter = new StreamWriter(FilePath, true);
				CultureInfo culture = new CultureInfo("en-US");
				foreach (LogEntry entry in Entries)
				{
					LogWriter.WriteLine(FormatLogEntry(entry, culture));
				}
				LogWriter.Flush();
			}
			catch (Exception)
			{
				// The writer is closed so the file is not left open; closing can fail the same way.
				try { if (LogWriter != null) LogWriter.Close(); } catch (Exception) { }
				// The writer is cleared before Error is called, so that message goes only to
				// memory and the bound list, not back into the failed file.
				LogWriter = null;
				Error("Cannot open log file for writing");
			}
		}

		public static string FormatLogEntry(LogEntry entry, CultureInfo culture)
		{
			// With en-US, hh and tt give a 12-hour clock, so 14:05:09 prints as 02:05:09 PM in the
			// time part.
			return String.Format(culture, "[{0:yy/MM/dd hh:mm:ss tt}] [{1}] {2}", entry.Time, entry.Type, entry.Message);
		}

		public void Save(string FilePath)
		{
			try
			{
				CultureInfo culture = new CultureInfo("en-US");
				// This writer overwrites the target file rather than appending to it, and failures
				// are logged instead of thrown.
				using (StreamWriter sw = new StreamWriter(FilePath))
				{
					foreach (LogEntry entry in Entries)
					{
						sw.WriteLine(FormatLogEntry(entry, culture));
					}
					sw.Close();
				}
			}
			catch (Exception)
			{
				Error("Unable to write log file");
			}
		}
	}
}
