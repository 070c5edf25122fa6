/*
 * Builds an administration context from an AdminIdentity's username and password through
 * AdminApi.ContextInit. SetTimeOut forwards a number of seconds to AdminApi.ContextSetTimeout for
 * that same context handle.
 */
using IBM.Taltavel.AccessManager.Core;


namespace IBM.Taltavel.AccessManager.Admin
{
    public partial class AdminContext
    {
        #region Constructor/destructor methods

        public AdminContext(AdminIdentity admin)
        {
            // The handle is registered with AdminContextMemMgmt right after creation.
            context = AdminApi.ContextInit(admin.Username,
                                            admin.Password);
            AdminContextMemMgmt.AddContext(context);
        }

        #endregion Constructor/destructor methods

        #region Public methods

        /// <summary>
        /// Applies only to this context's handle.
        /// </summary>
        public void SetTimeOut(int seconds)
        {
            AdminApi.ContextSetTimeout(context,
                                        seconds);
        }

        #endregion Public methods
    }
}
