using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{
    public sealed class POP
    {
        private String popId;

        /// <summary>
        /// ivadmin_pop_create native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP to be created.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_create")]
        static extern int ivadmin_pop_create(int ctx, string popid, out int rsp);

        /// <summary>
        /// ivadmin_pop_delete native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP to be deleted.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_delete")]
        static extern int ivadmin_pop_delete(int ctx, string popid, out int rsp);

        /// <summary>
        /// ivadmin_pop_list native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="count">Number of POPs returned.</param>
        /// <param name="poplist">List of POPs returned.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_list")]
        static extern unsafe int ivadmin_pop_list(int ctx, out int count,
							out char** poplist, out int rsp);

        /// <summary>
        /// ivadmin_pop_find native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP to be found.</param>
        /// <param name="count">Number of POPs to be returned.</param>
        /// <param name="obj_list">List of POPs returned.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_find")]
        private static extern unsafe int ivadmin_pop_find(int ctx, string popid,
			out int count, out char** obj_list, out int rsp);

        /// <summary>
        /// ivadmin_pop_get native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP to be retrieved.</param>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_get")]
        static extern int ivadmin_pop_get(int ctx, string popid, out int pop, out int rsp);

        /// <summary>
        /// ivadmin_pop_getdescription native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_getdescription")]
        static extern int ivadmin_pop_getdescription(int pop);

        /// <summary>
        /// ivadmin_pop_setdescription native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="desc">Description of POP.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setdescription")]
        static extern int ivadmin_pop_setdescription(int ctx, string popid,
						string desc, out int rsp);

        /// <summary>
        /// ivadmin_pop_gettod native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        /// <param name="days">Bitmap specifying the days of the week when this POP applies.</param>
        /// <param name="start">Minutes since midnight when this POP starts being in effect.</param>
        /// <param name="end">Minutes since midnight when this POP stops being in effect.</param>
        /// <param name="reference">Time reference used to interpret days, start, and end values.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_gettod")]
        static extern int ivadmin_pop_gettod(int pop, out int days, out int start,
				out int end, out int reference);

        /// <summary>
        /// ivadmin_pop_settod native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="days">Bitmap specifying the days of the week when this POP applies.</param>
        /// <param name="start">Minutes since midnight when this POP starts being in effect.</param>
        /// <param name="end">Minutes since midnight when this POP stops being in effect.</param>
        /// <param name="reference">Time reference used to interpret days, start, and end values.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_settod")]
        static extern int ivadmin_pop_settod(int ctx, string popid, int days, int start,
				int end, int reference, out int rsp);

        /// <summary>
        /// ivadmin_pop_getanyothernw native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        /// <param name="level">Access decision level to be used for anyothernw.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_getanyothernw")]
        static extern int ivadmin_pop_getanyothernw(int pop, out int level);

        /// <summary>
        /// ivadmin_pop_setanyothernw native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="authn_level">Authentication access decision level to be used for anyothernw.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setanyothernw")]
        static extern int ivadmin_pop_setanyothernw(int ctx, string popid,
						int authn_level, out int rsp);

        /// <summary>
        /// ivadmin_pop_setanyothernw_forbidden native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setanyothernw_forbidden")]
        static extern int ivadmin_pop_setanyothernw_forbidden(int ctx,
					string popid, out int rsp);

        /// <summary>
        /// ivadmin_pop_getipauth native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        /// <param name="count">Number of elements returned in each of the arrays.</param>
        /// <param name="networks">Array of network addresses.</param>
        /// <param name="netmasks">Array of netmasks.</param>
        /// <param name="authMethods">Array of authentication methods.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_getipauth")]
        static extern int ivadmin_pop_getipauth(int pop, out int count,
							[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out long[] networks,
							[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out long[] netmasks,
							[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out int[] authMethods);

        /// <summary>
        /// ivadmin_pop_setipauth native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="network">IP address of network.</param>
        /// <param name="netmask">Network mask for address.</param>
        /// <param name="authMethod">Authentication method level.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setipauth")]
        static extern int ivadmin_pop_setipauth(int ctx, string popid, Int64 network,
						Int64 netmask, int authMethod, out int rsp);

        /// <summary>
        /// ivadmin_pop_setipauth_forbidden native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="network">IP address of network.</param>
        /// <param name="netmask">Network mask for address.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setipauth_forbidden")]
        static extern int ivadmin_pop_setipauth_forbidden(int ctx, string popid,
				long network, long netmask, out int rsp);

        /// <summary>
        /// ivadmin_pop_removeipauth native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="network">IP address of network.</param>
        /// <param name="netmask">Network mask for address.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_removeipauth")]
        static extern int ivadmin_pop_removeipauth(int ctx, string popid,
				string network, string netmask, out int rsp);

        /// <summary>
        /// ivadmin_pop_getwarnmode native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_getwarnmode")]
        static extern int ivadmin_pop_getwarnmode(int pop);

        /// <summary>
        /// ivadmin_pop_setwarnmode native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="warn_mode">Warning mode.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setwarnmode")]
        static extern int ivadmin_pop_setwarnmode(int ctx, string popid, int warn_mode,
							out int rsp);

        /// <summary>
        /// ivadmin_pop_getauditlevel native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_getauditlevel")]
        static extern int ivadmin_pop_getauditlevel(int pop);

        /// <summary>
        /// ivadmin_pop_setauditlevel native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="audit_level">Set of auditable events for POP.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setauditlevel")]
        static extern int ivadmin_pop_setauditlevel(int ctx, string popid,
				int audit_level, out int rsp);

        /// <summary>
        /// ivadmin_pop_getqop native method
        /// </summary>
        /// <param name="pop">Handle to the PD Management object representing this POP.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_getqop")]
        static extern int ivadmin_pop_getqop(int pop);

        /// <summary>
        /// ivadmin_pop_setqop native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="popid">Name of POP.</param>
        /// <param name="qop_level">Minimum transport security level to be used.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport ("pdadminapi", EntryPoint="ivadmin_pop_setqop")]
        static extern int ivadmin_pop_setqop(int ctx, String popid,
						string qop_level, out int rsp);


        /// <summary>
        /// The constructor checks once that the POP exists on the server and keeps only its name.
        /// Every later call looks the POP up again by that name, so a POP deleted after
        /// construction shows up as an AdminException from whichever call runs next.
        /// </summary>
        public POP(AdminContext ctx, string popId)
		{
			if (Exists(ctx, popId))
			{
				this.popId = popId;
			}
			else
			{
				// Any AdminException raised while looking the POP up, not only "not found", ends
				// up here, because Exists folds every such failure into false.
				throw new AdminException("POP does not exist (" + popId + ")");
			}
        }

        public string Id
        {
            get
            {
                return popId;
            }
        }

        /// <summary>
        /// Setters pass the POP name straight to the server and never fetch a handle, so they have
        /// nothing to free.
        /// </summary>
        public void SetDescription(AdminContext ctx, String newDescription)
        {
            int rspHandle;
            int retval = ivadmin_pop_setdescription(ctx.GetContext(), popId, newDescription, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Each getter follows the same order: fetch a handle, let AdminResponse.Process throw on
        /// failure, read the value from the handle, then free it. The read must come before the
        /// Free, because the value comes from that handle.
        /// </summary>
        public String GetDescription(AdminContext ctx)
        {
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            // The description is read before the handle is freed, because it is taken from that
            // handle.
            String desc = AdminApiMemMgmt.Copy(ivadmin_pop_getdescription(pop));
            AdminApiMemMgmt.Free(pop);

            return desc;
        }

        /// <summary>
        /// The four TimeOfWeek fields go through to the server unchanged. Start and end are minutes
        /// since midnight, so 09:00 is 9 * 60 = 540 and 17:30 is 17 * 60 + 30 = 1050.
        /// </summary>
        public void SetTimeOfWeek(AdminContext ctx, TimeOfWeek tow)
        {
            int rspHandle;
            int retval = ivadmin_pop_settod(ctx.GetContext(), popId, tow.DaysBitmap, tow.StartMinutesSinceMidnight, tow.EndMinutesSinceMidnight, tow.TimeReference, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        public TimeOfWeek GetTimeOfWeek(AdminContext ctx)
        {
            TimeOfWeek tow = null;
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            int daysBitmap;
            int startMinSinceMidnight;
            int endMinSinceMidnight;
            int timeReference;

            // The return value of the time-of-day read is not checked, so whatever the out
            // parameters hold is copied into the result.
            ivadmin_pop_gettod(pop, out daysBitmap, out startMinSinceMidnight, out endMinSinceMidnight, out timeReference);
            // The handle is freed only after all four out values have been captured into locals.
            AdminApiMemMgmt.Free(pop);

            tow = new TimeOfWeek();
            tow.DaysBitmap = daysBitmap;
            tow.StartMinutesSinceMidnight = startMinSinceMidnight;
            tow.EndMinutesSinceMidnight = endMinSinceMidnight;
            tow.TimeReference = timeReference;

            return tow;
        }

        /// <summary>
        /// This marks every network not covered by an IP auth entry as forbidden.
        /// SetAnyOtherNetwork sets an authentication level for those networks instead.
        /// </summary>
        public void SetAnyOtherNetworkForbidden(AdminContext ctx)
        {
            int rspHandle;
            int retval = ivadmin_pop_setanyothernw_forbidden(ctx.GetContext(), popId, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        public void SetAnyOtherNetwork(AdminContext ctx, Int32 authnLevel)
        {
            int rspHandle;
            int retval = ivadmin_pop_setanyothernw(ctx.GetContext(), popId, authnLevel, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        public Int32 GetAnyOtherNetwork(AdminContext ctx)
        {
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            int level;
            // The level is captured into a local before the handle is freed.
            ivadmin_pop_getanyothernw(pop, out level);
            AdminApiMemMgmt.Free(pop);

            return level;
        }

        /// <summary>
        /// This returns null, not an empty array, when the POP has no IP auth entries. Callers must
        /// check for null before looping.
        /// </summary>
        public IPAuth[] ListIPAuth(AdminContext ctx)
        {
            IPAuth[] result = null;
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            int count = 0;
            long[] networks;
            long[] netmasks;
            int[] authMethods;

            // The network, netmask and method arrays are parallel. Entry i of each describes the
            // same rule.
            retval = ivadmin_pop_getipauth(pop, out count, out networks, out netmasks, out authMethods);
            AdminApiMemMgmt.Free(pop);

            if (count > 0)
            {
                // The three arrays must all have exactly count elements. If any length differs,
                // nothing is returned and an exception is raised instead of a partial list.
                if (networks.Length == count && netmasks.Length == count &&
                    authMethods.Length == count)
                {
                    result = new IPAuth[count];

                    for (int i = 0; i < count; ++i)
                    {
                        // The new IPAuth already holds its own IPNetwork, so the nested Address
                        // fields can be assigned directly.
                        result[i] = new IPAuth();
                        result[i].Network.Network.Address = networks[i];
                        result[i].Network.Netmask.Address = netmasks[i];
                        result[i].AuthnLevel = authMethods[i];
                    }
                }
                else
                {
                    throw new AdminException("Inconsistent IPAuth data returned from POP.");
                }
            }

            return result;
        }

        /// <summary>
        /// The network and netmask are sent as numeric addresses here. RemoveIPAuth sends the same
        /// values as dotted-decimal strings.
        /// </summary>
        public void SetIPAuth(AdminContext ctx, IPAuth ipa)
        {
            int rspHandle;
            int retval = ivadmin_pop_setipauth(ctx.GetContext(), popId,
				ipa.Network.Network.Address, ipa.Network.Netmask.Address, 
				ipa.AuthnLevel, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// This records the given network as forbidden. No authentication level is passed.
        /// </summary>
        public void SetIPAuthForbidden(AdminContext ctx,
			IBM.Taltavel.AccessManager.Core.IPNetwork ipn)
        {
            int rspHandle;
            int retval = ivadmin_pop_setipauth_forbidden(ctx.GetContext(), popId,
				ipn.Network.Address, ipn.Netmask.Address, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// The network and netmask are passed as dotted-decimal strings, because this native entry
        /// point takes strings rather than numbers.
        /// </summary>
        public void RemoveIPAuth(AdminContext ctx, 
			IBM.Taltavel.AccessManager.Core.IPNetwork ipn)
        {
            int rspHandle;
            int retval = ivadmin_pop_removeipauth(ctx.GetContext(), popId,
				ipn.Network.AddressDottedDecimal,
				ipn.Netmask.AddressDottedDecimal, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        public bool GetWarningMode(AdminContext ctx)
        {
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            bool warnMode = false;
            // Any non-zero mode from the server counts as warning mode on. SetWarningMode only
            // ever writes 1 or 0.
            if (ivadmin_pop_getwarnmode(pop) != 0)
            {
                warnMode = true;
            }
            AdminApiMemMgmt.Free(pop);

            return warnMode;
        }

        public void SetWarningMode(AdminContext ctx, bool warningMode)
        {
            int rspHandle;
            // The bool is mapped to 1 for true and 0 for false for the native call.
            int retval = ivadmin_pop_setwarnmode(ctx.GetContext(), popId, warningMode ? AdminConstants.IVADMIN_TRUE : AdminConstants.IVADMIN_FALSE, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// The audit level is a bitmap of auditable events, passed to the server unchanged.
        /// </summary>
        public void SetAuditLevel(AdminContext ctx, int auditBitmap)
        {
            int rspHandle;
            int retval = ivadmin_pop_setauditlevel(ctx.GetContext(), popId, auditBitmap, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        public int GetAuditLevel(AdminContext ctx)
        {
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            // The audit level is read before the handle is freed.
            int auditLevel = ivadmin_pop_getauditlevel(pop);
            AdminApiMemMgmt.Free(pop);

            return auditLevel;
        }

        public void SetQualityOfProtection(AdminContext ctx, String newQualityOfProtection)
        {
            int rspHandle;
            int retval = ivadmin_pop_setqop(ctx.GetContext(), popId, newQualityOfProtection, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        public String GetQualityOfProtection(AdminContext ctx)
        {
            int pop;
            int rspHandle;

            int retval = ivadmin_pop_get(ctx.GetContext(), popId, out pop, out rspHandle);
            AdminResponse.Process(retval, rspHandle);

            // The protection level string is read before the handle is freed.
            String qop_level = AdminApiMemMgmt.Copy(ivadmin_pop_getqop(pop));
            AdminApiMemMgmt.Free(pop);

            return qop_level;
        }

        /// <summary>
        /// Wraps the ivadmin_pop_find pdadmin API method
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <returns>An array of strings.</returns>
		public unsafe String[] Find(AdminContext ctx)
		{
			int rspHandle = 0;
            char** poplist;
			int count;
			int retval = ivadmin_pop_find(ctx.GetContext(), popId, out count, out poplist, out rspHandle);
			AdminResponse.Process(retval, rspHandle);

            String[] result = new String[count];
			for (int i = 0; i < count; ++i)
			{
                // Each native string is copied into a managed string and its native memory freed
                // one at a time. The pointer array is freed separately afterwards.
                result[i] = AdminApiMemMgmt.CopyAndFree((int)poplist[i]);
			}
			// The outer pointer array is freed only after every element has been copied, because
			// the loop still reads from it.
			AdminApiMemMgmt.Free((int)poplist);

			return result;
		}

        /// <summary>
        /// Creates a new POP.
        /// </summary>
        static public void Create(AdminContext ctx, string popId)
        {
            int rspHandle;
            int retval = ivadmin_pop_create(ctx.GetContext(), popId, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Deletes a POP.
        /// </summary>
        static public void Delete(AdminContext ctx, String popId)
        {
            int rspHandle;
            int retval = ivadmin_pop_delete(ctx.GetContext(), popId, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Retrives an array of POP names.
        /// </summary>
        static public unsafe String[] List(AdminContext ctx)
        {
            int rspHandle;
            char** poplist;
            int count;
            int retval = ivadmin_pop_list(ctx.GetContext(), out count, out poplist, out rspHandle);
            AdminResponse.Process(retval, rspHandle);
            String[] popIds = new String[count];
            for (int i = 0; i < count; ++i)
            {
                // Each element is copied and freed. The list itself is freed after the loop.
                popIds[i] = AdminApiMemMgmt.CopyAndFree((int) poplist[i]);
            }
            AdminApiMemMgmt.Free((int)poplist);
            return popIds;
        }

        /// <summary>
        /// Tests existence of a POP.
        /// </summary>
        static public bool Exists(AdminContext ctxt, String popId)
        {
            bool exists = false;

            try
            {
                int pop;
                int rspHandle;
                int retval = ivadmin_pop_get(ctxt.GetContext(), popId, out pop, out rspHandle);
                AdminResponse.Process(retval, rspHandle);
                // The handle is only used to prove the POP exists, so it is freed at once.
                AdminApiMemMgmt.Free(pop);

                exists = true;
            }
            catch (AdminException)
            {
                // Ignore the exception; it tells us it doesn't exist,
                // and that interests us the most.
            }

            return exists;
        }
    }

    /// <summary>
    /// This class implements a wrapper for the pdadminapi authorization rule methods.
    /// It handles the reading and setting of the description, rule text and fail reason
    /// of an authzrule object.
    /// 
    /// The underlying authorization rule is identified using its unique name. 
    /// </summary>
    public class AuthzRule
    {
        /// <summary>
        /// This holds the rule name only. Every member looks the rule up on the server again by
        /// this name.
        /// </summary>
        private String ruleId;

        /// <summary>
        /// Maps to ivadmin_authzrule_create
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="ruleid">Name of authzrule to be created.</param>
        /// <param name="ruledesc">Description of authzrule to be created.</param>
        /// <param name="ruletext">Rule text for authzrule to be created.</param>
        /// <param name="failreason">Fail reason for authzrule to be created.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_create")]
        static extern private int ivadmin_authzrule_create(int ctx, string ruleid, string ruledesc, string ruletext, string failreason, out int rsp);

        /// <summary>
        /// ivadmin_authzrule_delete native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="ruleid">Name of authzrule to be deleted.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_delete")]
        static extern private int ivadmin_authzrule_delete(int ctx, string ruleid, out int rsp);

        /// <summary>
        /// ivadmin_authzrule_list native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="count">Number of authzrules returned.</param>
        /// <param name="ruleids">List of authzrules returned.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_list")]
        static extern private unsafe int ivadmin_authzrule_list(int ctx, out int count, out char** ruleids, out int rsp);

        /// <summary>
        /// ivadmin_authzrule_get native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="ruleid">Name of authzrule to be retrieved.</param>
        /// <param name="rule">Handle to the PD Management object representing this authzrule.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_get")]
        static extern private int ivadmin_authzrule_get(int ctx, string ruleid, out int rule, out int rsp);

        /// <summary>
        /// ivadmin_authzrule_getdescription native method
        /// </summary>
        /// <param name="rule">Handle to the PD Management object representing this authzrule.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_getdescription")]
        static extern private int ivadmin_authzrule_getdescription(int rule);

        /// <summary>
        /// ivadmin_authzrule_getruletext native method
        /// </summary>
        /// <param name="rule">Handle to the PD Management object representing this authzrule.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_getruletext")]
        static extern private int ivadmin_authzrule_getruletext(int rule);

        /// <summary>
        /// ivadmin_authzrule_getfailreason native method
        /// </summary>
        /// <param name="rule">Handle to the PD Management object representing this authzrule.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_getfailreason")]
        static extern private int ivadmin_authzrule_getfailreason(int rule);

        /// <summary>
        /// ivadmin_authzrule_setdescription native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="ruleid">Name of authzrule.</param>
        /// <param name="description">Description of authzrule.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_setdescription")]
        static extern private int ivadmin_authzrule_setdescription(int ctx, string ruleid, string description, out int rsp);

        /// <summary>
        /// ivadmin_authzrule_setruletext native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="ruleid">Name of authzrule.</param>
        /// <param name="ruletext">Ruletext of authzrule.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_setruletext")]
        static extern private int ivadmin_authzrule_setruletext(int ctx, string ruleid, string ruletext, out int rsp);

        /// <summary>
        /// ivadmin_authzrule_setfailreason native method
        /// </summary>
        /// <param name="ctx">Admin PD context.</param>
        /// <param name="ruleid">Name of authzrule.</param>
        /// <param name="failreason">Failreason of authzrule.</param>
        /// <param name="rsp">Admin response object.</param>
        [DllImport("pdadminapi", EntryPoint = "ivadmin_authzrule_setfailreason")]
        static extern private int ivadmin_authzrule_setfailreason(int ctx, string ruleid, string failreason, out int rsp);


        /// <summary>
        /// Wraps the ivadmin_authzrule_get pdadmin API method.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="ruleId">The name of the object to retrieve</param>
        /// <exception cref="AdminException">If the authzrule does not exist.</exception>
        public AuthzRule(AdminContext ctx, String ruleId)
        {
            // Existence is checked only here, at construction. A rule deleted afterwards fails in
            // whichever method calls the server next.
            if (Exists(ctx, ruleId))
            {
                this.ruleId = ruleId;
            }
            else
            {
                throw new AdminException("Authorization rule does not exist (" + ruleId + ")");
            }
        }

        /// <summary>
        /// Wraps the ivadmin_authzrule_setdescription Admin API method.
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="ruleDescription">The new description for this authzrule</param>
        /// </summary>
        public void SetDescription(AdminContext ctx, String ruleDescription)
        {
            int rspHandle = 0;

            // The setters work by rule name and fetch no handle, so there is nothing to free.
            int retval = ivadmin_authzrule_setdescription(ctx.GetContext(), ruleId, ruleDescription, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }


        /// <summary>
        /// Wraps the ivadmin_authzrule_setruletext Admin API method.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="ruleText">The new ruletext for this authzrule</param>
        public void SetRuleText(AdminContext ctx, String ruleText)
        {
            int rspHandle = 0;

            int retval = ivadmin_authzrule_setruletext(ctx.GetContext(), ruleId, ruleText, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Wraps the ivadmin_authzrule_setfailreason Admin API method.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="failReason">The new failReason for this authzrule</param>
        public void SetFailReason(AdminContext ctx, String failReason)
        {
            int rspHandle = 0;

            int retval = ivadmin_authzrule_setfailreason(ctx.GetContext(), ruleId, failReason, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Returns the unique name of the authorization rule.
        /// </summary>
        public string Id
        {
            get
            {
                return ruleId;
            }
        }


        /// <summary>
        /// Returns the description of the authorization rule by calling Admin API methods.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <returns>description String value.</returns>
        public String GetDescription(AdminContext ctx)
        {
            int rule = 0;
            int rspHandle = 0;

            int retval = ivadmin_authzrule_get(ctx.GetContext(), ruleId, out rule, out rspHandle);

            AdminResponse.Process(retval, rspHandle);

            // The description is read before the handle is freed, because it is taken from that
            // handle.
            String desc = AdminApiMemMgmt.Copy(ivadmin_authzrule_getdescription(rule));
            AdminApiMemMgmt.Free(rule);

            return desc;
        }

        /// <summary>
        /// Wraps the ivadmin_authzrule_getruletext Admin API method.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <returns>ruleText String value.</returns>
        public String GetRuleText(AdminContext ctx)
        {
            int rule = 0;
            int rspHandle = 0;

            int retval = ivadmin_authzrule_get(ctx.GetContext(), ruleId, out rule, out rspHandle);

            AdminResponse.Process(retval, rspHandle);

            // The rule text is read before the handle is freed.
            String ruleText = AdminApiMemMgmt.Copy(ivadmin_authzrule_getruletext(rule));
            AdminApiMemMgmt.Free(rule);

            return ruleText;
        }

        /// <summary>
        /// Wraps the ivadmin_authzrule_getfailreason Admin API method.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <returns>failReason String value.</returns>
        public String GetFailReason(AdminContext ctx)
        {
            int rule = 0;
            int rspHandle = 0;

            int retval = ivadmin_authzrule_get(ctx.GetContext(), ruleId, out rule, out rspHandle);

            AdminResponse.Process(retval, rspHandle);

            // The fail reason is read before the handle is freed.
            String failReason = AdminApiMemMgmt.Copy(ivadmin_authzrule_getfailreason(rule));
            AdminApiMemMgmt.Free(rule);

            return failReason;
        }

        /// <summary>
        /// Determines whether a given authzrule already exists in the policy server.
        /// </summary>
        /// <remarks>
        /// Can be used before creating a new authzrule
        /// </remarks>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="ruleId">The name of the authzrule to check for existance</param>
        /// <returns>True if the authzrule exists, false otherwise.</returns>
        public static bool Exists(AdminContext ctx, String ruleId)
        {
            // Any AdminException from the lookup, whatever its cause, makes this return false.
            bool exists = false;

            try
            {
                int rule = 0; 
                int rspHandle = 0;
                int retval = ivadmin_authzrule_get(ctx.GetContext(), ruleId, out rule, out rspHandle);
                AdminResponse.Process(retval, rspHandle);
                // The handle is only used to prove the rule exists, so it is freed immediately.
                AdminApiMemMgmt.Free(rule);

                exists = true;
            }
            catch (AdminException)
            {
                // Ignore the exception; it tells us it doesn't exist,
                // and that interests us the most.
            }

            return exists;
        }

        /// <summary>
        /// Creates a new authorization rule.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="ruleId">Rule name.</param>
        /// <param name="ruleDescription">Rule description.</param>
        /// <param name="ruleText">Rule text.</param>
        /// <param name="failReason">Fail reason.</param>
        public static void Create(AdminContext ctx, String ruleId, String ruleDescription, String ruleText, String failReason)
        {
            int rspHandle = 0;

            // The description, text and fail reason are all set in one call, so a failure leaves
            // no partly created rule from this side.
            int retval = ivadmin_authzrule_create(ctx.GetContext(), ruleId, ruleDescription, ruleText, failReason, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Deletes an existing authorization rule.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <param name="ruleId">Rule name.</param>
        public static void Delete(AdminContext ctx, String ruleId)
        {
            int rspHandle = 0;

            int retval = ivadmin_authzrule_delete(ctx.GetContext(), ruleId, out rspHandle);

            AdminResponse.Process(retval, rspHandle);
        }

        /// <summary>
        /// Retrieves an array of authorization rule names.
        /// </summary>
        /// <param name="ctx">The Admin API instance to use to make the call.</param>
        /// <returns>An array of rule Ids.</returns>
        public static String[] List(AdminContext ctx)
        {
            // This returns null, not an empty array, when there are no rules. Callers must check
            // for null.
            int rspHandle = 0;
            unsafe
            {
                char** ruleids;
                int count = 0;

                int retval = ivadmin_authzrule_list(ctx.GetContext(), out count, out ruleids, out rspHandle);

                AdminResponse.Process(retval, rspHandle);

                String[] ruleIds = null;

                if (count > 0)
                {
                    ruleIds = new String[count];
                    for (int i = 0; i < count; ++i)
                    {
                        // Each native string is copied to managed memory and freed as it is
                        // copied.
                        ruleIds[i] = AdminApiMemMgmt.CopyAndFree((int)ruleids[i]);
                    }
                    // The pointer array is freed only when count is above zero, after all its
                    // elements have been copied.
                    AdminApiMemMgmt.Free((int)ruleids);
                }

                return ruleIds;
            }
        }

    }

    /// <summary>
    /// Gives details of times at which access to POP applies.
    /// </summary>
    public sealed class TimeOfWeek
    {
        public TimeOfWeek() { }

        /// <summary>
        /// Two values are equal when all four fields match. The argument must not be null, because
        /// its fields are read directly.
        /// </summary>
        public bool Equals(TimeOfWeek tow)
        {
            return (DaysBitmap == tow.DaysBitmap &&
                StartMinutesSinceMidnight == tow.StartMinutesSinceMidnight &&
                EndMinutesSinceMidnight == tow.EndMinutesSinceMidnight &&
                TimeReference == tow.TimeReference);
        }

        /// <summary>
        /// Each bit in this value marks one day of the week on which the POP applies.
        /// </summary>
        private int daysBitmap;
        public int DaysBitmap
        {
            get
            {
                return daysBitmap;
            }
            set
            {
                daysBitmap = value;
            }
        }
        
        /// <summary>
        /// Minutes since midnight, for example 08:15 is 8 * 60 + 15 = 495.
        /// </summary>
        private int startMinutesSinceMidnight;
        public int StartMinutesSinceMidnight
        {
            get
            {
                return startMinutesSinceMidnight;
            }
            set
            {
                startMinutesSinceMidnight = value;
            }
        }

        private int endMinutesSinceMidnight;
        public int EndMinutesSinceMidnight
        {
            get
            {
                return endMinutesSinceMidnight;
            }
            set
            {
                endMinutesSinceMidnight = value;
            }
        }

        /// <summary>
        /// This reference says how the days, start and end values are to be interpreted. It is
        /// compared like any other field in Equals.
        /// </summary>
        private int timeReference;
        public int TimeReference
        {
            get
            {
                return timeReference;
            }
            set
            {
                timeReference = value;
            }
        }
    }

    /// <summary>
    /// Details of an IP network and associated requried authentication level
    /// for POP definition.
    /// </summary>
    public sealed class IPAuth
    {
        /// <summary>
        /// The network is created here so that callers can set the nested address fields without
        /// allocating it first.
        /// </summary>
        public IPAuth()
        {
            this.network = new IBM.Taltavel.AccessManager.Core.IPNetwork();
            this.authnLevel = 0;
        }

        private int authnLevel;
        public int AuthnLevel
        {
            get
            {
                return authnLevel;
            }
            set
            {
                this.authnLevel = value;
            }
        }

        private IBM.Taltavel.AccessManager.Core.IPNetwork network;
        public IBM.Taltavel.AccessManager.Core.IPNetwork Network
        {
            get
            {
                return this.network;
            }
            set
            {
                this.network = value;
            }
        }

        /// <summary>
        /// Equality depends on IPNetwork.Equals for the network part. The argument must not be
        /// null.
        /// </summary>
        public bool Equals(IPAuth ipa)
        {
            return (authnLevel == ipa.AuthnLevel && network.Equals(ipa.Network));
        }
    }

    #region SetPasswordPolicy helper classes

    /// <summary>
    /// Each policy holder pairs a value with an Unset flag. Unset marks the setting as having no
    /// value of its own, so the number beside it is then not meaningful.
    /// </summary>
    public sealed class AccountExpirationPolicy
	{
		/// <summary>
		/// Unlimited and Unset are independent flags. When either is true, Seconds is not the
		/// effective value.
		/// </summary>
		public AccountExpirationPolicy(int seconds, bool unlimited, bool unset)
		{
			this.seconds = seconds;
			this.unlimited = unlimited;
			this.unset = unset;
		}

		private int seconds;
		public int Seconds
		{
			get
			{
				return this.seconds;
			}
			set
			{
				this.seconds = value;
			}
		}

		private bool unlimited;
		public bool Unlimited
		{
			get
			{
				return this.unlimited;
			}
			set
			{
				this.unlimited = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return this.unset;
			}
			set
			{
				this.unset = value;
			}
		}

		private bool checkLength(int length)
		{
			return length != 0;
		}
	}

	public sealed class DisableTimePolicy
	{
		/// <summary>
		/// Disable and Unset are independent flags beside the number of seconds.
		/// </summary>
		public DisableTimePolicy(int seconds, bool disable, bool unset)
		{
			this.seconds = seconds;
			this.disable = disable;
			this.unset = unset;
		}

		private int seconds;
		public int Seconds
		{
			get
			{
				return this.seconds;
			}
			set
			{
				this.seconds = value;
			}
		}

		private bool disable;
		public bool Disable
		{
			get
			{
				return this.disable;
			}
			set
			{
				this.disable = value;
			}
		}

        private bool unset;
		public bool Unset
		{
			get
			{
				return this.unset;
			}
			set
			{
				this.unset = value;
			}
		}
	}

	public sealed class MaxLoginFailsPolicy
	{
		/// <summary>
		/// Failures is a count of login failures. Unset marks the limit as not set.
		/// </summary>
		public MaxLoginFailsPolicy(int failures, bool unset)
		{
			this.failures = failures;
			this.unset = unset;
		}

		private int failures;
		public int Failures
		{
			get
			{
				return failures;
			}	
			set
			{
				failures = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return this.unset;
			}
			set
			{
				this.unset = value;
			}
		}
	}

	public sealed class MaxPwdRepCharsPolicy
	{
		public MaxPwdRepCharsPolicy(int chars, bool unset)
		{
			this.chars = chars;
			this.unset = unset;
		}

        private int chars;
		public int Chars
		{
			get
			{
				return chars;
			}	
			set
			{
				chars = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return unset;
			}
			set
			{
				unset = value;
			}
		}
	}

	public sealed class MinPwdAlphasPolicy
	{
		public MinPwdAlphasPolicy(int chars, bool unset)
		{
			this.chars = chars;
			this.unset = unset;
		}

        private int chars;
		public int Chars
		{
			get
			{
				return chars;
			}	
			set
			{
				chars = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return unset;
			}
			set
			{
				unset = value;
			}
		}
	}

	public sealed class MinPwdNonAlphasPolicy
	{
		public MinPwdNonAlphasPolicy(int chars, bool unset)
		{
			this.chars = chars;
			this.unset = unset;
		}

		private int chars;
		public int Chars
		{
			get
			{
				return chars;
			}	
			set
			{
				chars = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return unset;
			}
			set
			{
				unset = value;
			}
		}
	}

	public sealed class PasswordAgePolicy
	{
		/// <summary>
		/// The password age is given in seconds, for example one day is 24 * 60 * 60 = 86400.
		/// </summary>
		public PasswordAgePolicy(int seconds, bool unset)
		{
			this.seconds = seconds;
			this.unset = unset;
		}

		private int seconds;
		public int Seconds
		{
			get
			{
				return seconds;
			}	
			set
			{
				seconds = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return unset;
			}
			set
			{
				unset = value;
			}
		}
	}

	public sealed class PasswordLengthPolicy
	{
		public PasswordLengthPolicy(int len, bool unset)
		{
			this.len = len;
			this.unset = unset;
		}

        private int len;
		public int Len
		{
			get
			{
				return len;
			}	
			set
			{
				len = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return unset;
			}
			set
			{
				unset = value;
			}
		}
	}

	public sealed class PwdSpacesPolicy
	{
		/// <summary>
		/// Allowed only has meaning when Unset is false.
		/// </summary>
		public PwdSpacesPolicy(bool allowed, bool unset)
		{
			this.allowed = allowed;
			this.unset = unset;
		}

		private bool allowed;
		public bool Allowed
		{
			get
			{
				return this.allowed;
			}
			set
			{
				this.allowed = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return this.unset;
			}	
			set
			{
				this.unset = value;
			}
		}
	}

	public sealed class TODAccessPolicy
	{
		/// <summary>
		/// The TimeOfWeek is stored by reference, so later changes to it show through this policy.
		/// </summary>
		public TODAccessPolicy(TimeOfWeek tow, bool unset)
		{
			this.tow = tow;
			this.unset = unset;
		}

		private TimeOfWeek tow;
		public TimeOfWeek Tow
		{
			get
			{
				return this.tow;
			}
			set
			{
				this.tow = value;
			}
		}

		private bool unset;
		public bool Unset
		{
			get
			{
				return this.unset;
			}
			set
			{
				this.unset = value;
			}
		}
	}

    #endregion
}
