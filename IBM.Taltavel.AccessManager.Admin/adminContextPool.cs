using System;
using System.Diagnostics;
using System.Threading;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{
  /// <summary>
  /// This class implements a pool of admin contexts.
  /// </summary>
  public class AdminContextPool: IDisposable
  {
    /// <summary>
    /// Contexts which form the pool.
    /// </summary>
    private AdminContextPoolElt[] contexts;

    /// <summary>
    /// Indicates whether the pool can issue a context.
    /// </summary>
    private bool canIssue;

    /// <summary>
    /// Set to true when the pool has been initialized.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Set to true once the pool has been disposed.
    /// </summary>
    private bool disposed = false;

    /// <summary>
    /// The base sleep interval in ms.
    /// </summary>
    private const int SLEEP_BASE = 25;

    /// <summary>
    /// The longest sleep interval in ms.
    /// </summary>
    private const int SLEEP_MAX = 1000;

    /// <summary>
    /// A count of the number of free contexts.  This isn't at all
    /// thread safe.  That's OK because it is only used for statistics.
    /// So, the numbers may sometimes not jive in a dumping thread.
    /// </summary>
    private volatile int statsFreeContexts;

    /// <summary>
    /// A count of the number of threads blocked in GrabContext().  This
    /// isn't at all thread safe.  That's OK because it is only used for
    /// statistics.  So, the numbers may sometimes not jive in a dumping
    /// thread.
    /// </summary>
    private volatile int statsBlockedGrabbers;
    
    /// <summary>
    /// Creates an pool of contexts having the specified size.
    /// </summary>
    /// <param name="poolSize">The number of admin context to create in the pool.</param>
    /// <param name="username">An administrator.</param>
    /// <param name="password">The administrator's password.</param>
    public AdminContextPool(int poolSize, string username, string password)
    {
      BuildContextPool(poolSize, username, password);
    }

    /// <summary>
    /// Creates an pool of contexts having the specified size.
    /// </summary>
    /// <param name="poolSize">The number of admin context to create in the pool.</param>
    /// <param name="username">An administrator.</param>
    /// <param name="password">The administrator's password.</param>
    /// <param name="domain">The administration domain to acces.</param>
    public AdminContextPool(int poolSize, string username, string password, string domain)
    {
      BuildContextPool(poolSize, username, password, domain);
    }


    /// <summary>
    /// Destroys the AdminContextPool.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The disposing flag is ignored, so the finalizer also disposes the pooled contexts and makes
    /// native delete calls.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposed)
        DestroyContextPool();
      disposed = true;
    }
    ~AdminContextPool()
    {
      Dispose(false);
    }
    
    /// <summary>
    /// Grabs a context for a thread to use.
    /// </summary>
    /// <returns>An AdminContext for the thread to use.</returns>
    public AdminContextPoolElt GrabContext()
    {
      // Threads loop until a free slot appears, with no upper bound on the number of attempts.
      AdminContextPoolElt elt = null;
      int backoffInterval = SLEEP_BASE;

      if (!initialized)
      {
        throw new AdminException("Administration context pool not initialized.");
      }

      while (elt == null)
      {
        lock (this)
        {
          // The pool may have been disposed while this thread slept.
          if (!initialized)
          {
            throw new AdminException("Administration context pool not initialized.");
          }

          // Counted as blocked for the duration of each pass and undone on success or after the
          // sleep, so it only reads non-zero while a grabber is waiting.
          statsBlockedGrabbers++;

          // find a context
          if (canIssue)
          {  
            // The first free slot wins, so lower indexes are reused more often than higher ones.
            for (int i = 0; i < contexts.Length; i++)
            {
              if (contexts[i].InUse() == false)
              {           
                contexts[i].SetInUse(true);
    		// The caller's stack is recorded only while the slot is held and is cleared on return,
    		// for the stats thread to report.
    		contexts[i].SetCallStack();
                elt = contexts[i];
                statsFreeContexts--;
                statsBlockedGrabbers--;
                break;
              }
            }
          }
        }  // end lock

        // there may have been wait list so sleep a bit to let the others get their chance
        if (elt == null)
        {
          // Sleeping happens outside the lock so other threads can return contexts meanwhile.
          Thread.Sleep(backoffInterval);
          // Waits go 25, 50, 100, 200 ms and so on, doubling up to SLEEP_MAX.
          backoffInterval = Math.Min(backoffInterval * 2, SLEEP_MAX); // exponential backoff
          
          // since we never got the context decrement the
          // count so we don't underflow.
          statsBlockedGrabbers--;
        }
      }
      return elt;
    }

    /// <summary>
    /// Returns a context to the pool.
    /// </summary>
    /// <param name="ctx">The context to return to the pool.</param>
    public  void ReturnContext(AdminContextPoolElt ctx)
    {
      lock (this) 
      {
        // The checks run under the same lock as GrabContext so the in-use flag and counters change
        // together.
        if (initialized == false)
        {
          throw new AdminException("Administration context pool not initialized.");
        }
        
        if (ctx.InUse() == false)
        {
          throw new AdminException("Context is not currently in use.");
        }
        // The slot is found through the element's stored index, so the element must come from this
        // pool.
        contexts[ctx.PoolIndex].SetInUse(false);
        contexts[ctx.PoolIndex].ClearCallStack();
        statsFreeContexts++;
      }
    }
    
    /// <summary>
    /// Creates a pool of contexts with the specified size.
    /// </summary>
    /// <param name="poolSize">The number of contexts in the pool.</param>
    /// <param name="username">Administrative username.</param>
    /// <param name="password">Administrative password.</param>
    /// <param name="domain">The administration domain to access.</param>
    private void BuildContextPool(int poolSize, string username, string password, string domain)
    {
      lock (this)
      {
        if (initialized == true)
        {
          throw new AdminException("Administration contexts already exist.");
        }
        
        // poolSize contexts are each opened with a separate native login; a failing login throws
        // and leaves initialized false.
        contexts = new AdminContextPoolElt[poolSize];
        
        for (int i = 0; i < poolSize; i++)
        {
          AdminContext ctx = new AdminContext(username, password, domain);
          contexts[i] = new AdminContextPoolElt(ctx, false, i);
        }
        
        canIssue = true;
        initialized = true;
        statsFreeContexts = poolSize;
	statsBlockedGrabbers = 0;
      }
    }

    /// <summary>
    /// Creates a pool of contexts with the specified size.
    /// </summary>
    /// <param name="poolSize">The number of contexts in the pool.</param>
    /// <param name="username">Administrative username.</param>
    /// <param name="password">Administrative password.</param>
    private void BuildContextPool(int poolSize, string username, string password)
    {
      lock (this)
      {
        if (initialized == true)
        {
          throw new AdminException("Administration contexts already exist.");
        }
        
        contexts = new AdminContextPoolElt[poolSize];
        
        for (int i = 0; i < poolSize; i++)
        {
          AdminContext ctx = new AdminContext(username, password);
          contexts[i] = new AdminContextPoolElt(ctx, false, i);
        }
        
        canIssue = true;
        initialized = true;
        statsFreeContexts = poolSize;
	statsBlockedGrabbers = 0;
      }
    }

    /// <summary>
    /// Starts a thread that traces the pool statistics at the
    /// specified interval.
    /// </summary>
    /// <param name="intervalMS">The dump time interval in milliseconds.</param>
    public void StartStatsThread(int intervalMS)
    {
      // do not start the thrad if set to 0.
      if (intervalMS > 0)
      {
	// The printer runs on a foreground thread until the pool is disposed; an interval of 0 or
	// less starts nothing.
	AdminContextPool.StatsThread statsThread =
	  new AdminContextPool.StatsThread(this, intervalMS);

	ThreadStart tsDelegate = new ThreadStart(statsThread.StatsPrinter);

	Thread statsDumper = new Thread(tsDelegate);
      
	// Start the statistics printing thread
	statsDumper.Start();
      }
    }

    /// <summary>
    /// Disposes all contexts in the pool and marks the pool as
    /// not initialized.
    /// </summary>
    private void DestroyContextPool()
    {
      lock (this)
      {
        if (initialized == true)
        {
          // Contexts are disposed even if a thread still holds one, so any outstanding element
          // refers to a closed context afterwards.
          for (int i = 0; i < contexts.Length; i++)
          {
	    contexts[i].Context.Dispose();
	    contexts[i] = null;
	  }
	  contexts = null;
        }
        canIssue = false;
        initialized = false;
      }
    }

    /// <summary>
    /// The size of the context pool.  This value is always static.
    /// </summary>
    public int PoolSize
    {
      get 
      {
	int result = 0;
      
	// Reports 0 after disposal rather than touching the nulled array.
	if (initialized == true)
	  result = contexts.Length; 
	return result;
      }
    }

    /// <summary>
    /// The number of free admin contexts.  This is really just
    /// for debugging and performance tuning.
    /// </summary>
    public int FreeContexts
    {
      get { return statsFreeContexts; }
    }
    
    /// <summary>
    /// Gets the number of threads blocked in GrabContext() waiting
    /// for a context from the pool.  I.E. Number of threads sleeping
    /// waiting on contexts.  The pool size should normally be set so
    /// that this number is near 0. This is really just for
    /// statistics.
    /// </summary>
    public int BlockedGrabbers
    {
      get { return statsBlockedGrabbers; } 
    }
    
    /// <summary>
    /// Indicates whether the context at the given index is in use or
    /// not. Index is of the form [0, this.PoolSize-1]. This method is
    /// only provided to help with statistics and performance tuning.
    /// </summary>
    /// <param name="eltIndex">Index of the pool element to check for being in use.</param>
    /// <returns>true if the eltIindex refers to a context in use; false otherwise.</returns>
    public bool EltInUse(int eltIndex)
    {
      bool result = false;

      if (eltIndex >= 0 && eltIndex < this.PoolSize)
	result = contexts[eltIndex].InUse();

      return result;
    }

    /// <summary>
    /// Returns the call stack for the context at the given index. This
    /// will only be non-null for those contexts that are in use. The
    /// index is of the form [0, this.PoolSize-1]. This method is only
    /// provided to help with statistics and performance tuning.
    /// </summary>
    /// <param name="eltIndex">The context pool element index.</param>
    /// <returns>The call stack as a string.</returns>
    public string GetCallStack(int eltIndex)
    {
      // Unlike EltInUse this reads contexts directly, so it needs an initialized pool.
      if (eltIndex < 0 || eltIndex >= contexts.Length)
	throw new AdminException("Context pool index out of bounds.");

      return contexts[eltIndex].CallStack;
    }

    /// <summary>
    /// The StatsThread class provides a means for tracing pool
    /// statistics at specific intervals.  The interval is expressed
    /// in ms.
    /// </summary>
    internal class StatsThread
    {
      /// <summary>
      /// The time interval to sleep before dumping stats.
      /// </summary>
      private int interval;

      /// <summary>
      /// A reference to the AdminContextPool that created this instance.
      /// </summary>
      private AdminContextPool pool;

      public StatsThread(AdminContextPool pool, int intervalMS)
      {
	this.pool = pool;
	this.interval = intervalMS;
      }

      /// <summary>
      /// The stats thread run method.
      /// </summary>
      public void StatsPrinter()
      {
	// Statistics may be taken mid-change since they are read without the pool lock.
	while(!pool.disposed)
	  {
	    // sleep for the allotted time
	    Thread.Sleep(interval);
	    
	    // get the stats
	    AMTrace.Trace("amnet.admin", TraceLevel.Info, "AdminContextPool.Stats pool size: " + pool.PoolSize);
	    AMTrace.Trace("amnet.admin", TraceLevel.Info, "AdminContextPool.Stats free contexts: " + pool.FreeContexts);
	    AMTrace.Trace("amnet.admin", TraceLevel.Info, "AdminContextPool.Stats blocked grabbers: " + pool.BlockedGrabbers);

	    // Only dump the context stack traces if one is in use; the lock keeps a Dispose from
	    // clearing the contexts meanwhile.
	    lock (pool)
	      for (int i = 0; i < pool.PoolSize; i++)
	        if (pool.EltInUse(i))
		  AMTrace.Trace("amnet.admin", TraceLevel.Info, "AdminContextPool.Stats context " + i + " usage:\n" + pool.GetCallStack(i));
	  }
      }
    }
  }
}
