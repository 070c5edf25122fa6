using System;
using System.Runtime.InteropServices;
using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{


    /// <summary>
    /// A SsoResource object is used to perform administrative actions.
    /// </summary>
    public class SsoResource
    {
        /// <summary>
        /// The SsoResource identifier.
        /// </summary>
        private String ssoresourceid;

        /// <summary>
        /// Native entry points take the admin context as an int handle and hand back a response
        /// handle in rsp that AdminResponse.Process must always receive so it can be freed.
        /// </summary>
        [DllImport("pdadminapi")]
        static private extern int ivadmin_ssoweb_create(int ctxt, 
                                                        string ssoresourceid, 
                                                        string description, 
                                                        out int rsp);

        [DllImport("pdadminapi")] 
        static private extern int ivadmin_ssoweb_delete(int ctxt, 
                                                        string ssoresourceid, 
                                                        out int rsp);

        /// <summary>
        /// Returns an ssoweb handle that the caller owns and must release with AdminApiMemMgmt.Free
        /// once it has read from it.
        /// </summary>
        [DllImport("pdadminapi")] 
            static private extern int ivadmin_ssoweb_get(int ctxt, 
                                                         string ssoresourceid, 
                                                         out int ssoweb, 
                                                         out int rsp);

        [DllImport("pdadminapi")]
        static private extern int ivadmin_ssoweb_getdescription(int ssoweb);

        /// <summary>
        /// Returns a native array of count C string pointers; each string and then the array itself
        /// are released by the caller.
        /// </summary>
        [DllImport("pdadminapi")] 
            static private extern unsafe int ivadmin_ssoweb_list(int ctxt, 
                                                 out int count, 
                                                 out sbyte** ssoresourceids, 
                                                 out int rsp);

        /// <summary>
        /// Constructor used to build an SsoResource instance.
        /// </summary>
        /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext used to accosiate this instance..</param>
        /// <param name="ssoresourceid">The SSO resource identifier.</param>
        /// <remarks>The specified object must exist or an AdminException will be thrown.</remarks>
        public SsoResource(AdminContext ctxt, string ssoresourceid)
        {
            // Construction goes through a server lookup, so building an instance costs a round
            // trip and fails with AdminException when the id is unknown.
            if (SsoResource.Exists(ctxt, ssoresourceid))
                this.ssoresourceid = ssoresourceid;
            else
                throw new AdminException("SSO resource does not exist (" + ssoresourceid + ").");
        }

        /// <summary>
        /// Creates an administrative foreign SSO resource object.
        /// </summary>
        /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext used to accosiate this instance..</param>
        /// <param name="ssoresourceid">The name of the foreign application to create an ssoresource for.</param>
        /// <param name="description">An optional description for the object.</param>
        public static void Create(AdminContext ctxt, string ssoresourceid, string description)
        {
            int rsp = 0;
         
            // A null description is passed through to the native call unchanged, which is how the
            // optional description is left unset.
            int status = ivadmin_ssoweb_create(ctxt.GetContext(), ssoresourceid, description, out rsp);
            AdminResponse.Process(status, rsp);
        }

        /// <summary>
        /// Deletes an administrative foreign SSO resource object.
        /// </summary>
        /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext used to accosiate this instance..</param>
        /// <param name="ssoresourceid">The name of the ssoresource to delete.</param>
        public static void Delete(AdminContext ctxt, string ssoresourceid)
        {
            int rsp = 0;

            int status = ivadmin_ssoweb_delete(ctxt.GetContext(), ssoresourceid, out rsp);
            AdminResponse.Process(status, rsp);
        }

        /// <summary>
        /// Returns a list of ssoresources.
        /// </summary>
        /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext to use for this command.</param>
        /// <returns>An array of strings containing the names of foreign ssoresources.</returns>
        public static unsafe string[] List(AdminContext ctxt)
        {
            int rsp = 0;
          
            sbyte ** pstr;
            int numberOfStrings = 0;
 
            // Process runs before the array is touched, so on failure it throws and no strings are
            // copied or freed here.
            int status = ivadmin_ssoweb_list(ctxt.GetContext(), out numberOfStrings, out pstr, out rsp);

            // Check the results.
            AdminResponse.Process(status, rsp);
 
            // Convert our list to pass out as a string array.
            string[] strings = new string[numberOfStrings];

            for (int i = 0; i < numberOfStrings; i++) {
                // Each entry is a native pointer; its low 32 bits hold the handle.
                int nativeStringHandle = *(int*)((int)pstr + (i*sizeof(sbyte *)));
                // Each native string is copied to managed memory and freed immediately, so no
                // element is freed twice by the array release below.
                strings[i] = AdminApiMemMgmt.CopyAndFree(nativeStringHandle);
            }
            // free the pointer array
            AdminApiMemMgmt.Free((int)pstr);

            return strings;
        }

        /// <summary>
        /// Gets the SSO resource identifier of this SSO resource instance.
        /// </summary>
        public string Id
        {
            get { return this.ssoresourceid; }
        }

        /// <summary>
        /// Gets the descripiton of this SSO resource instance.
        /// </summary>
        /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext used to accosiate this instance..</param>
        public string GetDescription(AdminContext ctxt)
        {
            int rsp = 0;
            int handle = 0;
          
            // The lookup happens on every call rather than being cached, so the description
            // reflects the server's current value.
            int status = ivadmin_ssoweb_get(ctxt.GetContext(), this.ssoresourceid, out handle, out rsp);
            AdminResponse.Process(status, rsp);

            // The handle is only freed after the description is read, because the string comes
            // from the handle's memory.
            string str = AdminApiMemMgmt.Copy(SsoResource.ivadmin_ssoweb_getdescription(handle));
            AdminApiMemMgmt.Free(handle);

            return str;
        }

        /// <summary>
        /// Checks to see if an SsoResource under the specified IBM.Taltavel.AccessManager.Admin.AdminContext exists.
        /// </summary>
        /// <param name="ctxt">The IBM.Taltavel.AccessManager.Admin.AdminContext to use for this command.</param>
        /// <param name="ssoresourceid">The SsoResource identifier to check for.</param>
        public static bool Exists(AdminContext ctxt, string ssoresourceid)
        {
            // Any AdminException from the lookup, including one unrelated to existence, is
            // reported as false.
            bool result = false;
            try
            {
                int rsp = 0;
                int handle = 0;
                int status = ivadmin_ssoweb_get(ctxt.GetContext(), ssoresourceid, out handle, out rsp);
                AdminResponse.Process(status, rsp);
                // The handle is only needed to prove the lookup succeeded, so it is released
                // straight away.
                AdminApiMemMgmt.Free(handle);
                result = true;
            }
            catch (AdminException)
            {
            }
            return (result);
        }

    }
}
