/*
 * Wraps the web-services singletons in static helpers that read the access token and user name and
 * check login state. EnsureValidToken checks the session, shows the login UI when ShowLoginUI
 * allows it, and then checks again.
 */
using Autodesk.Revit;
using System.Net.Http;

namespace Autodesk.CoordinationModelDB
{
  public class Authenticator
  {
    public static AdWebServicesBase Instance => AdWebServicesBase.GetInstance();
    public static AdWebServicesBaseUI InstanceUI => AdWebServicesBaseUI.GetInstance();
    /// <summary>
    /// Returns a new object on each call; every member is static, so the object holds no state.
    /// </summary>
    public static Authenticator GetInstance()
    {
      return new Authenticator();
    }
    public static string GetToken()
    {
      return Instance.GetOAuth2AccessToken();
    }
    public static string GetUserId()
    {
      return Instance.GetLoginUserName();
    }
    private static bool _showLoginUI = true;
    public static bool ShowLoginUI
    {
      get
      {
        return _showLoginUI;
      }
      set 
      {
        _showLoginUI = value;
      }
    }
    public static bool IsLoginValid()
    {
      if (!Instance.IsLoggedIn() || Instance.IsLoginExpired())
      {
        return false;
      }
      return true;
    }
    // Call this function to check whether login is valid
    public static bool EnsureValidToken()
    {
      if (!IsLoginValid())
      {
        if (ShowLoginUI)
        {
          if (!InstanceUI.Login())
          {
            return false;
          }
        }
        // Reached after a successful UI login and also when ShowLoginUI is false, so the result
        // always reflects the session's final state.
        if (!IsLoginValid())
        {
          return false;
        }
      }
      return true;
    }
  }
}
