namespace IBM.Taltavel.AccessManager.Admin
{
	/// <summary>
	/// Class containing constants used in the classes within the package.
	/// </summary>
	public class AdminConstants
	{
		// general values
		public const int IVADMIN_FALSE = 0;
		/// <summary>
		/// IVADMIN_FALSE and IVADMIN_TRUE are integer flags rather than bool, for values passed as
		/// int to the native admin API.
		/// </summary>
		public const int IVADMIN_TRUE  = 1;
		/// <summary>
		/// A policy length of -1 disables the length policy instead of setting a length, so it must
		/// not be treated as a count.
		/// </summary>
		public const int POLICY_LENGTH_DISABLE = -1;

		//audit values
		public const int IVADMIN_AUDIT_NONE   = 0;
		/// <summary>
		/// Audit values are bit flags that combine with bitwise OR. IVADMIN_AUDIT_ALL (15) is 1 | 2
		/// | 4 | 8, so a new flag would have to be added to it as well.
		/// </summary>
		public const int IVADMIN_AUDIT_PERMIT = 1;
		public const int IVADMIN_AUDIT_DENY   = 2;
		public const int IVADMIN_AUDIT_ERROR  = 4;
		public const int IVADMIN_AUDIT_ADMIN  = 8;
		public const int IVADMIN_AUDIT_ALL    = 15;

		// time values
		public const int IVADMIN_TIME_LOCAL   = 0;
		public const int IVADMIN_TIME_UTC     = 1;
		
		// tod values
		public const int IVADMIN_TOD_ANY     = 0;
		/// <summary>
		/// Each day is one bit, Sunday 1 through Saturday 64. For example, weekday is MON..FRI =
		/// 2+4+8+16+32 = 62, weekend is SUN|SAT = 1+64 = 65, and all is 127. IVADMIN_TOD_ANY (0)
		/// sets no day bits.
		/// </summary>
		public const int IVADMIN_TOD_SUN     = 1;
		public const int IVADMIN_TOD_MON     = 2;
		public const int IVADMIN_TOD_TUE     = 4;
		public const int IVADMIN_TOD_WED     = 8;
		public const int IVADMIN_TOD_THU     = 16;
		public const int IVADMIN_TOD_FRI     = 32;
		public const int IVADMIN_TOD_SAT     = 64;
		public const int IVADMIN_TOD_ALL     = 127;
		public const int IVADMIN_TOD_WEEKDAY = 62;
		public const int IVADMIN_TOD_WEEKEND = 65;
		/// <summary>
		/// These are time unit multipliers, not day bits. They count minutes, so one o'clock is 60
		/// minutes.
		/// </summary>
		public const int IVADMIN_TOD_MINUTES = 1;
		public const int IVADMIN_TOD_OCLOCK  = 60;

		// Quality of Protection (QOP) Values
		public const string IVADMIN_QOP_NONE       = "none";
		public const string IVADMIN_QOP_INTEGRITY  = "integrity";
		public const string IVADMIN_QOP_PRIVACY    = "privacy";

		// PDADMIN domains from the CLI docs
		// domain names used with the SF_LOGIN_DATA struct (used in the "create" methods).
		public const string IVADMIN_DOMAIN_MANAGEMENT = "/DomainManagement/";
		public const string IVADMIN_DOMAIN_LOCAL = "/DomainLocal/";
		// domain name of the Policy Server domain
		public const string IVADMIN_DOMAIN_DEFAULT = "Default";
		
		// codeset to use
		public const string IVADMIN_CODESET_UTF8    = "UTF8";      // convert from xxx to utf-8
		public const string IVADMIN_CODESET_LOCAL   = "local";     // convert from xxx to local
		
		// name of the configuration files
		public const string IVADMIN_CFG_CFGFILE_AMRTE    = "pd.conf";   // the name of the config file for runtime
		public const string IVADMIN_CFG_CFGFILE_AMMGRD   = "ivmgrd.conf";  // the name of the config file for policy server
		public const string IVADMIN_CFG_CFGFILE_AMACLD   = "ivacld.conf";  // the name of the config file for authorization server
		public const string IVADMIN_CFG_CFGFILE_AMPROXY  = "pdproxy.conf";   // the name of the config file for proxy server		
			
		// stanza names within config files
		public const string IVADMIN_CFG_STANZA_SSL       = "ssl";       // name of the section dealing with ssl
		public const string IVADMIN_CFG_STANZA_POLICY_SVR= "manager";   // name of section dealing with policy server info
		public const string IVADMIN_CFG_STANZA_LDAP      = "ldap";      // name of section dealing with ldap server info

		// key names within stanzas within config files
		public const string IVADMIN_CFG_KEY_POLICY_SVR          = "new-policy-hostport";  // name of the key that will return the host:port 
		public const string IVADMIN_CFG_KEY_POLICY_SVR_HOSTNAME = "master-host";  // name of the key that will return the host 
		public const string IVADMIN_CFG_KEY_POLICY_SVR_PORT     = "master-port";  // name of the key that will return the port
		
		public const string IVADMIN_CFG_KEY_SSL_KEYFILE         = "ssl-keyfile";         // name of the key that will return the ssl keyfile
		public const string IVADMIN_CFG_KEY_SSL_STASHFILE       = "ssl-keyfile-stash";   // name of key that will return ssl keyfile stashfile
		public const string IVADMIN_CFG_KEY_SSL_PASSWORD        = "ssl-keyfile-pwd";     // name of key that will return the ssl keyfile pwd	

		public const string IVADMIN_CFG_KEY_SSL_LOCAL_DOMAIN   = "ssl-local-domain";      // name of key that will return the local DN for the SSL policy server

		public const string IVADMIN_CFG_KEY_REGISTRY_PASSWORD   = "bind-pwd";        // name of key that will return the registry password

		// response messages we will catch
		public const int IVADMIN_REASON_ALREADY_EXISTS                  = 1;

		// constants used in responses
		public const int IVADMIN_RESPONSE_INFO = 	0;
		public const int IVADMIN_RESPONSE_WARNING = 	1;
		public const int IVADMIN_RESPONSE_ERROR =	2;
		
		// misc used in api
		public const int IVADMIN_MAXRETURN = 0;
		/// <summary>
		/// "*" is the wildcard pattern that matches every name in list calls.
		/// </summary>
		public const string IVADMIN_ALLPATTERN = "*";

		// protected object types
		public const int IVADMIN_PROTOBJ_TYPE__UNKNOWN       = 0;
		public const int IVADMIN_PROTOBJ_TYPE__DOMAIN        = 1;
		public const int IVADMIN_PROTOBJ_TYPE__FILE          = 2;
		public const int IVADMIN_PROTOBJ_TYPE__PROGRAM       = 3;
		public const int IVADMIN_PROTOBJ_TYPE__DIR           = 4;
		public const int IVADMIN_PROTOBJ_TYPE__JNCT          = 5;
		public const int IVADMIN_PROTOBJ_TYPE__WEBSEAL_SVR   = 6;
		public const int IVADMIN_PROTOBJ_TYPE__NETSEAL_SVR   = 7;
		public const int IVADMIN_PROTOBJ_TYPE__EXTERN_AUTH_SVR = 8;
		public const int IVADMIN_PROTOBJ_TYPE__HTTP_SVR      = 9;
		public const int IVADMIN_PROTOBJ_TYPE__NON_EXIST_OBJ = 10;
		public const int IVADMIN_PROTOBJ_TYPE__CONTAINER     = 11;
		public const int IVADMIN_PROTOBJ_TYPE__LEAF          = 12;
		public const int IVADMIN_PROTOBJ_TYPE__PORT          = 13;
		public const int IVADMIN_PROTOBJ_TYPE__APP_CONTAINER = 14;
		public const int IVADMIN_PROTOBJ_TYPE__APP_LEAF      = 15;
		public const int IVADMIN_PROTOBJ_TYPE__MGMT_OBJ      = 16;
		public const int IVADMIN_PROTOBJ_TYPE__NETSEAL_NET   = 17;

		// SSO Credentials types.
		public const int IVADMIN_SSOCRED_SSOWEB = 0;
		public const int IVADMIN_SSOCRED_SSOGROUP = 1;
	}
}
