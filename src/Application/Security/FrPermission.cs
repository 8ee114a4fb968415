namespace LannoLix.Core.Application.Security {
    using System;
    using System.Collections;
    using System.DirectoryServices.AccountManagement;

    /// <summary>
    /// This class supports checking the user permissions.
    /// </summary>
    public class FrPermission {

        public static bool GRANTED = true;


        public FrPermission() {
        }

        /// <summary>
        /// This method returns the user's groups from the local machine's account store
        /// </summary>
        /// <param name="sUserName"></param>
        /// <returns></returns>
        public ArrayList GetUserGroups(string sUserName) {
            ArrayList myItems = new ArrayList();
            UserPrincipal oUserPrincipal = GetUser(sUserName);      
            // An unknown user gives an empty list, not null.
            if (oUserPrincipal == null) {
                return myItems;
            }
            // Only each group's Name is collected. Groups come from the local machine store, not a
            // domain.
            PrincipalSearchResult<Principal> oPrincipalSearchResult = oUserPrincipal.GetGroups();
            foreach (Principal oResult in oPrincipalSearchResult) {

                myItems.Add(oResult.Name);
            }
            return myItems;
        }

        /// <summary>
        /// This method gets the user information from the local machine's account store based on their username
        /// </summary>
        /// <param name="sUserName"></param>
        /// <returns></returns>
        public UserPrincipal GetUser(string sUserName) {

            PrincipalContext principalContext = GetPrincipalContext();

            // FindByIdentity returns null when no account matches sUserName.
            UserPrincipal oUserPrincipal = UserPrincipal.FindByIdentity(principalContext, sUserName);

            return oUserPrincipal;

        }

        /// <summary>
        /// This method gets the principal context of this computer.
        /// The principal context is needed to access the machine's account store.
        /// </summary>
        /// <returns></returns>
        public PrincipalContext GetPrincipalContext() {
            PrincipalContext oPrincipalContext = new PrincipalContext(ContextType.Machine, Environment.MachineName);
            return oPrincipalContext;
        }
    }

    
}
