using System;
using IBM.Taltavel.AccessManager.Core;
using System.Diagnostics;
using System.Reflection;

namespace IBM.Taltavel.AccessManager.Admin {
  /// <summary>
  /// This class contains data needed to implement a context pool.
  /// </summary>
  public class AdminContextPoolElt
  {
    /// <summary>
    /// The context.
    /// </summary>
    private AdminContext ctxt;

    // Indicates whether the context is in use.
    private bool inUse;

    /// <summary>
    /// Stores the context index.  This is so that the context can
    /// be returned to the correct slot of the pool.
    /// </summary>
    private int poolIndex;

    /// <summary>
    /// The stack trace of the context until it is returned to the pool.
    /// </summary>
    private string stackTrace;

    /// <summary>
    /// This method creates a pool elmenet containing an AdminContext.
    /// </summary>
    /// <param name="ctxt">A context.</param>
    /// <param name="inUse">Indicates whether the context is currently in use.</param>
    /// <param name="poolIndex">Index used to return the context to the pool.</param>
    internal AdminContextPoolElt(AdminContext ctxt, bool inUse, int poolIndex)
    {
      // A pool element owns no native state itself; the pool disposes its context.
      this.ctxt = ctxt;
      this.inUse = inUse;
      this.poolIndex = poolIndex;
    }

    /// <summary>
    /// Gets the context.
    /// </summary>
    public AdminContext Context
    {
      get { return ctxt; }
    }

    /// <summary>
    /// Gets whether this context is in use.
    /// </summary>
    /// <returns>true when this context is in use; otherwise, returns false.</returns>
    public bool InUse ()
    {
      // no synch here since it is only informative anyway
      return inUse;
    }

    /// <summary>
    /// Sets the in use flag for this context.  This method is not
    /// public because it should not be invoked by anything other
    /// than the AdminContextPool.
    /// </summary>
    /// <param name="inUse">Indicates whether the context is currently in use.</param>
    internal void SetInUse(bool inUse)
    {
      this.inUse = inUse;
    }

    /// <summary>
    /// Gets the pool index of this contex.  It is used to return
    /// the context to the pool.
    /// </summary>
    public int PoolIndex
    {
      get { return poolIndex; }
    }

    /// <summary>
    /// This method sets the stack trace for the context.
    /// </summary>
    internal void SetCallStack()
    {
      int framesToCapture = 0;

      // clear the call stack
      ClearCallStack();

      // build the call stack
      StackTrace stack = new StackTrace();

      // Capture starts at frame 2 so the recorded stack begins at the code that called
      // GrabContext.
      if (stack != null)
	framesToCapture = stack.FrameCount;
      else
	AMTrace.Trace("amnet.admin", TraceLevel.Error, "AdminContextPoolElt.SetCallStack(): Error - StackTrace was null.");
	
      // skip the top two frames as they are this method and the
      // pool's GrabContext(). Because we are interested in the
      // user's callers we drop those two.
      if (framesToCapture > 2) {
	for (int i = 2; i < framesToCapture; i++) {
	  StackFrame sf = stack.GetFrame(i);
	  if (sf != null) {
	    MethodBase mb = sf.GetMethod();
	    if (mb != null) {
	      // A newline separates frames, so the text starts without one and has one line per frame.
	      if (stackTrace != null)
		stackTrace += "\n";
	      if (mb.ReflectedType != null) { 
		if (mb.Name != null)
		  stackTrace += "\t" + mb.ReflectedType.ToString() + "." + mb.Name + "()";
	      }
	      else { 
		if (mb.Name != null)
		  stackTrace += "\tmethod.ReflectedType.ToString() was null.  " + mb.Name + "()";
	      }
	    }
	    else
	      AMTrace.Trace("amnet.admin", TraceLevel.Error, "AdminContextPoolElt.SetCallStack(): Error - MethodBase was null.");
	  }
	  else 
	    AMTrace.Trace("amnet.admin", TraceLevel.Error, "AdminContextPoolElt.SetCallStack(): Error - StackFrame was null.");
	}
      }
    }
    
    /// <summary>
    /// This method clears the stack trace for the context.
    /// </summary>
    internal void ClearCallStack()
    {
      stackTrace = null;
    }

    /// <summary>
    /// The call stack when this context was obtained or null if it
    /// isn't in use.
    /// </summary>
    public string CallStack
    {
      get { return stackTrace; }
    }
  }
}
