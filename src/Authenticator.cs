using Autodesk.Revit;
using System.Net.Http;

namespace Autodesk.CoordinationModelDB
{
  public class Authenticator
  {
    public static AdWebServicesBase Instance => AdWebServicesBase.GetInstance();
    public static AdWebServicesBaseUI InstanceUI => AdWebServicesBaseUI.GetInstance();
    public static Authenticator GetInstance()
    {
      Authenticator res = new Authenticator();
      return res;
    }
    public static string GetToken()
    {
      string tocken = Instance.GetOAuth2AccessToken();
      return tocken;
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
        if (!IsLoginValid())
        {
          return false;
        }
      }
      return true;
    }
  }
}
