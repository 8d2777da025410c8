/*
 * Registers an AuthenticationProvider whose token comes from Authenticator's web-services login.
 */
using System;
using NavisworksDrawing;

namespace Autodesk.CoordinationModelDB
{
  public class AuthenticationProviderImpl : AuthenticationProvider
  {
    public static void Initialize()
    {
      AuthenticationProvider.SetInstance(new AuthenticationProviderImpl());
    }

    public override String GetToken()
    {
      return Authenticator.GetToken();
    }
  }
}
