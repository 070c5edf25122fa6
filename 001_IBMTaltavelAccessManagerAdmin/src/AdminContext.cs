using IBM.Taltavel.AccessManager.Core;


namespace IBM.Taltavel.AccessManager.Admin
{
    /// <summary>
    /// Wraps the native admin context handle that every User and Action call takes as its first
    /// argument.
    /// </summary>
    public class AdminContext
    {
        #region Class properties

        private int context = 0;

        #endregion Class properties

        #region Constructor/destructor methods

        public AdminContext(AdminIdentity admin)
        {
            // The handle is registered with AdminContextMemMgmt right after creation. The
            // finalizer releases nothing itself.
            context = AdminApi.ContextInit(AdminIdentity.Username,
                                            AdminIdentity.Password);
            AdminContextMemMgmt.AddContext(context);
        }

        ~AdminContext()
        {
        }

        #endregion Constructor/destructor methods

        #region Public methods

        public int GetContext()
        {
            return context;
        }

        /// <summary>
        /// Passes the seconds value straight to the native context, with no range check here.
        /// </summary>
        public void SetTimeOut(int seconds)
        {
            AdminApi.ContextSetTimeout(context,
                                        seconds);
        }

        #endregion Public methods
    }
}
