using IBM.Taltavel.AccessManager.Core;
using System;
using System.Runtime.InteropServices;

namespace IBM.Taltavel.AccessManager.Admin
{
	/// <summary>
	/// Provides management capabilities for protected objects.
	/// </summary>
	public class ProtObj
	{
		#region API Declarations
		/// <summary>
		/// Native entry points return a status code and report server detail through rsp; every
		/// caller hands both to AdminResponse.Process, so a failure surfaces there and not here.
		/// </summary>
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_create(int ctxt,
			string objid,
			int type,
			string description,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_delete(int ctxt,
			string objid,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_attachacl(int ctxt,
			string objid,
			string aclid,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_detachacl(int ctxt,
			string objid,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_attachauthzrule(int ctxt,
			string objid,
			string ruleId,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_detachauthzrule(int ctxt,
			string objid,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_pop_attach(int ctx,
			string popid,
			string objid,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_pop_detach(int ctx,
			string objid,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_exists(int ctxt,
			string objid,
			out int exists,
			out int rsp);
		/// <summary>
		/// The results array from get3 is allocated natively; callers must free each entry and then
		/// the array itself, or it leaks.
		/// </summary>
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_protobj_get3(int ctxt,
			string objid,
			AttrList indata,
			out int obj,
			AttrList outdata,
			out int resultcount,
			out IntPtr* results,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_getaclid(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_getpopid(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_acl_getid(int acl);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_geteffaclid(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_pop_getid(int pop);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_geteffpopid(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_authzrule_getid(int rule);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_geteffauthzruleid(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_gettype(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_getdesc(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_getpolicyattachable(int protobj);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_getauthzruleid(int protobj);
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_protobj_list3(int ctxt,
			string objid,
			AttrList indata,
			out int objcount,
			out IntPtr *objs,
			AttrList outdata,
			out int resultcount,
			out IntPtr *results,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_attrput(int ctx,
			string objid,
			string attr_name,
			string attr_value,
			out int rsp);
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_protobj_attrget(int protobj,
			string attr_key,
			out int count,
			out IntPtr* attr_value);
		[DllImport("pdadminapi")]
		private unsafe static extern int ivadmin_protobj_attrlist(int protobj,
			out int count,
			out IntPtr* attr_list);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_attrdelkey(int ctx,
			string objid,
			string attr_name,
			out int rsp);
		[DllImport("pdadminapi")]
		private static extern int ivadmin_protobj_attrdelval(int ctx,
			string objid,
			string attr_key,
			string attr_value,
			out int rsp);
		#endregion
		private string objid;

		/// <summary>
		/// Instances of ProtObj can be acquired with the Create and Get methods.
		/// The Create method creates an object on the server and returns
		/// the associated ProtObj instance.  The Get method acquires
		/// the instance associated with an existing object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objid">The protected object name.</param>
		public ProtObj(AdminContext ctxt, string objid)
		{
			// The constructor checks existence up front, so every instance holds a name that
			// existed on the server when it was built, though it may be deleted later.
			if (ProtObj.Exists(ctxt, objid))
			{
				this.objid = objid;
			}
			else
			{
				throw new AdminException("Object does not exist (" + objid + ")");
			}
		}
		/// <summary>
		/// Returns the protected object name.
		/// </summary>
		public string Id
		{
			get { return objid; }
		}

		/// <summary>
		/// Creates a new protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objid">The protected object name.</param>
		/// <param name="type">The protected object type.  The following types are supported:
		/// TYPE_JUNCTION, TYPE_WORLD, TYPE_CONTAINER, TYPE_LEAF</param>
		/// <param name="description">The <code>description</code> parameter is optional.
		/// To omit the descripitons, pass a <code>null</code> value.</param>
		public static void Create(AdminContext ctxt, string objid, int type,
			string description)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_create(ctxt.GetContext(), objid, type,
				description, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Deletes a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objid">The protected object name.</param>
		public static void Delete(AdminContext ctxt, string objid)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_delete(ctxt.GetContext(), objid, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Determines if an object exists.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objid">The protected object name.</param>
		/// <returns>True if the object exists, false otherwise.</returns>
		public static bool Exists(AdminContext ctxt, string objid)
		{
			bool exists = false;
			try
			{
				int rsp = 0;
				int e = 0;
				// Any positive value in e counts as existing; zero or a negative value leaves
				// exists false.
				int rc = ProtObj.ivadmin_protobj_exists(ctxt.GetContext(), objid,
					out e, out rsp);
				AdminResponse.Process(rc, rsp);
				if (e > 0)
				{
					exists = true;
				}
			}
			catch (EntryPointNotFoundException)
			{
				// The root has no parent to list, so it is treated as always existing.
				if (objid.Equals("/"))
				{
					exists = true;
				}
				else
				{
					// The parent keeps its trailing slash, for example "/a/b" gives "/a/". A name
					// with no slash is never found, since it has no parent to list.
					int i = objid.LastIndexOf("/");
					if (i >= 0)
					{
						string pobjid = objid.Substring(0, i+1);
						string[] objs = List(ctxt, pobjid);
						if (objs != null)
						{
							for (int j = 0; j < objs.Length; j ++)
							{
								// The match is exact and case-sensitive, so List must return full
								// names in the same form as objid for this check to succeed.
								if (objs[j].Equals(objid))
								{
									exists = true;
									break;
								}
							}
						}
					}
				}
			}
			return(exists);
		}

		/// <summary>
		/// Attaches an ACL to a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="aclid">The ACL name.</param>
		public void AttachAcl(AdminContext ctxt, string aclid)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_attachacl(ctxt.GetContext(), objid,
				aclid, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Detaches an ACL from a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		public void DetachAcl(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_detachacl(ctxt.GetContext(), objid, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Attaches a POP to a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="popId">The POP name.</param>
		public void AttachPop(AdminContext ctxt, string popId)
		{
			int rsp = 0;
			// The native call takes the POP name before the object name, the reverse of the ACL
			// attach order.
			int rc = ProtObj.ivadmin_pop_attach(ctxt.GetContext(), popId,
				objid, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Detaches a POP from a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		public void DetachPop(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_pop_detach(ctxt.GetContext(), objid, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Attaches an authorization rule to a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		public void AttachAuthzRule(AdminContext ctxt, string ruleId)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_attachauthzrule(ctxt.GetContext(), objid,
				ruleId, out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Detaches an authorization rule from a protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		public void DetachAuthzRule(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_detachauthzrule(ctxt.GetContext(), objid,
				out rsp);
			AdminResponse.Process(rc, rsp);
		}

		/// <summary>
		/// Returns the protected object name.
		/// </summary>
		public string ObjId
		{
			get { return (objid); }
		}

		/// <summary>
		/// Sets an extended attribute value.  If the name/value already exists,
		/// no duplicate name/value is created.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="attributeName">The extended attribute name.</param>
		/// <param name="attributeValue">The extended attribute value.</param>
		public void SetAttribute(AdminContext ctxt, string attributeName,
			string attributeValue)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_attrput(ctxt.GetContext(), objid,
				attributeName, attributeValue, out rsp);
			AdminResponse.Process(rc, rsp);
		}
		/// <summary>
		/// Returns the attribute values associated with the specified extended
		/// attribute name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="attributeName">The extended attribute name.</param>
		/// <returns>An array values associated with the extended attribute.
		/// If the attribute name does not exist, a <code>null</code> value
		/// is returned.</returns>
		public unsafe string[] GetAttributeValues(AdminContext ctxt, 
			string attributeName)
		{
			int rsp = 0;
			int rc = 0;
			IntPtr* attrs;
			int out_count;
			int protobj;
			string[] values = null;

			// Passing null for both attribute lists requests a plain fetch; the handle in protobj
			// is then used for the attribute lookup and freed afterwards.
			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null, out protobj,
				null, out out_count, out attrs, out rsp);
			AdminResponse.Process(rc, rsp);
			// The extra results are unused here and are freed entry by entry before the array
			// itself.
			for (int i = 0; i < out_count; i ++)
			{
				AdminApiMemMgmt.Free((int)attrs[i]);
			}
			// The array is freed only when the native side returned one; a count of zero may come
			// with a null pointer.
			if (attrs != null)
			{
				AdminApiMemMgmt.Free((int)attrs);
			}

			// The return code of attrget is not checked, so a missing attribute shows up only as a
			// zero count and a null result.
			rc = ProtObj.ivadmin_protobj_attrget(protobj, attributeName,
				out out_count, out attrs);
			// The object handle is freed right after the attribute read, because the copied
			// strings no longer depend on it.
			AdminApiMemMgmt.Free(protobj);
			// Memory is released only when out_count is positive, and a zero count returns null
			// rather than an empty array.
			if (out_count > 0)
			{
				values = new string[out_count];
				for (int i = 0; i < out_count; i ++)
				{
					// CopyAndFree releases each native string as it is copied, so only the outer
					// array is left to free.
					values[i] = AdminApiMemMgmt.CopyAndFree((int)attrs[i]);
				}
				AdminApiMemMgmt.Free((int)attrs);
			}
			return (values);
		}
		/// <summary>
		/// Returns the extended attributeKeys (names) that are associated with
		/// the protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>An array of attribute keys assoicated with this protected
		/// object.  If no extended attributes are defined for this protected
		/// object, a <code>null</code> is returned.</returns>
		public unsafe string[] GetAttributes(AdminContext ctxt)
		{
			string[] atList=null;
			int rsp=0;
			int rc=0;
			IntPtr* attrp= null;
			int count=0;
			int ptobj=0;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid,  null,
				out ptobj, null,  out count,  out attrp, out rsp);

			AdminResponse.Process(rc,rsp);
			for(int i=0 ;i<count;i++)
				AdminApiMemMgmt.Free((int)attrp[i]);

			if(attrp!=null)
				AdminApiMemMgmt.Free((int)attrp);

			// The attrlist return code is ignored, and no keys gives a null result rather than an
			// empty array.
			rc = ProtObj.ivadmin_protobj_attrlist(ptobj, out count, out attrp);
			AdminApiMemMgmt.Free(ptobj);

			if(count>0)
			{
				atList= new string[count];
				for(int i=0;i<count;i++)
				{
					atList[i]=AdminApiMemMgmt.CopyAndFree((int)attrp[i]);
				}
				AdminApiMemMgmt.Free((int)attrp);
			}

			return atList;
		}
		/// <summary>
		/// Deletes an extended attribute.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="attributeName">The extended attribute name.</param>
		/// <param name="attributeValue">The extended attribute value to delete.</param>
		public void DeleteAttribute(AdminContext ctxt, string attributeName,
			string attributeValue)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_attrdelval(ctxt.GetContext(), objid,
				attributeName, attributeValue, out rsp);
			AdminResponse.Process(rc, rsp);
		}
		/// <summary>
		/// Deletes all extended attributes with the specified name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="attributeName">The extended attribute name.</param>
		public void DeleteAttributes(AdminContext ctxt, string attributeName)
		{
			int rsp = 0;
			int rc = ProtObj.ivadmin_protobj_attrdelkey(ctxt.GetContext(), objid,
				attributeName, out rsp);
			AdminResponse.Process(rc, rsp);
		}
		/// <summary>
		/// Returns this protected object's ACL name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The ACL name or <code>null</code> if this protected object
		/// does not have an ACL attached.</returns>
		public unsafe string GetAclId(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;
			string aclid = null;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			// A zero handle means no ACL is attached; an empty name is also mapped to null, so
			// callers see only a non-empty name or null.
			int id = ProtObj.ivadmin_protobj_getaclid(protobj);
			if (id != 0)
			{
				aclid = AdminApiMemMgmt.Copy(id);
				if (aclid != null)
				{
					if (aclid.Length == 0)
					{
						aclid = null;
					}
				}
			}
			// The object handle is freed only after the ACL name has been copied out of it.
			AdminApiMemMgmt.Free(protobj);
			return(aclid);
		}
		/// <summary>
		/// Returns this protected object's effective acl name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The effective ACL name.</returns>
		public unsafe string GetEffectiveAclId(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			int acl = ProtObj.ivadmin_protobj_geteffaclid(protobj);
			// Unlike GetAclId, the result is passed through without the zero or empty check.
			string aclId = AdminApiMemMgmt.Copy(acl);
			AdminApiMemMgmt.Free(protobj);
			return(aclId);
		}
		/// <summary>
		/// Returns the protected object description.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>This protected object description.</returns>
		public unsafe string GetDescription(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			int desc = ProtObj.ivadmin_protobj_getdesc(protobj);
			string description = AdminApiMemMgmt.Copy(desc);
			AdminApiMemMgmt.Free(protobj);
			return(description);
		}
		/// <summary>
		/// Returns this protected object's POP name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The POP name or <code>null</code> if this protected object
		/// does not have a POP attached.</returns>
		public unsafe string GetPopId(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			string popid = null;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			// A zero id and an empty name both mean no POP is attached and give null.
			int id = ProtObj.ivadmin_protobj_getpopid(protobj);
			if (id != 0)
			{
				popid = AdminApiMemMgmt.Copy(id);
				if (popid != null)
				{
					if (popid.Length == 0)
					{
						popid = null;
					}
				}
			}
			AdminApiMemMgmt.Free(protobj);
			return(popid);
		}
		/// <summary>
		/// Returns this protected object's effective POP name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The effective POP name.</returns>
		public unsafe string GetEffectivePopId(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			int pop = ProtObj.ivadmin_protobj_geteffpopid(protobj);
			string popId = AdminApiMemMgmt.Copy(pop);
			AdminApiMemMgmt.Free(protobj);
			return(popId);
		}
		/// <summary>
		/// Returns this protected object's authorization rule name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The authorization rule name or <code>null</code> if this
		/// protected object does not have a rule attached.</returns>
		public unsafe string GetAuthzRuleId(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;
			string ruleid = null;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			// A zero id and an empty name both mean no rule is attached and give null.
			int id = ProtObj.ivadmin_protobj_getauthzruleid(protobj);
			if (id != 0)
			{
				ruleid = AdminApiMemMgmt.Copy(id);
				if (ruleid != null)
				{
					if (ruleid.Length == 0)
					{
						ruleid = null;
					}
				}
			}
			AdminApiMemMgmt.Free(protobj);
			return(ruleid);
		}
		/// <summary>
		/// Returns this protected object's effective authorization rule name.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The effective authorization rule name.</returns>
		public unsafe string GetEffectiveAuthzRuleId(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			int rule = ProtObj.ivadmin_protobj_geteffauthzruleid(protobj);
			string ruleId = AdminApiMemMgmt.Copy(rule);
			AdminApiMemMgmt.Free(protobj);
			return(ruleId);
		}
		/// <summary>
		/// Returns the protected object type.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>The protected object type.</returns>
		public unsafe int GetObjectType(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			// The type is read before the handle is freed, since it comes from the handle.
			int type = ProtObj.ivadmin_protobj_gettype(protobj);
			AdminApiMemMgmt.Free(protobj);
			return(type);
		}
		/// <summary>
		/// Returns true if policy can be attached to this protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <returns>True if policy can be attached, false otherwise.</returns>
		public unsafe bool GetPolicyAttachable(AdminContext ctxt)
		{
			int rsp = 0;
			int rc = 0;
			int count;
			int protobj;
			IntPtr* tmp;

			rc = ProtObj.ivadmin_protobj_get3(ctxt.GetContext(), objid, null,
				out protobj, null, out count, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < count; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			bool policyAttachable = false;
			// Any nonzero value from the native call means policy can be attached.
			if (ProtObj.ivadmin_protobj_getpolicyattachable(protobj) != 0)
			{
				policyAttachable = true;
			}
			else
			{
				policyAttachable = false;
			}
			AdminApiMemMgmt.Free(protobj);
			return(policyAttachable);
		}
		/// <summary>
		/// List protected objects.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="parent">The protected object name to list children for.</param>
		/// <returns>An array of protected object names.</returns>
		public unsafe static string[] List(AdminContext ctxt, string parent)
		{
			int rsp = 0;
			int rc = 0;
			IntPtr* objslist;
			int count;
			IntPtr* tmp;
			int tmpCount;

			// Only the object names are used; the second result list is freed unread.
			rc = ProtObj.ivadmin_protobj_list3(ctxt.GetContext(), parent, null,
				out count, out objslist, null, out tmpCount, out tmp, out rsp);
			AdminResponse.Process(rc, rsp);
			for (int i = 0; i < tmpCount; i ++)
			{
				AdminApiMemMgmt.Free((int)tmp[i]);
			}
			if (tmp != null)
			{
				AdminApiMemMgmt.Free((int)tmp);
			}

			// The array is sized from count, so an empty parent gives an empty array, not null.
			string[] objs = new string[count];
			for (int i = 0; i < count; i ++)
			{
				objs[i] = AdminApiMemMgmt.CopyAndFree((int)objslist[i]);
			}
			// The outer list is freed after every entry has been copied and released.
			AdminApiMemMgmt.Free((int)objslist);
			return(objs);
		}

		/// <summary>
		/// Returns a ProtObj instance that is associated with an existing
		/// protected object.
		/// </summary>
		/// <param name="ctxt">The administration context.</param>
		/// <param name="objid">The protected object name.</param>
		/// <returns>An instance associated with an existing protected object.</returns>
		public static ProtObj Get(AdminContext ctxt, string objid)
		{
			return(new ProtObj(ctxt, objid)); 
		}
		/// <summary>
		/// Rejects null, empty, whitespace, either slash, and the listed punctuation, so a valid
		/// name is a single path segment.
		/// </summary>
		public static bool IsNameValid(string name)
		{
			bool valid = true;
			if (name == null || name.Length == 0)
			{
				valid = false;
			}
			else if (name.IndexOf(' ') >= 0 || name.IndexOf('\t') >= 0
				|| name.IndexOf('\r') >= 0 || name.IndexOf('\n') >= 0)
			{
				valid = false;
			}
			else if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0)
			{
				valid = false;
			}
			else if (name.IndexOf('`') >= 0 || name.IndexOf('~') >= 0
				|| name.IndexOf('[') >= 0 || name.IndexOf(']') >= 0
				|| name.IndexOf('{') >= 0 || name.IndexOf('}') >= 0
				|| name.IndexOf('<') >= 0 || name.IndexOf('>') >= 0
				|| name.IndexOf('?') >= 0 || name.IndexOf(',') >= 0
				|| name.IndexOf(':') >= 0 || name.IndexOf(';') >= 0
				|| name.IndexOf('\'') >= 0 || name.IndexOf('"') >= 0
				|| name.IndexOf('!') >= 0 || name.IndexOf('@') >= 0
				|| name.IndexOf('#') >= 0 || name.IndexOf('$') >= 0
				|| name.IndexOf('%') >= 0 || name.IndexOf('^') >= 0
				|| name.IndexOf('&') >= 0 || name.IndexOf('*') >= 0
				|| name.IndexOf('(') >= 0 || name.IndexOf(')') >= 0)
			{
				valid = false;
			}

			return(valid);
		}
	}
}
