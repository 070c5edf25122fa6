using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace IBM.Taltavel.AccessManager.Core
{
	/// <summary>
	/// Writes trace lines for the categories used by the parts (amnet.core, amnet.admin, ...) to
	/// one trace file. A category writes only the messages that its level admits; a category
	/// without a level writes nothing, and nothing is written before Init.
	/// </summary>
	public sealed class AMTrace
	{
		private static object traceLock = new Object();

		private static string traceFile = null;

		private static Hashtable levels = new Hashtable();

		private AMTrace()
		{
		}

		/// <summary>
		/// Names the file that the trace lines are appended to.
		/// </summary>
		/// <param name="file">The path of the trace file.</param>
		public static void Init(string file)
		{
			lock (traceLock)
			{
				traceFile = file;
			}
		}

		/// <summary>
		/// Sets the level up to which messages of a category are written.
		/// </summary>
		/// <param name="category">The trace category, for example amnet.admin.</param>
		/// <param name="level">The most detailed level written for the category.</param>
		public static void SetTraceLevel(string category, TraceLevel level)
		{
			lock (traceLock)
			{
				levels[category] = level;
			}
		}

		/// <summary>
		/// Writes a line (time, category, level, message) when the category's level admits it.
		/// </summary>
		/// <param name="category">The trace category.</param>
		/// <param name="level">The level of this message.</param>
		/// <param name="message">The message.</param>
		public static void Trace(string category, TraceLevel level, string message)
		{
			lock (traceLock)
			{
				if (traceFile == null || level == TraceLevel.Off || levels[category] == null
					|| (TraceLevel)levels[category] < level)
				{
					return;
				}
				try
				{
					File.AppendAllText(traceFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " "
						+ category + " " + level + " " + message + Environment.NewLine);
				}
				catch (IOException)
				{
					// A trace file that cannot be written must not break the caller.
				}
			}
		}
	}
}
