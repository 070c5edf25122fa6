using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin {
  
  /// <summary>
  /// An instance of the IBM.Taltavel.AccessManager.Admin.Server class is used to manage/administer Policy and/or Authorization Servers.
  /// </summary>
  public sealed class Server {

    /// <summary>
    /// The LOCAL servermode value; indicates an LDAP local to this server.
    /// </summary>
    public const int LocalMode = 1;

    /// <summary>
    /// The REMOTE servermode value; indicates an LDAP on a remote machine.
    /// </summary>
    public const int RemoteMode = 2;

    /// <summary>
    /// indata and outdata are always passed as 0 by PerformTask; results are a native array of
    /// resultCount strings owned by the caller.
    /// </summary>
    [DllImport ("pdadminapi")]
     static private extern unsafe int ivadmin_server_performtask( 
					   int ctx, 
					   string server, 
					   string task,
					   int indata,
					   int outdata,
					   out int resultcount,
					   out sbyte** results,
					   out int rsp  );

    [DllImport("pdadminapi")]
    static private extern  int ivadmin_server_replicate( int ctx, 
					 string server,
					 out int rsp );

    [DllImport ("pdadminapi")]
    static private extern int ivadmin_cfg_configureserver2(int ctx, 
						      string cfg_file_name, 
						      string kdb_dir_name, 
						      string application_name, 
						      string host_name, 
						      int server_mode, 
						      string server_pwd, 
						      int enable_listening, 
						      int listening_port, 
						      int enable_refresh, 
						      int kdb_pwd_life, 
						      int ssl_timeout, 
						      string appl_cert,
						      string azn_app_host,
						      out int rsp );

    [DllImport ("pdadminapi")]
    static private extern int ivadmin_cfg_unconfigureserver(int ctx, 
						      string cfg_file_name, 
						      string server_name, 
						      string host_name, 
						      out int rsp );

    /// <summary>
    /// This class can not be instantiated by the constructor so it is declared as private.
    /// </summary>
    private Server() {
    }

    /// <summary>
    /// Performs the specified administration task; used for many actions on Policy and Authorization servers.
    /// </summary>
    /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext in which to execute the specified task.</param>
    /// <param name="server">The machine name of the server on which this task will retrieve data.</param>
    /// <param name="task">A string encoding of the task to be performed.</param>
    /// <remarks>
    /// <para>
    /// A task is composed of a COMMAND followed by <kbd>,</kbd> and then an argument list.  Each argument is colon <kbd>:</kbd> terminated.
    /// </para>
    /// <para>
    /// <table>
    /// <tr>
    /// <td><b>Command</b></td>
    /// <td><b>Arguments</b></td>
    /// <td><b>Action</b></td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_GET_AUDIT_INFO</td>
    /// <td></td>
    /// <td>Get audit information configuration parameters</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_GET_PARMS</td>
    /// <td></td>
    /// <td>Get configuration parameters</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_GET_REFRESH</td>
    /// <td></td>
    /// <td>Get ACL cache refresh configuration</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_GET_SERVER_STATUS</td>
    /// <td></td>
    /// <td>Get status of the authorization server</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_GET_THREAD_INFO</td>
    /// <td></td>
    /// <td>Get worker thread configuration</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_SAVE_SERVER_CONFIG</td>
    /// <td></td>
    /// <td>Save the current server configuration</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_SET_AUDIT_INFO</td>
    /// <td><i>AuditChanges</i>:<i>AuditInterval</i>:</td>
    /// <td>Set audit information configuraion parameters</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_SET_REFRESH</td>
    /// <td><i>AllowCacheRefresh</i>:</td>
    /// <td>Set ACL cache refresh configuration</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_CFG_SET_THREAD_INFO</td>
    /// <td><i>RequestThreads</i>:<i>AdminThreads</i>:</td>
    /// <td>Set worker thread configuration</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_GET_DEBUGLEVEL</td>
    /// <td></td>
    /// <td>Get debug level value for the authorization server</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_GET_SERVERID</td>
    /// <td></td>
    /// <td>Get the authorization server identity</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_LOCK</td>
    /// <td></td>
    /// <td>Lock the authorization server</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_MIN_VALUE</td>
    /// <td></td>
    /// <td>Get minimum required debug level value</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_MAX_VALUE</td>
    /// <td></td>
    /// <td>Get maximum required debug level value</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_NONE_VALUE</td>
    /// <td></td>
    /// <td>Get no debug value</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_RESET</td>
    /// <td><i>shutdownMode</i>:</td>
    /// <td>Reset the authorization server</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_SET_DEBUG_LEVEL</td>
    /// <td><i>DebugLevel</i>:</td>
    /// <td>Set debug level value for the authorization server</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_SET_SERVER_ID</td>
    /// <td><i>AuthorizationServerId</i>:</td>
    /// <td>Set an authorization server identity</td>
    /// </tr>
    /// <tr>
    /// <td>AUTH_SVR_UNLOCK</td>
    /// <td></td>
    /// <td>Unlock authorization server</td>
    /// </tr>
    /// <tr>
    /// <td>CFGDB_SYNCH</td>
    /// <td>reverse:write:</td>
    /// <td>Synchronize configuration database</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_CR_DB_BACKUP</td>
    /// <td></td>
    /// <td>Creates a back up of the authorization database</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_GET_AUDIT_INFO</td>
    /// <td></td>
    /// <td>Get audit information configuration parameters</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_GET_PARMS</td>
    /// <td></td>
    /// <td>Get configuration parameters</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_GET_SERVER_STATUS</td>
    /// <td></td>
    /// <td>Get status of the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_SAVE_SERVER_CONFIG</td>
    /// <td></td>
    /// <td>Save the current server configuration</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_SET_AUDIT_INFO</td>
    /// <td><i>AuditChanges</i>:<i>AuditInterval</i>:</td>
    /// <td>Set audit information configuration parameters for the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_CFG_SWAP_DATABASE</td>
    /// <td></td>
    /// <td>Swap the main and slave copies of the authorization database</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_GET_DEBUGLEVEL</td>
    /// <td></td>
    /// <td>Get debug level value for the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_GET_SERVERID</td>
    /// <td></td>
    /// <td>Get the authorization database server identity</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_MIN_VALUE</td>
    /// <td></td>
    /// <td>Get minimum required debug level value for the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_MAX_VALUE</td>
    /// <td></td>
    /// <td>Get maximum required debug level value for the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_NONE_VALUE</td>
    /// <td></td>
    /// <td>Get no debug value for the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_RESET</td>
    /// <td><i>ShutdownMode</i>:</td>
    /// <td>Reset the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_SET_DEBUG_LEVEL</td>
    /// <td><i>DebugLevel</i>:</td>
    /// <td>Set debug level value for the authorization database server</td>
    /// </tr>
    /// <tr>
    /// <td>DBSVR_SET_SERVER_ID</td>
    /// <td><i>AuthorizationServerId</i>:</td>
    /// <td>Set an authorization database server identity</td>
    /// </tr>
    /// <tr>
    /// <td>DIST_POL</td>
    /// <td></td>
    /// <td>Distribute the entire policy database to the subordinate authorization servers</td>
    /// </tr>
    /// <tr>
    /// <td>DIST_POL_AZN</td>
    /// <td>acl:pop:authinfo:action group:anyother:attachments:</td>
    /// <td>Distribute the policy database policy elements to authorization servers</td>
    /// </tr>
    /// <tr>
    /// <td>GSO_DATASTORE_ECHO</td>
    /// <td></td>
    /// <td>Echo a response back to the client application</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_ADD_CACHE</td>
    /// <td><i>cache_name</i>:<i>server_name</i>: <i>server_type</i>:</td>
    /// <td>Add a new policy assertion cache</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_ADD_DOMAIN</td>
    /// <td><i>new_domain_name</i>:</td>
    /// <td>Add domain to a policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_ADD_FTDATA_LOC</td>
    /// <td></td>
    /// <td>Add a new location to the fault tolerant data directory</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_DEL_CACHE</td>
    /// <td><i>cache_name</i>:</td>
    /// <td>Delete a policy assertion cache</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_GET_AUDIT_INFO</td>
    /// <td></td>
    /// <td>Get audit information</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_GET_CACHE</td>
    /// <td><i>cache_name</i>:</td>
    /// <td>Get the destinations specified for the named policy assertion cache</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_GET_DEBUGLEVEL</td>
    /// <td></td>
    /// <td>Get debug level value for the policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_GET_DOMAIN_INFO</td>
    /// <td></td>
    /// <td>Get domain information about one or more policy servers</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_GET_FTDATA_LOC</td>
    /// <td></td>
    /// <td>Get the current location of the fault tolerant data directory</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_GET_PARMS</td>
    /// <td></td>
    /// <td>Get policy server configuration parameters</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_LIST_CACHE</td>
    /// <td></td>
    /// <td>List policy assertion caches</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_LOCK</td>
    /// <td></td>
    /// <td>Lock policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_MAX_VALUE</td>
    /// <td></td>
    /// <td>Get maximum required debug level for the policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_MIN_VALUE</td>
    /// <td></td>
    /// <td>Get minimum required debug level for the policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_NONE_VALUE</td>
    /// <td></td>
    /// <td>Get no debug value for the policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_REMOVE_DOMAIN</td>
    /// <td><i>current_domain</i>:</td>
    /// <td>Remove domain from a policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_REMOVE_FTDATA_LOC</td>
    /// <td></td>
    /// <td>Remove a location from the fault tolerant data directory</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_UNLOCK</td>
    /// <td></td>
    /// <td>Unlock policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_UPDATE_CACHE</td>
    /// <td><i>cache_name</i>:<i>server_name</i>:<i>server_type</i>:<i>connection_mode</i>:</td>
    /// <td>Change the destinations specified for a policy assertion cache</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_RESET</td>
    /// <td><i>ShutdownMode</i>:</td>
    /// <td>Reset policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_SET_AUDIT_INFO</td>
    /// <td><i>Audit_Changes</i>:<i>Audit_Interval</i>:<i>Apply_To_All</i>:</td>
    /// <td>Set audit information</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_SET_DEBUG_LEVEL</td>
    /// <td><i>DebugLevel</i>:</td>
    /// <td>Set debug level value for the policy server</td>
    /// </tr>
    /// <tr>
    /// <td>POLICY_SVR_VD_SYNC</td>
    /// <td></td>
    /// <td>Forces a immediate synchronization among the replicas.</td>
    /// </tr>
    /// <tr>
    /// <td>REPLICATE</td>
    /// <td></td>
    /// <td>Attempt to syncronize or replicate the database</td>
    /// </tr>
    /// </table>
    /// </para>
    /// </remarks>
    public static unsafe string[] PerformTask ( 
      AdminContext ctxt, 
      string server,
      string task  )
    {
      int rsp;
      int resultCount;
      sbyte ** pstr;

      int status = ivadmin_server_performtask( ctxt.GetContext(), 
					       server, 
					       task, 
					       0, 
					       0, 
					       out resultCount, 
					       out pstr, 
					       out rsp  );
      
      // Check the results.
      AdminResponse.Process(status, rsp);

      // Convert our list to pass out as a string array.
      string[] strings = new string[resultCount];
      for (int i = 0; i < resultCount; i++) {
	  // Entries are read as 4-byte ints while the step uses pointer size, so this walk assumes a
	  // 32-bit process.
	  int nativeStringHandle = *(int*)((int)pstr + (i*sizeof(sbyte *)));
	  // Each result string is copied and freed here, leaving only the pointer array for the
	  // release below.
	  strings[i] = AdminApiMemMgmt.CopyAndFree(nativeStringHandle);
      }
      // free the pointer array
      AdminApiMemMgmt.Free((int)pstr);

      return strings;
    }
    
    /// <summary>
    /// Replicates data on a Policy or an Authorization Server.
    /// </summary>
    /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext in which to replicate the server.</param>
    /// <param name="server">The name of the machine whose data needs to be replicated.</param>
    public static void Replicate( 
      AdminContext ctxt, 
      string server )
    {
      try {
	int rsp;
	int status = ivadmin_server_replicate( ctxt.GetContext(), 
					       server, 
					       out rsp );
 	AdminResponse.Process(status, rsp);
      }
      // We get a NullReferenceException if someone
      // passes a null in the server variable.  This
      // message is a bit cryptic.
      catch(System.NullReferenceException) {
	throw(new AdminException("Server name does not exist."));
      }
    }

    /// <summary>
    /// Booleans become 1 or 0 for the native call, the certificate argument is always null, and the
    /// host name is also sent as the authorization application host.
    /// </summary>
    public static void ConfigureServer(AdminContext ctx, 
				       string cfgFile, 
				       string keystoreDir, 
				       string applicationName, 
				       string hostName, 
				       int    serverMode, 
				       string serverPwd, 
				       bool   listen, 
				       int    listenPort, 
				       bool   enableCertRefresh, 
				       int    keystorePwdLifetime, 
				       int    sslTimeout) {
      int rsp;

      int status = ivadmin_cfg_configureserver2(ctx.GetContext(), 
						cfgFile, 
						keystoreDir, 
						applicationName, 
						hostName, 
						serverMode, 
						serverPwd, 
						listen ? AdminConstants.IVADMIN_TRUE : AdminConstants.IVADMIN_FALSE, 
						listenPort, 
						enableCertRefresh ? AdminConstants.IVADMIN_TRUE : AdminConstants.IVADMIN_FALSE, 
						keystorePwdLifetime, 
						sslTimeout, 
						null, 
						hostName,
						out rsp );

      AdminResponse.Process(status, rsp);
    }

    /// <summary>
    /// Removes the server object for a Policy or an Authorization Server from the configuration file/database
    /// </summary>
    /// <param name="ctx">The IBM.Taltavel.AccessManager.Admin.AdminContext</param>
    /// <param name="cfgFile">The full path and name of the congiguration file containing the configuration information of the server being unconfigured.</param>
    /// <param name="applicationName">The name under which the server will be unconfigured.</param>
    /// <param name="hostName">The machine name (use IP address if you can) of the server being unconfigured.</param>
    public static void UnconfigureServer(AdminContext ctx, 
				       string cfgFile, 
				       string applicationName, 
				       string hostName) {
      int rsp;

      int status = ivadmin_cfg_unconfigureserver(ctx.GetContext(), 
						cfgFile, 
						applicationName, 
						hostName, 
						out rsp );

      AdminResponse.Process(status, rsp);
    }

  }
}
