/*
 * Wraps the pdadminapi action functions so managed code can create, delete and list actions and
 * action groups. Each static method passes the AdminContext's native handle to an imported
 * function, then hands the return code and the out response to AdminResponse.Process before it
 * reads any output. List calls return native arrays of action handles or string pointers. Their
 * contents are copied into managed strings, each element is freed, and the array is freed last. An
 * Action instance holds only an id and a group name, checked by Exists when it is built. Its
 * description and type are fetched by listing its group again on every call.
 */
using System;
using System.Runtime.InteropServices;

using IBM.Taltavel.AccessManager.Core;

namespace IBM.Taltavel.AccessManager.Admin
{
    /// <summary>
    /// Instances keep no native memory between calls. Every query that needs more than the id or
    /// group name goes back to the native API.
    /// </summary>
    public class Action
    {
        #region Imported methods

        /// <summary>
        /// Every wrapper in this class follows the same pattern: rsp receives a response handle,
        /// and the int return code and rsp are passed together to AdminResponse.Process.
        /// </summary>
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_create(int ctxt,
                                                        string actionid,
                                                        string description,
                                                        string type,
                                                        out int rsp);

        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_delete(int ctxt,
                                                        string actionid,
                                                        out int rsp);


        /// <summary>
        /// On return, actions points to count native action handles allocated by the library. The
        /// caller frees each handle, then the array itself, through AdminApiMemMgmt.
        /// </summary>
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern int ivadmin_action_list(int ctxt,
                                                             out int count,
                                                             out int* actions,
                                                             out int rsp);


        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_group_create(int ctxt,
                                                              string groupname,
                                                              out int rsp);

        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_group_delete(int ctxt,
                                                              string groupname,
                                                              out int rsp);

        /// <summary>
        /// Fills names with count native string pointers instead of action handles. GroupList
        /// copies and frees each string, then frees the pointer array.
        /// </summary>
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern int ivadmin_action_group_list(int ctxt,
                                                              out int count,
                                                              out char** names,
                                                              out int rsp);


        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_create_in_group(int ctxt,
                                                                 string actionid,
                                                                 string description,
                                                                 string type,
                                                                 string groupname,
                                                                 out int rsp);

        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_delete_from_group(int ctxt,
                                                                  string actionid,
                                                                  string groupname,
                                                                  out int rsp);


        /// <summary>
        /// Shared by ListInGroup, GetDescription, GetType and Exists. The group name chooses whose
        /// actions come back, and the caller frees each handle and then the array.
        /// </summary>
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern int ivadmin_action_list_in_group
                                                                (int ctxt,
                                                                 string actiongroup,
                                                                 out int count,
                                                                 out int* actions,
                                                                 out int rsp);

        //Unmanaged resource - must free
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_getid(int action);

        //Unmanaged resource - must free
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_gettype(int action);

        //Unmanaged resource - must free
        [DllImport("pdadminapi", CharSet = CharSet.Ansi,
				 CallingConvention = CallingConvention.StdCall)]
        private static extern int ivadmin_action_getdescription(int action);

        #endregion Imported methods

        #region Class properties

        /// <summary>
        /// Set only by the constructor, and only after Exists has found the id in the group. Any
        /// constructed Action therefore carries an id that was present when it was built.
        /// </summary>
        private string actionid = null;
        /// <summary>
        /// Group used by the two-argument constructor, and so by List, which wraps every listed id
        /// with that constructor.
        /// </summary>
        public const string  DefaultActionGroup = "primary";

        /// <summary>
        /// Set together with actionid. It is the group that GetDescription and GetType list again
        /// to find this action.
        /// </summary>
        private string groupname = null;

        #endregion Class properties

        #region Constructor/destructor methods


        /// <summary>
        /// Delegates to the three-argument constructor with DefaultActionGroup, so the existence
        /// check runs only against that group.
        /// </summary>
        public Action(AdminContext ctxt, string actionid) : this(ctxt, DefaultActionGroup, actionid)
        {
            
        } 
        
        
        /// <summary>
        /// Each construction costs one full native listing of the group through Exists. The id
        /// match there uses string.Equals, which is ordinal and case-sensitive.
        /// </summary>
        public Action(AdminContext ctxt, string actionGroupName, string actionid) 
        {
            if(Exists(ctxt, actionGroupName, actionid) == true)
            {
                this.actionid = actionid;
                this.groupname = actionGroupName; 
            }

            else 
            {
                // For group "primary" and id "a1", the message reads "Action does not exist
                // (primary,a1)".
                throw new AdminException("Action does not exist (" + actionGroupName + "," + actionid + ")");
            }
        }

        #endregion Constructor/destructor methods
               
        #region Class methods

        /// <summary>
        /// Creates the action without naming a group. CreateInGroup is the variant that passes a
        /// group name to the native call.
        /// </summary>
        public static void Create(AdminContext ctxt,
                                    string actionid,
                                    string description,
                                    string type)
        {
            int rsp = 0;

            int rc = ivadmin_action_create(ctxt.GetContext(),
                                            actionid,
                                            description,
                                            type,
                                            out rsp);

            AdminResponse.Process(rc, rsp);
        }

        public static void Delete(AdminContext ctxt,
                                    string actionid)
        {
            int rsp = 0;

            int rc = ivadmin_action_delete(ctxt.GetContext(),
                                            actionid,
                                            out rsp);

            AdminResponse.Process(rc, rsp);
        }

        /// <summary>
        /// Makes one ivadmin_action_list call, then one further group listing per action, because
        /// each constructor runs Exists. Three actions cost 1 + 3 = 4 native list calls.
        /// </summary>
        unsafe public static Action[] List(AdminContext ctxt)
        {
            //Make call to function
            int rsp = 0;
            int * actionsList;
            int count = 0;

            //This function will allocate memory for us so we need to free it
            int rc = ivadmin_action_list(ctxt.GetContext(),
                                        out count,
                                        out actionsList,
                                        out rsp);

            AdminResponse.Process(rc, rsp);

            // count sizes the managed array. With count 0 the loop is skipped, Free is still
            // called on the returned pointer, and an empty array is returned.
            Action[] actions = new Action[count];

            for(int i = 0; i < actions.Length; i++)
            {
                // The id string is copied into managed memory before the handle is freed on the
                // next line. The two-argument constructor then checks that id against
                // DefaultActionGroup.
                actions[i] = new Action(ctxt, AdminApiMemMgmt.Copy(ivadmin_action_getid(actionsList[i])));
                AdminApiMemMgmt.Free(actionsList[i]);
            }

            // The array is freed only after the loop, because the loop reads each handle out of
            // it.
            AdminApiMemMgmt.Free(((int)actionsList));

            return actions;
        }

        public string Id
        {
            get
            {
                return actionid;
            }
        }

        /// <summary>
        /// Like Create and Delete, this returns nothing. The outcome is reported only through
        /// AdminResponse.Process.
        /// </summary>
        public static void CreateGroup(AdminContext ctxt,
                                        string groupname)
        {
            int rsp = 0;

            int rc = ivadmin_action_group_create(ctxt.GetContext(),
                                                groupname,
                                                out rsp);

            AdminResponse.Process(rc, rsp);
        }

        public static void DeleteGroup(AdminContext ctxt,
                                        String groupname)
        {
            int rsp = 0;

            int rc = ivadmin_action_group_delete(ctxt.GetContext(),
                                                groupname,
                                                out rsp);

            AdminResponse.Process(rc, rsp);
        }

        /// <summary>
        /// Each name is a native string, so CopyAndFree both copies it and releases it in one step.
        /// Only the pointer array is left to free after the loop.
        /// </summary>
        unsafe public static String[] GroupList(AdminContext ctxt)
        {
            //Make call to function
            int rsp = 0;
            char** namesList;
            int count = 0;

            //This function will allocate memory for us so we need to free it

            int rc = ivadmin_action_group_list(ctxt.GetContext(),
                                                out count,
                                                out namesList,
                                                out rsp);

            AdminResponse.Process(rc, rsp);

            String[] names = new String[count];

            for(int i = 0; i < count; i++)
            {
                // The pointer is cast to int to match the int handle that AdminApiMemMgmt takes.
                names[i] = AdminApiMemMgmt.CopyAndFree((int)namesList[i]);
            }

            AdminApiMemMgmt.Free(((int)namesList));

            return names;
        }


        /// <summary>
        /// Holds the group given at construction. For Actions produced by List, this is always
        /// DefaultActionGroup.
        /// </summary>
        public String GroupName
        {
            get
            {
                return groupname;
            }
        }

        /// <summary>
        /// Forwards groupname, description and type unchanged to the native create call.
        /// </summary>
        public static void CreateInGroup(AdminContext ctxt,
                                          string actionid,
                                          string description,
                                          string type,
                                          String groupname)
        {
            int rsp = 0;

            int rc = ivadmin_action_create_in_group(ctxt.GetContext(),
                                                    actionid,
                                                    description,
                                                    type,
                                                    groupname,
                                                    out rsp);

            AdminResponse.Process(rc, rsp);
        }

        /// <summary>
        /// Removes the action from the named group through the native call. This class does not
        /// check beforehand that the action exists.
        /// </summary>
        public static void DeleteFromGroup(AdminContext ctxt,
                                          string actionid,
                                          String groupname)
        {
            int rsp = 0;

            int rc = ivadmin_action_delete_from_group(ctxt.GetContext(),
                                                      actionid,
                                                      groupname,
                                                      out rsp);

            AdminResponse.Process(rc, rsp);
        }

        /// <summary>
        /// Each returned id is wrapped with the three-argument constructor for actiongroup, so the
        /// group is listed once more per action. A group of 4 actions costs 5 native list calls.
        /// </summary>
        unsafe public static Action[] ListInGroup(AdminContext ctxt,
                                                         string actiongroup)
        {
            //Make call to function
            int rsp = 0;
            int* actionsList;
            int count = 0;

            //This function will allocate memory for us so we need to free it

            int rc = ivadmin_action_list_in_group(ctxt.GetContext(),
                                                    actiongroup,
                                                    out count,
                                                    out actionsList,
                                                    out rsp);

            AdminResponse.Process(rc, rsp);

            Action[] actions = new Action[count];

            for (int i = 0; i < actions.Length; i++)
            {                
                // The group passed in here, not DefaultActionGroup, is what the constructor checks
                // the id against.
                actions[i] = new Action(ctxt, actiongroup, AdminApiMemMgmt.Copy(ivadmin_action_getid(actionsList[i])));
                AdminApiMemMgmt.Free(actionsList[i]);
            }

            AdminApiMemMgmt.Free(((int)actionsList));

            return actions;
        }

        //Get
        unsafe public string GetDescription(AdminContext ctxt)
        {
            // Lists the instance's group again and scans every entry without stopping at the
            // match, so that each handle is freed. If nothing matches, null is returned. If
            // several entries match, the last one wins.
            int rsp = 0;
            int * actionsList;
            int count;

            //This function will allocate memory for us so we need to free it
            int rc = ivadmin_action_list_in_group(ctxt.GetContext(),
                                        groupname,
                                        out count,
                                        out actionsList,
                                        out rsp);

            AdminResponse.Process(rc, rsp);

            string actionDescription = null;

            for(int i = 0; i < count; i++)
            {
                // == on strings is ordinal and case-sensitive, so an id "Read" does not match
                // "read".
                if(AdminApiMemMgmt.Copy(ivadmin_action_getid(actionsList[i])) == actionid)
                {
                    actionDescription = AdminApiMemMgmt.Copy(ivadmin_action_getdescription(actionsList[i]));
                }

                //Free the memory allocated by the API
                AdminApiMemMgmt.Free(actionsList[i]);
            }

            AdminApiMemMgmt.Free(((int)actionsList));

            return actionDescription;
        }
        
        /// <summary>
        /// Because it takes a context argument, this overloads object.GetType() instead of
        /// replacing it. It follows the same list, scan and free steps as GetDescription, but
        /// copies the type.
        /// </summary>
        unsafe public string GetType(AdminContext ctxt)
        {
            int rsp = 0;
            int* actionsList;
            int count;

            int rc = ivadmin_action_list_in_group(ctxt.GetContext(),
                                        groupname,
                                        out count,
                                        out actionsList,
                                        out rsp);

            AdminResponse.Process(rc, rsp);

            string actionType = null;

            for(int i = 0; i < count; i++)
            {
                if(AdminApiMemMgmt.Copy(ivadmin_action_getid(actionsList[i])) == actionid)
                {
                    actionType = AdminApiMemMgmt.Copy(ivadmin_action_gettype(actionsList[i]));
                }

                //Free the memory allocated by the API
                AdminApiMemMgmt.Free(actionsList[i]);
            }

            AdminApiMemMgmt.Free(((int)actionsList));

            return actionType;
        }

        /// <summary>
        /// Scans the whole group listing without breaking, so every handle is freed even after a
        /// match. count 0 gives false.
        /// </summary>
        unsafe public static bool Exists(AdminContext ctxt,
                                            string actionGroup,
                                            string action)
        {
            bool actionExists=false;
            
            int rsp;
            int* actionsList;
            int count;
              
            int rc = ivadmin_action_list_in_group(ctxt.GetContext(),
                                                  actionGroup,
                                                  out count,
                                                  out actionsList,
                                                  out rsp);

            AdminResponse.Process(rc, rsp);
            
            for(int i = 0; i < count; i++)
            {                
                if (AdminApiMemMgmt.Copy(ivadmin_action_getid(actionsList[i])).Equals(action))
                {
                    actionExists = true;
                }
                
                //Free the memory allocated by the API
                AdminApiMemMgmt.Free(actionsList[i]);
            }
            // Freed after the loop, once every handle has been read from the array and released.
            AdminApiMemMgmt.Free(((int)actionsList));

            return actionExists;
        }

        #endregion
    }
}
