using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin {

  /// <summary>
  /// An object to host an administrative response item.
  /// </summary>
  public class AdminResponseItem {

    /// <summary>
    /// The administrative response code.
    /// </summary>
    private int code;

    /// <summary>
    /// The administrative response message.
    /// </summary>
    private string message;

    /// <summary>
    /// The administrative response message type.
    /// </summary>
    private int type = -1;

    /// <summary>
    /// Builds a response item from the specified parameters.
    /// </summary>
    /// <param name="type">The administrative response message type.</param>
    /// <param name="code">The administrative response code.</param>
    /// <param name="message">The administrative response message.</param>
    public AdminResponseItem(int type, int code, string message) {
      this.type = type;
      this.code = code;
      this.message = message;
    }

    /// <summary>
    /// Gets the message type of this administrative response item.
    /// </summary>
    public int Type {
      get { return( this.type ); }
    }

    /// <summary>
    /// Gets the code of this administrative response item.
    /// </summary>
    public int Code {
      get { return( this.code ); }
    }

    /// <summary>
    /// Gets the message of this administrative response item.
    /// </summary>
    public string Message {
      get { return( this.message ); }
    }

    /// <summary>
    /// Converts this administrative response item to a human readable string format.
    /// </summary>
    /// <returns>The human readable string version of this administrative response item.</returns>
    public override string ToString() {
      string typeStr = null;

      // Type values 0, 1 and 2 map to INFO, WARNING and ERROR; anything else, including the -1
      // default, prints as UNKNOWN.
      switch(type) {
      case AdminConstants.IVADMIN_RESPONSE_INFO:
	typeStr = "INFO";
	break;
      case AdminConstants.IVADMIN_RESPONSE_WARNING:
	typeStr = "WARNING";
      break;
      case AdminConstants.IVADMIN_RESPONSE_ERROR:
	typeStr = "ERROR";
	break;
      default:
	typeStr = "UNKNOWN";
	break;
      }
      // For example type 2, message "bad" and code 5 give "ERROR: bad (5)".
      typeStr += ": " + message + " (" + code + ")";

      return( typeStr );
    }
  }

  /// <summary>
  /// An object to host an administrative response.
  /// </summary>
  public sealed class AdminResponse
  {
    [DllImport("pdadminapi")]
    private static extern int ivadmin_response_getok(int rsp);

    [DllImport("pdadminapi")]
    private static extern int ivadmin_response_getcount(int rsp);

    [DllImport("pdadminapi")]
    private static extern int ivadmin_response_getmodifier(int rsp, int index);

    [DllImport("pdadminapi")]
    private static extern int ivadmin_response_getcode(int rsp, int index);

    [DllImport("pdadminapi")]
    private static extern int ivadmin_response_getmessage(int rsp, int index);

    /// <summary>
    /// This class can not be instantiated by the constructor so it is declared as private.
    /// </summary>
    private AdminResponse() {
    }

    /// <summary>
    /// Determines if the IBM.Taltavel.AccessManager.Admin.AdminResponse is ok/good.
    /// </summary>
    /// <param name="rsp">A handle to a IBM.Taltavel.AccessManager.Admin.AdminResponse.</param>
    public static bool OK(int rsp) {

      int result = ivadmin_response_getok(rsp);
      // Only an exact 1 counts as OK; any other value from the native call is treated as failure.
      if(result == AdminConstants.IVADMIN_TRUE) {
	return( true );
      }

      return( false );
    }
    
    /// <summary>
    /// Gets an array of IBM.Taltavel.AccessManager.Admin.AdminResponseItems from the specified IBM.Taltavel.AccessManager.Admin.AdminResponse.
    /// </summary>
    /// <param name="rsp">A handle to a IBM.Taltavel.AccessManager.Admin.AdminResponse.</param>
    private static AdminResponseItem[] GetResponseItems(int rsp) {
      int itemCount = ivadmin_response_getcount(rsp);
      // Stays null when the response holds no items, so callers get null rather than an empty
      // array.
      AdminResponseItem[] items = null;

      if(itemCount > 0) {
	items = new AdminResponseItem[itemCount];
	for(int ii = 0; ii < itemCount; ii++) {
	  int modifier = ivadmin_response_getmodifier(rsp, ii);
	  int code = ivadmin_response_getcode(rsp, ii);
	  // The message pointer is copied but not freed here; its memory belongs to the response and
	  // goes with it.
	  string message = AdminApiMemMgmt.Copy(ivadmin_response_getmessage(rsp, ii));

	  items[ii] = new AdminResponseItem(modifier, code, message);
	}
      }
      return( items );
    }


    /// <summary>
    /// Processes the specified parameters, an status code and a IBM.Taltavel.AccessManager.Admin.AdminResponse.
    /// </summary>
    /// <param name="status">A status code indicating the success or failure of the last IBM.Taltavel.AccessManager.Admin.AdminCommand.</param>
    /// <param name="rsp">A handle to a IBM.Taltavel.AccessManager.Admin.AdminResponse.</param>
    /// <remarks>This method will throw an IBM.Taltavel.AccessManager.Admin.AdminException containing all of the IBM.Taltavel.AccessManager.Admin.AdminResponseItems if any of the specified parameters is bad.</remarks>
    public static void Process(int status, int rsp) {

      // A status of 1 or a zero response handle skips the error path entirely, so failure is only
      // raised when status is not 1 and a non-OK response exists.
      if((status != AdminConstants.IVADMIN_TRUE) && (rsp != 0)  && (! AdminResponse.OK(rsp))) {
	  // Items must be copied out before the response is freed, because their messages live in the
	  // response's memory.
	  AdminResponseItem[] items = AdminResponse.GetResponseItems(rsp);
	  AdminApiMemMgmt.Free(rsp);
	  AdminException.BuildAndThrow(items);
      }
      // Reached only on success, since BuildAndThrow leaves the method on the error path; the
      // handle is freed exactly once either way.
      AdminApiMemMgmt.Free(rsp);
    }
  }
}
