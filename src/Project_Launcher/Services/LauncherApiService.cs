/*
 * Gives the launcher typed calls for its bootstrap config, server list, news and file manifest,
 * all through one LauncherApiClient with a ten-second timeout. Only the manifest call builds its
 * own request, adding an early-access preference header and, when a session exists, a bearer
 * token, and it returns the response headers along with the list.
 */
namespace Project_Launcher.Services
{
   using Project_Launcher.Utils;
   using System;
   using System.Collections.Generic;
   using System.Net.Http;
   using System.Threading;
   using System.Threading.Tasks;

   internal sealed class LauncherApiService
   {
      /// <summary>
      /// All calls share this client and so share its connection pool and its retry rules.
      /// </summary>
      private readonly LauncherApiClient generalClient = new(TimeSpan.FromSeconds(10));

      public Task<Config.API> GetBootstrapConfigAsync(string apiBaseUrl, CancellationToken cancellationToken = default)
      {
         string bootstrapUrl = new Uri(new Uri(apiBaseUrl.TrimEnd('/') + "/"), "api.json").ToString();
         return generalClient.GetJsonAsync<Config.API>(bootstrapUrl, cancellationToken);
      }

      public Task<List<Server>> GetServersAsync(string url, CancellationToken cancellationToken = default)
      {
         return generalClient.GetJsonAsync<List<Server>>(url, cancellationToken);
      }

      public Task<List<News>> GetNewsAsync(string url, CancellationToken cancellationToken = default)
      {
         return generalClient.GetJsonAsync<List<News>>(url, cancellationToken);
      }

      public async Task<ApiJsonResponse<List<GameFileData>>> GetFilesManifestAsync(string manifestUrl, bool preferEarlyAccess,
         string preferEarlyAccessHeaderName, CancellationToken cancellationToken = default)
      {
         using HttpRequestMessage request = new(HttpMethod.Get, manifestUrl);
         // The preference header is sent on every manifest request, as "true" or "false", under
         // whatever name the caller passes.
         request.Headers.TryAddWithoutValidation(preferEarlyAccessHeaderName, preferEarlyAccess ? "true" : "false");
         // Without a valid stored token the manifest is fetched anonymously.
         string? accessToken = AuthSessionStore.GetValidAccessToken();
         if (!string.IsNullOrWhiteSpace(accessToken))
         {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
         }
         // Awaited here because the request is disposed when this method returns; SendJsonAsync
         // only sends clones of it.
         return await generalClient.SendJsonAsync<List<GameFileData>>(request, cancellationToken);
      }
   }
}
