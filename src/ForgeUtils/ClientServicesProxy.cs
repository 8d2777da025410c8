using Autodesk.Forge;
using Autodesk.Forge.Client;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Autodesk.CoordinationModelDB.ForgeUtils
{
  /// <summary>
  /// Builds the Forge clients, authorized with the signed-in user's token.
  /// </summary>
  public static class ClientServicesProxy
  {
    // The clients are made at each request, so they carry the token and base address of that moment.
    private static readonly ServiceProvider s_services = new ServiceCollection()
      .AddTransient(provider => new Configuration()
      {
        BasePath = Configuration.Default.BasePath,
        AccessToken = Authenticator.GetToken()
      })
      .AddTransient<IItemsApi>(provider => new ItemsApi(provider.GetRequiredService<Configuration>()))
      .AddTransient<IDerivativesApi>(provider => new DerivativesApi(provider.GetRequiredService<Configuration>()))
      .BuildServiceProvider();

    /// <summary>
    /// Gets a Forge client (IItemsApi, IDerivativesApi), or null when no user is signed in.
    /// </summary>
    public static T GetClient<T>() where T : class
    {
      // The token is checked first because GetService builds a new Configuration that reads
      // Authenticator.GetToken() at that moment.
      if (!Authenticator.EnsureValidToken())
        return null;
      // GetService gives null for any type other than the two registered APIs.
      return s_services.GetService<T>();
    }
  }

  public static class ForgeAddresses
  {
    /// <summary>
    /// The Model Derivative designdata address, ending in "/", under the Forge client's base address.
    /// </summary>
    public static Uri ModelDerivativeBasePath => new Uri(Configuration.Default.BasePath.TrimEnd('/') + "/modelderivative/v2/designdata/");
  }
}
