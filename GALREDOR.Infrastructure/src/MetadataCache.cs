/*
 * Adds ETag revalidation to requests. A stored GET body per absolute URI is offered back as
 * If-None-Match, and a 304 reply becomes a new 200 response carrying the stored bytes. Entries are
 * dropped whenever the hash of the Authorization header changes. Dictionary access happens under
 * one lock, while the network send runs outside it.
 */
using GALREDOR.Protocol;
using System.Linq;
using System.Net; using System.Net.Http; using System.Net.Http.Headers;
using System.Text;

namespace GALREDOR.Infrastructure;

//每次调用验证元数据验证器，绝不信任身份过期的缓存树。
public sealed class MetadataCache {
	private sealed class Entry { public string Tag = ""; public byte[] Bytes = []; }
	private readonly object gate = new(); private readonly Dictionary<string,Entry> entries=new(StringComparer.Ordinal);
	private string scope="";
	public async Task<HttpResponseMessage> SendAsync(HttpClient http,HttpRequestMessage request,CancellationToken ct){
		//缓存按会话隔离，避免令牌撤销后带旧验证器的请求。
		bool eligible=request.Method==HttpMethod.Get; Entry? previous=null;
		var token=Wire.Hash(Encoding.UTF8.GetBytes(request.Headers.Authorization?.ToString()??""));
		var key=request.RequestUri!.AbsoluteUri;
		lock(gate){if(scope!=token){entries.Clear();scope=token;}if(eligible&&entries.TryGetValue(key,out previous))request.Headers.TryAddWithoutValidation("If-None-Match",previous.Tag);}
		var response=await DiagnosticHttp.SendAsync(http,request,ct,false,true).ConfigureAwait(false);
		// A 304 for a request that sent no tag has no body to serve, so it is treated as bad data.
		if(response.StatusCode==HttpStatusCode.NotModified){response.Dispose();if(previous==null)throw new InvalidDataException("Unexpected metadata cache response");
			return new HttpResponseMessage(HttpStatusCode.OK){Content=new ByteArrayContent(previous.Bytes)};}
		if(eligible&&response.StatusCode==HttpStatusCode.OK&&response.Headers.ETag!=null){
			var body=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
		if(body.Length>ContentCapacity.MetadataBytes){response.Dispose();throw new InvalidDataException("Metadata too large");}
			// Storing is skipped if another request changed the token scope during the send.
			lock(gate){if(scope==token){
				// Holds at most 8 keys and MetadataBytes in total. A new ninth key, or a total
				// over the cap once the replaced body is left out, clears the whole cache before
				// storing.
				if((entries.Count>=8&&!entries.ContainsKey(key))||entries.Where(p=>p.Key!=key).Sum(p=>(long)p.Value.Bytes.Length)+body.Length>ContentCapacity.MetadataBytes)entries.Clear();
				entries[key]=new(){Tag=response.Headers.ETag.ToString(),Bytes=body};}}
		}
		return response;
	}
}
