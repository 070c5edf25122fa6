using System;
using System.Collections;
using System.Diagnostics;

namespace IBM.Taltavel.AccessManager.Core
{
	/// <summary>
	/// One timed occurrence of a named event.
	/// </summary>
	public class StatsEvent
	{
		private string eventName;

		private Stopwatch watch = new Stopwatch();

		/// <summary>
		/// The name under which Stats adds up this event.
		/// </summary>
		public string EventName
		{
			get { return eventName; }
			set { eventName = value; }
		}

		/// <summary>
		/// Starts timing the event.
		/// </summary>
		public void Start()
		{
			watch.Reset();
			watch.Start();
		}

		/// <summary>
		/// Stops timing the event.
		/// </summary>
		public void Finish()
		{
			watch.Stop();
		}

		/// <summary>
		/// The time between Start and Finish in milliseconds.
		/// </summary>
		public double ElapsedMilliseconds
		{
			get { return watch.Elapsed.TotalMilliseconds; }
		}
	}

	/// <summary>
	/// Counts and times the events of each name, for the statistics threads.
	/// </summary>
	public sealed class Stats
	{
		private class Figures
		{
			public long count;
			public double min;
			public double max;
			public double total;
		}

		private static Hashtable figures = new Hashtable();

		private Stats()
		{
		}

		/// <summary>
		/// Adds a finished event to the figures of its name.
		/// </summary>
		public static void AddEvent(StatsEvent evt)
		{
			lock (figures)
			{
				Figures f = (Figures)figures[evt.EventName];
				double ms = evt.ElapsedMilliseconds;
				if (f == null)
				{
					f = new Figures();
					f.min = ms;
					f.max = ms;
					figures[evt.EventName] = f;
				}
				f.count++;
				f.total += ms;
				f.min = Math.Min(f.min, ms);
				f.max = Math.Max(f.max, ms);
			}
		}

		private static Figures Get(string eventName)
		{
			lock (figures)
			{
				Figures f = (Figures)figures[eventName];
				return f == null ? new Figures() : f;
			}
		}

		/// <summary>
		/// The number of events of that name.
		/// </summary>
		public static long GetCount(string eventName)
		{
			return Get(eventName).count;
		}

		/// <summary>
		/// The shortest event of that name, in milliseconds.
		/// </summary>
		public static double GetMinEventTime(string eventName)
		{
			return Get(eventName).min;
		}

		/// <summary>
		/// The longest event of that name, in milliseconds.
		/// </summary>
		public static double GetMaxEventTime(string eventName)
		{
			return Get(eventName).max;
		}

		/// <summary>
		/// The mean time of the events of that name, in milliseconds; 0 when there is none.
		/// </summary>
		public static double GetAverageEventTime(string eventName)
		{
			Figures f = Get(eventName);
			return f.count == 0 ? 0 : f.total / f.count;
		}
	}
}
