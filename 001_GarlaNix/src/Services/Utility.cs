/*
 * Wraps HTTP calls to the program's server and to Microsoft Graph: reading the server clock,
 * pushing a sharing permission's expiry five minutes past that clock, and deleting a permission.
 * Each call creates its own HttpClient and catches every exception, logging it through the ILogger
 * resolved from ServiceLocator. ExtendFileExpiration relies on TryGetDateTimeNow for the time it
 * sends.
 */
namespace GarlaNix.Services
{
  using Newtonsoft.Json;
  using GarlaNix.Properties;
  using System;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Timers;
  using WhiteboardBase;
  using static WhiteboardBase.ServiceBase;


  /// <summary>
  /// O365 service utilities.
  /// </summary>
  public class Utility
  {
    /// <summary>
    /// Get remote server date/time.
    /// </summary>
    /// <param name="cancel">Cancellation</param>
    /// <returns>Date time</returns>
    public async static Task<DateTime> TryGetDateTimeNow(CancellationToken cancel = default)
    {
      try
      {
        using (var httpClient = new HttpClient())
        {
          // TrimEnd strips a trailing slash, so a base URL ending in '/' still gives a single
          // slash before api.
          var response = await httpClient.GetAsync(ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + "/api/Service/UtcNow", cancel).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
          {
            return await response.Content.ReadAsAsync<DateTime>(cancel);
          }

          // A non-success status falls back to the local clock, DateTime.Now rather than UTC, so
          // the caller cannot tell a failed lookup from a real one.
          return DateTime.Now;
        }
      }
      catch (Exception e)
      {
        ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
        return DateTime.Now;
      }
    }

    /// <summary>
    /// Used to periodically extend by 5 minutes link permissions.
    /// </summary>
    public async static void ExtendFileExpiration(object source, ElapsedEventArgs e, DocumentInfo docInfo, string id, CancellationToken cancel = default)
    {
      try
      {
        var authToken = await O365Service.Default.GetTokenAsync(true, cancel).ConfigureAwait(false);
        using (var client = new HttpClient())
        {
          client.Timeout = TimeSpan.FromSeconds(10);
          var currentTime = await TryGetDateTimeNow().ConfigureAwait(false);
          // The new expiry is server time plus five minutes; for example, a server time of 10:00
          // sends 10:05 as expirationDateTime in the PATCH body.
          var content = new StringContent(JsonConvert.SerializeObject(new { expirationDateTime = currentTime.AddMinutes(5) }), Encoding.UTF8, "application/json");
          client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);
          // The target is the permission with the given id on the signed-in user's drive item, so
          // docInfo.Id must be a drive item id.
          var requestUrl = $"https://graph.microsoft.com/v1.0/me/drive/items/{docInfo.Id}/permissions/{id}";
          HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUrl) { Content = content };
          var response = await client.SendAsync(request, cancel).ConfigureAwait(false);
          var responseContent = await response.Content.ReadAsStringAsync();
          var result = JsonConvert.DeserializeObject<object>(responseContent);
        }
      }
      catch (Exception ex)
      {
        ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
      }
    }

    /// <summary>
    /// Like ExtendFileExpiration, a failed request is logged rather than escaping the async
    /// void method.
    /// </summary>
    public async static void RemoveFilePermission(string accessToken, DocumentInfo docInfo, string permissionId, CancellationToken cancel = default)
    {
      // https://learn.microsoft.com/en-us/graph/api/permission-delete?view=graph-rest-1.0&tabs=http#example
      // Removing the permission of the file if you need to set back to "anonymous" or "guests"
      try
      {
      using (var client = new HttpClient())
      {
        client.Timeout = TimeSpan.FromSeconds(10);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var requestUrl = $"https://graph.microsoft.com/v1.0/me/drive/items/{docInfo.Id}/permissions/{permissionId}";
        var response = await client.DeleteAsync(requestUrl, cancel).ConfigureAwait(false);
        // Graph answers a successful delete with 204 No Content; any other status is only traced,
        // not thrown.
        if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
        {
          ServiceLocator.Default.Resolve<ILogger>()?.Trace("Errore remove permissions");
        };
      }
      }
      catch (Exception ex)
      {
        ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
      }
    }
  }
}
