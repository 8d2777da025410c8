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
    /// <summary>
    /// Gets a Forge client (IItemsApi, IDerivativesApi), or null when no user is signed in.
    /// </summary>
    public static T GetClient<T>() where T : class
    {
      if (!Authenticator.EnsureValidToken())
        return null;
      ServiceCollection services = new ServiceCollection();
      services.AddTransient(provider => new Configuration()
      {
        BasePath = Configuration.Default.BasePath,
        AccessToken = Authenticator.GetToken()
      });
      services.AddTransient<IItemsApi>(provider => new ItemsApi(provider.GetRequiredService<Configuration>()));
      services.AddTransient<IDerivativesApi>(provider => new DerivativesApi(provider.GetRequiredService<Configuration>()));
      using (ServiceProvider provider = services.BuildServiceProvider())
        return provider.GetService<T>();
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
