/*
 * Sends JSON requests under a root URL through one HttpClient and returns the body as text or as a
 * deserialized T. Every verb overload ends in SendStringAsync, which holds a per-client lock for
 * the whole exchange and copies browser cookies into the container before the call and back out
 * after it. On a 401 it runs a refresh handler on a stripped clone and retries once. Timeout,
 * refresh and cookie handlers fall back on the owning RestUtil when not set here, the owner is
 * told through OnClose when each request ends, and Dispose is deferred while a request is in
 * flight.
 */
using Framework.Utils;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Framework.Core.Utils
{
	public class RestClient : IDisposable
	{
		private readonly CookieContainer _cookies = null;
		private readonly HttpClient _client = null;
		private readonly string _rootUrl = null;
		/// <summary>
		/// Set by each request inside the lock and disposed by Dispose.
		/// </summary>
		private HttpResponseMessage _result = null;
		/// <summary>
		/// One source serves every request that uses CancelToken, and Abort cancels it.
		/// </summary>
		private CancellationTokenSource _cancelSource = null;
		public RestUtil Owner { get; set; } = null;
		public Func<IBrowserCookie>? OnCookiesHandler { get; set; } = null;
		public Func<RestClient, Task<bool>>? OnRefreshTokenHandler { get; set; } = null;
		private readonly JsonSerializerOptions JsonOptions = new()
		{
			ReferenceHandler = ReferenceHandler.Preserve,
			PropertyNamingPolicy = null
		};
		public bool AutoDispose { get; set; } = false;
		/// <summary>
		/// Timeout in seconds; when unset, Owner.CancelAfter is used instead.
		/// </summary>
		public int? CancelAfter { get; set; } = null;
		protected CancellationToken CancelToken
		{
			get
			{
				// A source that Abort or a timeout has cancelled is replaced, so later requests run.
				if (_cancelSource == null || _cancelSource.IsCancellationRequested)
					_cancelSource = new CancellationTokenSource();

				// Each read restarts the timer, e.g. CancelAfter 30 cancels the shared source
				// 30000 ms after this read.
				if (CancelAfter.HasValue)
					_cancelSource.CancelAfter(CancelAfter.Value * 1000);
				else if (Owner != null && Owner.CancelAfter.HasValue)
					_cancelSource.CancelAfter(Owner.CancelAfter.Value * 1000);

				return _cancelSource.Token;
			}
		}
		public bool IsRunning { get; private set; } = false;
		/// <summary>
		/// Admits one request at a time, so overlapping sends on one client do not share _result
		/// and IsRunning.
		/// </summary>
		private readonly SemaphoreSlim _mutex = new(1, 1);

		public RestClient(string rootUrl, JsonSerializerOptions jsonOptions = null)
		{
			_rootUrl = rootUrl;
			if (jsonOptions != null)
				JsonOptions = jsonOptions;

			_cookies = new CookieContainer();
			// The handler uses _cookies, so cookies set by responses stay there for later calls
			// and for OnPostEvent.
			_client = new HttpClient(new HttpClientHandler()
			{
				CookieContainer = _cookies
			});
		}
		public RestClient(string rootUrl, JsonNamingPolicy jsonNamingPolicy)
		{
			_rootUrl = rootUrl;
			JsonOptions.PropertyNamingPolicy = jsonNamingPolicy;

			_cookies = new CookieContainer();
			_client = new HttpClient(new HttpClientHandler()
			{
				CookieContainer = _cookies
			});
		}
		/// <summary>
		/// Copy with the same root, options and handlers but its own HttpClient and empty cookie
		/// container; cookies reach it only through a cookie handler.
		/// </summary>
		public RestClient Clone()
		{
			RestClient cli = new RestClient(_rootUrl, JsonOptions);
			cli.Owner = Owner;
			cli.CancelAfter = CancelAfter;
			cli.OnCookiesHandler = OnCookiesHandler;
			cli.OnRefreshTokenHandler = OnRefreshTokenHandler;
			return cli;
		}

		#region GET
		/// <summary>
		/// Overloads without a token use CancelToken, so the timeout and Abort apply; overloads
		/// taking a token use that token alone.
		/// </summary>
		public Task<T> GetAsync<T>(string uri, object? data = null)
		{
			return GetAsync<T>(uri, data, CancelToken);
		}
		public Task<T> GetAsync<T>(string uri, object? data, CancellationToken cancelToken)
		{
			return SendAsync<T>(uri, RestMode.Get, data, false, cancelToken);
		}
		#endregion  GET

		#region POST
		/// <summary>
		/// Value variants append data to the URL path, while the plain variants send it as a JSON
		/// body.
		/// </summary>
		public Task PostValueAsync(string uri, object? data)
		{
			return PostValueAsync(uri, data, CancelToken);
		}
		public Task PostValueAsync(string uri, object? data, CancellationToken cancelToken)
		{
			return SendStringAsync(uri, RestMode.Post, data, false, cancelToken);
		}
		public Task<T> PostValueAsync<T>(string uri, object? data)
		{
			return PostValueAsync<T>(uri, data, CancelToken);
		}
		public Task<T> PostValueAsync<T>(string uri, object? data, CancellationToken cancelToken)
		{
			return SendAsync<T>(uri, RestMode.Post, data, false, cancelToken);
		}
		public Task PostAsync(string uri, object? data)
		{
			return PostAsync(uri, data, CancelToken);
		}
		public Task PostAsync(string uri, object? data, CancellationToken cancelToken)
		{
			return SendStringAsync(uri, RestMode.Post, data, true, cancelToken);
		}
		public Task<T> PostAsync<T>(string uri, object? data)
		{
			return PostAsync<T>(uri, data, CancelToken);
		}
		public Task<T> PostAsync<T>(string uri, object? data, CancellationToken cancelToken)
		{
			return SendAsync<T>(uri, RestMode.Post, data, true, cancelToken);
		}
		#endregion  POST

		#region PUT
		public Task PutValueAsync(string uri, object? data)
		{
			return PutValueAsync(uri, data, CancelToken);
		}
		public Task PutValueAsync(string uri, object? data, CancellationToken cancelToken)
		{
			return SendStringAsync(uri, RestMode.Put, data, false, cancelToken);
		}
		public Task<T> PutValueAsync<T>(string uri, object? data)
		{
			return PutValueAsync<T>(uri, data, CancelToken);
		}
		public Task<T> PutValueAsync<T>(string uri, object? data, CancellationToken cancelToken)
		{
			return SendAsync<T>(uri, RestMode.Put, data, false, cancelToken);
		}
		public Task PutAsync(string uri, object? data)
		{
			return PutAsync(uri, data, CancelToken);
		}
		public Task PutAsync(string uri, object? data, CancellationToken cancelToken)
		{
			return SendStringAsync(uri, RestMode.Put, data, true, cancelToken);
		}
		public Task<T> PutAsync<T>(string uri, object? data)
		{
			return PutAsync<T>(uri, data, CancelToken);
		}
		public Task<T> PutAsync<T>(string uri, object? data, CancellationToken cancelToken)
		{
			return SendAsync<T>(uri, RestMode.Put, data, true, cancelToken);
		}
		#endregion  PUT

		#region DELETE
		public Task DeleteAsync(string uri, object? data)
		{
			return DeleteAsync(uri, data, CancelToken);
		}
		public Task DeleteAsync(string uri, object? data, CancellationToken cancelToken)
		{
			return SendStringAsync(uri, RestMode.Delete, data, false, cancelToken);
		}
		#endregion  DELETE

		#region Send
		public async Task<T> SendAsync<T>(string uri, RestMode eMode, object? data, bool bDataAsBody, CancellationToken cancelToken)
		{
			string sRetVal = await SendStringAsync(uri, eMode, data, bDataAsBody, cancelToken);
			// A null body string yields default(T); otherwise the text is parsed with this
			// client's JsonOptions.
			return sRetVal == null ? default(T) : JsonSerializer.Deserialize<T>(sRetVal, JsonOptions);
		}
		public async Task<string> SendStringAsync(string uri, RestMode eMode, object? data, bool bDataAsBody, CancellationToken cancelToken)
		{
			string reqUri = _rootUrl + uri;
			ByteArrayContent content = null;

			if (data != null)
			{
				if (bDataAsBody == true)
				{
					if (eMode == RestMode.Get || eMode == RestMode.Delete)
						throw new Exception($"Rest {eMode} does not support data as body!");

					// The body is serialized by its runtime type with default serializer options,
					// not with JsonOptions.
					string strm = JsonSerializer.Serialize<object>(data);
					byte[] bytes = Encoding.UTF8.GetBytes(strm);
					content = new ByteArrayContent(bytes);
					content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
				}
				else if (data != null)
					reqUri += $"/{data}";
			}

			try
			{
				string sRetVal;
				// The lock covers the request, any refresh and retry, and the reading of the body,
				// so a second call on this client waits for all of it.
				using (await AsyncLocker.Lock(_mutex))
				{
                    IsRunning = true;
					await OnPreEvent();

                    switch (eMode)
					{
						case RestMode.Get:
							Serilog.Log.Information("[REST GET] {Uri}", reqUri);
							_result = await _client.GetAsync(reqUri, cancelToken);
							break;
						case RestMode.Post:
							Serilog.Log.Information("[REST POST] {Uri}", reqUri);
							_result = await _client.PostAsync(reqUri, content, cancelToken);
							break;
						case RestMode.Put:
							Serilog.Log.Information("[REST PUT] {Uri}", reqUri);
							_result = await _client.PutAsync(reqUri, content, cancelToken);
							break;
						case RestMode.Delete:
							Serilog.Log.Information("[REST DELETE] {Uri}", reqUri);
							_result = await _client.DeleteAsync(reqUri, cancelToken);
							break;
					}
					
					if(_result == null)
						throw new Exception("Rest no result!");

					// Only a 401 triggers a refresh; any other failure goes straight to
					// RestException below.
					if (!_result.IsSuccessStatusCode && _result.StatusCode == HttpStatusCode.Unauthorized)
					{
						Func<RestClient, Task<bool>>? onRefresh = OnRefreshTokenHandler ?? Owner?.OnRefreshTokenHandler;
						if (onRefresh != null)
						{
							// The clone has no Owner and no refresh handler, so a 401 met while
							// refreshing cannot start another refresh. It keeps this client's
							// cookie handler or else takes the owner's.
							RestClient client = Clone();
							client.Owner = null;
							client.OnCookiesHandler = client.OnCookiesHandler ?? Owner?.OnCookiesHandler;
							client.OnRefreshTokenHandler = null;

							// A failing refresh is swallowed so the original 401 response is
							// reported below instead; an error of the retry itself is thrown.
							bool bRefreshed = false;
							try
							{
								bRefreshed = await onRefresh(client) == true;
							}
							catch
							{
							}
							client.Dispose();
							if (bRefreshed)
							{
								// Cookies are copied in again so the retry carries what the
								// refresh stored; the retry happens once, and a second 401 falls
								// through to the exception below.
								await OnPreEvent();
								_result = eMode switch
								{
									RestMode.Get => await _client.GetAsync(reqUri, cancelToken),
									RestMode.Put => await _client.PutAsync(reqUri, content, cancelToken),
									RestMode.Delete => await _client.DeleteAsync(reqUri, cancelToken),
									_ => await _client.PostAsync(reqUri, content, cancelToken)
								};
							}
						}
					}

					// The error body becomes a RestException, and the catch below still runs
					// OnClose and any deferred Dispose.
					if (!_result.IsSuccessStatusCode)
						throw await RestException.CreateAsync(_result, JsonOptions);

					await OnPostEvent();
					sRetVal = await _result.Content.ReadAsStringAsync();
				}
				// Cleared after the lock is released, so Owner.OnClose and the deferred Dispose
				// see an idle client and dispose it at once.
				IsRunning = false;

				if(Owner != null)
					await Owner.OnClose(this);
				
				if(AutoDispose)
					Dispose();

				return sRetVal;
			}
			catch
			{
				// The failure path mirrors the success path: it clears the running state, notifies
				// the owner and honors a deferred dispose before rethrowing.
				IsRunning = false;
				if (Owner != null)
					await Owner.OnClose(this);

				if (AutoDispose)
					Dispose();
				throw;
			}
		}
		#endregion  Send


		public Task Abort()
		{
			// Cancels the current source only, and the next CancelToken read creates a fresh one.
			// Requests that were given their own token are not affected.
			_cancelSource?.Cancel();
			return Task.CompletedTask;
		}
		/// <summary>
		/// While a request runs or holds the lock, disposal is deferred by setting AutoDispose; the
		/// send path then disposes at its end.
		/// </summary>
		public void Dispose()
        {
			if (IsRunning == true || _mutex.CurrentCount == 0)
			{
				AutoDispose = true;
				return;
			}

			_result?.Dispose();
			_result = null;

			_cancelSource?.Dispose();
			_cancelSource = null;

			_client.Dispose();
		}

		protected virtual async Task OnPreEvent()
		{
			// The client's own handler wins; the owner's handler is used only when this one is
			// unset or returns null.
			IBrowserCookie cookieHandler = OnCookiesHandler?.Invoke();
			cookieHandler = cookieHandler ?? Owner?.OnCookiesHandler?.Invoke();
			if (cookieHandler != null)
			{
				(string sName, string sValue)[] arCookies = await cookieHandler.GetAllAsync();
				foreach ((string sName, string sValue) iter in arCookies)
				{
					// Each cookie is bound to the root URL's host.
					Uri uri = new Uri(_rootUrl);
					Cookie cookie = new Cookie(iter.sName, iter.sValue, null, uri.Host);
					_cookies.Add(cookie);
				}
			}
		}
		protected virtual async Task OnPostEvent()
		{
			IBrowserCookie cookieHandler = OnCookiesHandler?.Invoke();
			cookieHandler = cookieHandler ?? Owner?.OnCookiesHandler?.Invoke();
			if (cookieHandler != null)
			{
				Uri uri = new Uri(_rootUrl);
				CookieCollection cookies = _cookies.GetCookies(uri);
				// Where the container holds several cookies of one name, the one with the latest
				// Expires is passed on, e.g. of two "session" cookies the longer-lived one wins.
				var arCookies = cookies.GroupBy(x => x.Name).Select(x => x.OrderByDescending(y => y.Expires).First()).ToArray();

				foreach (Cookie iter in arCookies)
					await cookieHandler.SetValueAsync(iter);
			}
		}
	}
}
