using System.Net.Http.Json;
using System.Text.Json;
using ObriNix.Windows.Core.Models;
namespace ObriNix.Windows.Core.Api;
public sealed class AccountDevicesClient : IDisposable
{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Requests carrying a body are POSTs and the rest are GETs; the URL is not trimmed here, unlike
 /// the other clients.
 /// </summary>
 readonly HttpClient _http;
 public AccountDevicesClient(HttpMessageHandler? handler=null){_http=handler==null?new HttpClient():new HttpClient(handler);_http.Timeout=TimeSpan.FromSeconds(10);}
 static HttpRequestMessage Request(string serviceUrl,string token,string suffix,object? body=null){if(!Uri.TryCreate(serviceUrl,UriKind.Absolute,out var u)||u.Scheme!=Uri.UriSchemeHttps)throw new ArgumentException("Service URL must be HTTPS"); var r=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,new Uri(u,"/api/v3/account/devices"+suffix));r.Headers.TryAddWithoutValidation("X-RENDAREN-Token",token);if(body!=null)r.Content=JsonContent.Create(body);return r;}
 public async Task<AccountDevicesSnapshot> FetchAsync(string serviceUrl,string token,CancellationToken cancellationToken=default){using var r=Request(serviceUrl,token,"");using var response=await _http.SendAsync(r,cancellationToken);response.EnsureSuccessStatusCode();return await response.Content.ReadFromJsonAsync<AccountDevicesSnapshot>(Json,cancellationToken)??throw new InvalidOperationException("Devices response missing");}
 /// <summary>
 /// A null name means detach, which sends confirm_current; any other name means rename, with
 /// confirmCurrent ignored.
 /// </summary>
 public async Task ActionAsync(string serviceUrl,string token,long id,string? name,bool confirmCurrent,CancellationToken cancellationToken=default){object body=name==null?new {id,confirm_current=confirmCurrent}:new {id,name};using var r=Request(serviceUrl,token,name==null?"/detach":"/rename",body);using var response=await _http.SendAsync(r,cancellationToken);response.EnsureSuccessStatusCode();}
 public void Dispose()=>_http.Dispose();
}
