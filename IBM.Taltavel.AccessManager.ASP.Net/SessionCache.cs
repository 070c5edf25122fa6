/*
 * Keeps authenticated principals in memory, keyed by session id, so that later requests carrying
 * the same id can skip authentication. AddEntry and RemoveEntry change the Hashtable under its
 * SyncRoot lock, while GetPrincipal reads without locking and refreshes the entry's last-access
 * time. When an idle timeout or a maximum lifetime is set, the constructor starts a CacheCleanup
 * thread that sleeps for a quarter of the shorter limit and then evicts entries past either limit.
 * StartStats can add a second thread that logs the entry count, and both threads loop for as long
 * as the process runs.
 */
using System;
using System.Collections;
using System.Security.Principal;
using System.Threading;

using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.ASP.Net
{
    #region SessionCache

    internal class SessionCache
    {
        /// <summary>
        /// Seconds an entry may go unread before cleanup evicts it; zero or less turns the idle
        /// check off.
        /// </summary>
        private double idleTimeout;
        /// <summary>
        /// Seconds after creation when an entry is evicted however often it is read; zero or less
        /// turns this check off.
        /// </summary>
        private double maxSessionLifetime;

        /// <summary>
        /// Maps a session id string to its SessionCacheEntry; an id can hold only one entry.
        /// </summary>
        private Hashtable sessions;

        internal SessionCache(double idleTimeout, double maxSessionLifetime)
        {
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.ctor(): entry.");

            this.idleTimeout = idleTimeout;
            this.maxSessionLifetime = maxSessionLifetime;
            this.sessions = new Hashtable();

            // Calculate the frequency at which we will check the cache.
            // If not defined, then use smallest value of maxSessionLifetime
            // and idleTimeout. If that is not defined, then we cannot monitor
            // the cache and we will leave the disposal of the session cache
            // entries to .NET garbage collection.
            double newInterval;
            // Interval in seconds is a quarter of the smaller positive limit: idle 600 with
            // lifetime 3600 gives 150, idle 0 with lifetime 3600 gives 900, and both at zero or
            // less gives 0, so no cleanup thread starts.
            if (this.idleTimeout <= 0)
            {
                if (this.maxSessionLifetime <= 0)
                {
                    newInterval = 0;
                }
                else
                {
                    newInterval = this.maxSessionLifetime/4;
                }
            }
            else
            {
                if (this.maxSessionLifetime <= 0)
                {
                    newInterval = this.idleTimeout/4;
                }
                else
                {
                    // An idle limit longer than the lifetime could never fire, so it is lowered to
                    // the lifetime: idle 7200 with lifetime 3600 becomes 3600, and the cleanup
                    // thread is handed the lowered value.
                    if (this.idleTimeout>this.maxSessionLifetime)
                    {
                        this.idleTimeout=this.maxSessionLifetime;
                    }
                    newInterval = Math.Min(this.idleTimeout,this.maxSessionLifetime)/4;
                }
            }

            // Now spin off a thread to check the cache for stale entries.
            if (newInterval > 0)
            {
                // Convert.ToInt32 rounds to whole seconds, so a quarter below half a second
                // becomes 0 and the thread ends at once with a warning. CacheCleanup multiplies by
                // 1000 in a checked context, so a very large interval throws OverflowException
                // here, before any thread starts.
                SessionCache.CacheCleanup cc = new SessionCache.CacheCleanup(Convert.ToInt32(newInterval), this.idleTimeout, this.maxSessionLifetime, this);
                ThreadStart chkr = new ThreadStart(cc.Start);
                Thread th = new Thread(chkr);
                th.Start();
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session cache monitor started.");
            }
            else
            {
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session cache monitor disabled due to no timeouts being set.");
            }
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.ctor(): exit.");
        }

        /// <summary>
        /// A null principal is rejected before the lock is taken. For a duplicate id the first
        /// entry is kept with its original timestamps and the new principal is discarded.
        /// </summary>
        internal void AddEntry(String sessionId, IPrincipal prin)
        {
            if (prin == null)
            {
                throw new AccessManagerException("Trying to insert a null principal into the session cache.");
            }

            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.AddEntry(): entry (" + sessionId + "," + prin.Identity.Name + ").");

            // A Hashtable allows many readers but only one writer at a time.
            lock (sessions.SyncRoot)
            {
                SessionCache.SessionCacheEntry sce = (SessionCache.SessionCacheEntry)sessions[sessionId];
                if (sce == null)
                {
                    sce = new SessionCache.SessionCacheEntry(prin);
                    sessions.Add(sessionId, sce);
                }
                else
                {
                    AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning, "Attempt to insert a duplicate session (" + sessionId + ")");
                }
            }

            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.AddEntry(): exit.");
        }

        internal void RemoveEntry(String sessionId)
        {
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.RemoveEntry(): entry (" + sessionId + ").");
            // Takes the same lock as the cleanup thread; because a Monitor lock is re-entrant, the
            // cleanup thread can call this while already holding it. Removing an absent id does
            // nothing.
            lock (sessions.SyncRoot)
            {
                sessions.Remove(sessionId);
            }
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.RemoveEntry(): exit.");
        }

        /// <summary>
        /// Returns null for an unknown id, which tells the caller to authenticate. The read takes
        /// no lock and relies on Hashtable allowing readers alongside one writer.
        /// </summary>
        internal IPrincipal GetPrincipal(String sessionId)
        {
            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.GetPrincipal(): entry.");

            IPrincipal prin = null;
            SessionCache.SessionCacheEntry sce = (SessionCache.SessionCacheEntry)sessions[sessionId];
            if (sce != null)
            {
                // Reading Principal stamps the access time, so every cache hit restarts the idle
                // window but never extends the maximum lifetime.
                prin = sce.Principal;
            }

            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "SessionCache.GetPrincipal(): exit.");
            return prin;
        }

        internal int Count
        {
            get
            {
                return sessions.Count;
            }
        }

        /// <summary>
        /// Interval is in seconds; zero or less starts no thread.
        /// </summary>
        internal void StartStats(int interval)
        {
            if (interval > 0)
            {
                StatsThread th = new StatsThread(interval, this);
                ThreadStart stats = new ThreadStart(th.Start);
                Thread st = new Thread(stats);
                st.Start();
            }
        }

        /// <summary>
        /// Enumerates the live table, and any Add or Remove invalidates the enumerator, so a caller
        /// must hold the SyncRoot lock and restart after each change, as CacheCleanup does.
        /// </summary>
        internal IDictionaryEnumerator GetEnumerator()
        {
            return sessions.GetEnumerator();
        }

        #region SessionCacheEntry
        private class SessionCacheEntry
        {
            private IPrincipal prin;
            private DateTime create = DateTime.MinValue;
            private DateTime access = DateTime.MinValue;

            public SessionCacheEntry(IPrincipal prin)
            {
                this.prin = prin;
                this.create = System.DateTime.Now;
                // Access starts equal to creation, so the idle time of an entry that is never read
                // counts from insertion.
                this.access = create;
            }

            public double SecondsSinceLastAccess
            {
                get
                {
                    // Both timestamps come from local DateTime.Now, so the subtraction compares
                    // like with like.
                    TimeSpan diff = DateTime.Now.Subtract(access);
                    return diff.TotalSeconds;
                }
            }

            public double SecondsSinceCreation
            {
                get
                {
                    TimeSpan diff = DateTime.Now.Subtract(create);
                    return diff.TotalSeconds;
                }
            }

            public IPrincipal Principal
            {
                get
                {
                    access = DateTime.Now;
                    return prin;
                }
            }
        }
        #endregion

        #region CacheCleanup
        private class CacheCleanup
        {
            private SessionCache sc;
            private int intervalMillis;
            private double idleTimeout;
            private double maxSessionLifetime;

            public CacheCleanup(int intervalSeconds, double idleTimeout, double maxSessionLifetime, SessionCache sc)
            {
                // Checked multiplication: more than 2,147,483 seconds overflows int milliseconds
                // and throws instead of wrapping to a negative sleep.
                this.intervalMillis = checked(intervalSeconds*1000);
                this.idleTimeout = idleTimeout;
                this.maxSessionLifetime = maxSessionLifetime;
                this.sc = sc;
            }

            public void Start()
            {
                if (intervalMillis > 0)
                {
                    while (true)
                    {
                        // Sleeps before the first scan, so a new cache is first examined only
                        // after one full interval.
                        Thread.Sleep(intervalMillis);
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Checking session cache for stale entries.");
                        try
                        {
                            // Writers take the same lock, so the table does not change under the enumerator.
                            lock (sc.sessions.SyncRoot)
                            {
                                IDictionaryEnumerator sessionList = sc.GetEnumerator();
                                while (sessionList.MoveNext())
                                {
                                    String sessionId = (String)sessionList.Key;
                                    SessionCache.SessionCacheEntry value = (SessionCache.SessionCacheEntry)sessionList.Value;
                                    // The idle test runs first, so an entry past both limits is
                                    // logged as idle rather than expired.
                                    if (idleTimeout > 0 && value.SecondsSinceLastAccess > idleTimeout)
                                    {
                                        // Remove entry in case it just has not been touched in a while. Access in the middle of
                                        // a page honors the session.
                                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session " + sessionId + " has been idle for too long.");
                                        sc.RemoveEntry(sessionId);
                                        // Removal invalidates the enumerator, so the scan starts
                                        // over from the beginning. Surviving entries are checked
                                        // and logged again, and a pass that removes k entries
                                        // walks the table up to k+1 times.
                                        sessionList = sc.GetEnumerator();
                                    }
                                    else if (maxSessionLifetime > 0 && value.SecondsSinceCreation > maxSessionLifetime)
                                    {
                                        // Remove entry for long-standing presence in the cache. Access in the middle of
                                        // a page honors the session.
                                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session " + sessionId + " has expired.");
                                        sc.RemoveEntry(sessionId);
                                        // Same restart as after an idle removal, for the same
                                        // reason.
                                        sessionList = sc.GetEnumerator();
                                    }
                                    else
                                    {
                                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Verbose, "Session " + sessionId + " remains in the session cache.");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The exception is logged and the loop goes on, so one failed pass
                            // does not stop later cleanups.
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning, "Session cache monitor caught exception " + e.ToString());
                        }
                    }
                }
                // Reached only when the interval is zero or less; with a positive interval the
                // loop above never exits.
                AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning, "Session cache cleanup disabled due to invalid interval.");
            }
        }
        #endregion
        
        #region StatsThread
        private class StatsThread
        {
            private SessionCache sc;
            private int intervalMillis;
            
            public StatsThread(int intervalSeconds, SessionCache sc)
            {
                // Checked for the same reason as in CacheCleanup; an overflow throws inside
                // StartStats, before the thread starts.
                this.intervalMillis = checked(intervalSeconds*1000);
                this.sc = sc;
            }
            
            public void Start()
            {
                while (true)
                {
                    try
                    {
                        if (intervalMillis > 0)
                        {
                            Thread.Sleep(intervalMillis);
                            // Count is read without the lock, so the logged size can lag behind a
                            // write happening at the same moment.
                            AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Info, "Session cache size = " + sc.Count);
                        }
                    }
                    catch (Exception e)
                    {
                        AMTrace.Trace("amnet.asp.net", System.Diagnostics.TraceLevel.Warning, "Session cache statistics reporter caught exception " + e.ToString());
                    }
                }
            }
        }
        #endregion
    }
    #endregion
}
