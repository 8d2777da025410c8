// Stand-in for the Autodesk sign-in service (Autodesk.Revit.AdWebServicesBase/UI): a plain replacement written for this project; signed out until the host signs a user in; not Autodesk's code.
namespace Autodesk.Revit
{
    // The sign-in state: a user name and an OAuth2 access token.
    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase s_instance = new AdWebServicesBase();
        private readonly object m_lock = new object();
        private string m_userName;
        private string m_accessToken;

        private AdWebServicesBase()
        {
        }

        public static AdWebServicesBase GetInstance()
        {
            return s_instance;
        }

        // Host action: sign a user in with the given access token.
        public void SignIn(string userName, string accessToken)
        {
            lock (m_lock)
            {
                m_userName = userName ?? string.Empty;
                m_accessToken = accessToken;
            }
        }

        // Host action: sign the user out.
        public void SignOut()
        {
            lock (m_lock)
            {
                m_userName = null;
                m_accessToken = null;
            }
        }

        // The access token, null when signed out.
        public string GetOAuth2AccessToken()
        {
            lock (m_lock)
            {
                return m_userName == null ? null : m_accessToken;
            }
        }

        // The user name, "" when signed out.
        public string GetLoginUserName()
        {
            lock (m_lock)
            {
                return m_userName ?? string.Empty;
            }
        }

        public bool IsLoggedIn()
        {
            lock (m_lock)
            {
                return m_userName != null;
            }
        }

        public bool IsLoginExpired()
        {
            return false;
        }
    }

    // The sign-in dialog: there is no UI here, so Login only reports whether a user is signed in.
    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI s_instance = new AdWebServicesBaseUI();

        private AdWebServicesBaseUI()
        {
        }

        public static AdWebServicesBaseUI GetInstance()
        {
            return s_instance;
        }

        public bool Login()
        {
            return AdWebServicesBase.GetInstance().IsLoggedIn();
        }
    }
}
