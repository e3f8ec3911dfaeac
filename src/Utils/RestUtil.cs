/*
 * Hands out RestClients for one root URL and forwards every verb to them, setting itself as Owner
 * so the clients inherit its timeout, cookie and refresh handlers. In multi mode, the default,
 * each call gets its own client, which stays in _clients until OnClose disposes and removes it.
 * This lets requests run in parallel. In single mode one client is created on first use and
 * reused, so its lock runs calls one after another. Abort and Dispose reach every client still
 * listed.
 */
using Framework.Utils;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Framework.Core.Utils
{
	public class RestUtil : IDisposable
	{
		private readonly string _rootUrl = null;

		public Func<IBrowserCookie>? OnCookiesHandler { get; set; } = null;
		public Func<RestClient, Task<bool>>? OnRefreshTokenHandler { get; set; } = null;

		public int? CancelAfter { get; set; } = null;
		private readonly SemaphoreSlim _mutex = new(1, 1);
		/// <summary>
		/// In multi mode this holds the clients whose requests are in progress; in single mode it
		/// holds the one shared client.
		/// </summary>
		private List<RestClient> _clients = new List<RestClient>();

		public bool IsMultiMode { get; set; } = true;

		private JsonSerializerOptions JsonOptions = new JsonSerializerOptions()
		{
			ReferenceHandler = ReferenceHandler.Preserve,
			PropertyNamingPolicy = null
		};

		public RestUtil(string rootUrl, JsonSerializerOptions jsonOptions = null)
		{
			_rootUrl = rootUrl;
			if (jsonOptions != null)
				JsonOptions = jsonOptions;
		}
		public RestUtil(string rootUrl, JsonNamingPolicy jsonNamingPolicy)
		{
			_rootUrl = rootUrl;
			JsonOptions.PropertyNamingPolicy = jsonNamingPolicy;
		}

		#region GET
		public async Task<T> GetAsync<T>(string uri, object? data=null)
		{
			// Overloads without a token use the client's CancelToken, which falls back on this
			// CancelAfter.
			RestClient client = await GetClient();
			return await client.GetAsync<T>(uri, data);
		}
		/// <summary>
		/// Token overloads call SendAsync or SendStringAsync directly with the caller's token, so
		/// no CancelAfter timeout applies.
		/// </summary>
		public async Task<T> GetAsync<T>(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			return await client.SendAsync<T>(uri, RestMode.Get, data, false, cancelToken);
		}
		#endregion	GET

		#region POST
		public async Task PostValueAsync(string uri, object data)
		{
			RestClient client = await GetClient();
			await client.PostValueAsync(uri, data);
		}
		public async Task PostValueAsync(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			await client.SendStringAsync(uri, RestMode.Post, data, false, cancelToken);
		}
		public async Task<T> PostValueAsync<T>(string uri, object data)
		{
			RestClient client = await GetClient();
			return await client.PostValueAsync<T>(uri, data);
		}
		public async Task<T> PostValueAsync<T>(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			return await client.SendAsync<T>(uri, RestMode.Post, data, false, cancelToken);
		}
		public async Task PostAsync(string uri, object data)
		{
			RestClient client = await GetClient();
			await client.PostAsync(uri, data);
		}
		public async Task PostAsync(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			await client.SendStringAsync(uri, RestMode.Post, data, true, cancelToken);
		}
		public async Task<T> PostAsync<T>(string uri, object data)
		{
			RestClient client = await GetClient();
			return await client.PostAsync<T>(uri, data);
		}
		public async Task<T> PostAsync<T>(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			return await client.SendAsync<T>(uri, RestMode.Post, data, true, cancelToken);
		}
		#endregion POST

		#region PUT
		public async Task PutValueAsync(string uri, object data)
		{
			RestClient client = await GetClient();
			await client.PutValueAsync(uri, data);
		}
		public async Task PutValueAsync(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			await client.SendStringAsync(uri, RestMode.Put, data, false, cancelToken);
		}
		public async Task<T> PutValueAsync<T>(string uri, object data)
		{
			RestClient client = await GetClient();
			return await client.PutValueAsync<T>(uri, data);
		}
		public async Task<T> PutValueAsync<T>(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			return await client.SendAsync<T>(uri, RestMode.Put, data, false, cancelToken);
		}

		public async Task PutAsync(string uri, object data)
		{
			RestClient client = await GetClient();
			await client.PutAsync(uri, data);
		}
		public async Task PutAsync(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			await client.SendStringAsync(uri, RestMode.Put, data, true, cancelToken);
		}
		public async Task<T> PutAsync<T>(string uri, object data)
		{
			RestClient client = await GetClient();
			return await client.PutAsync<T>(uri, data);
		}
		public async Task<T> PutAsync<T>(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			return await client.SendAsync<T>(uri, RestMode.Put, data, true, cancelToken);
		}
		#endregion PUT

		#region DELETE
		public async Task DeleteAsync(string uri, object data)
		{
			RestClient client = await GetClient();
			await client.DeleteAsync(uri, data);
		}
		public async Task DeleteAsync(string uri, object data, CancellationToken cancelToken)
		{
			RestClient client = await GetClient();
			await client.SendStringAsync(uri, RestMode.Delete, data, false, cancelToken);
		}
		#endregion DELETE


		protected async Task<RestClient> GetClient()
		{
			if (IsMultiMode == false)
			{
				using (await AsyncLocker.Lock(_mutex))
				{
					// The first single-mode client is kept in _clients and shared by every call.
					if (!_clients.Any())
						_clients.Add(new(_rootUrl, JsonOptions) { Owner = this });
					return _clients.First();
				}
			}
			else
			{
				using (await AsyncLocker.Lock(_mutex))
				{
					// The first client is built fresh, and later ones are clones of _clients[0],
					// so they share its handlers and CancelAfter but each has its own cookie
					// container.
					RestClient client = !_clients.Any() ? new(_rootUrl, JsonOptions) { Owner = this } : _clients[0].Clone();
					_clients.Add(client);
					return client;
				}
			}
		}

		public async Task Abort()
		{
			using (await AsyncLocker.Lock(_mutex))
			{
				// Each client cancels its own current source; RestClient.Abort completes at once.
				_clients.ToArray().ForEach(async x => await x.Abort());
			}
		}

		public void Dispose()
		{
			// Clients that are still running defer their own disposal through AutoDispose, and the
			// list is cleared either way.
			_clients.ToArray().ForEach(x => x.Dispose());
			_clients.Clear();
		}

		/// <summary>
		/// Called by a client after every request, whether it succeeded or failed.
		/// </summary>
		public async Task OnClose(RestClient client)
		{
			// The single shared client stays alive between calls.
			if (IsMultiMode == false)
				return;

			using (await AsyncLocker.Lock(_mutex))
			{
				// The client has already left its lock and cleared IsRunning, so this Dispose
				// takes effect at once instead of being deferred.
				client.Dispose();
				_clients.Remove(client);
			}
		}
	}
}
