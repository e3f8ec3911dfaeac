/*
 * Delays every HTTP request by a random number of milliseconds before passing it on.
 * UseSimulatedLatency also configures SimulatedLatency with the same range, so other code can wait
 * in the same way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Framework.Core.Utils
{
	public class SimulatedLatencyMiddleware
	{
		readonly RequestDelegate _next;
		private readonly int _nMin = 0;
		private readonly int _nMax = 0;
		/// <summary>
		/// One Random per thread, since a Random instance is not safe to share across threads.
		/// </summary>
		private readonly ThreadLocal<Random> _rnd = null;

		public SimulatedLatencyMiddleware(RequestDelegate next, int nMin, int nMax)
		{
			_next = next;
			_nMin = nMin;
			_nMax = nMax;
			_rnd = new ThreadLocal<Random>(() => new Random());
		}

		public async Task Invoke(HttpContext context)
		{
			// nMin must not exceed nMax, or Random.Next throws; the upper bound is exclusive.
			int nDelay = _rnd.Value.Next(_nMin, _nMax);
			await Task.Delay(nDelay);

			await _next.Invoke(context);
		}
	}
	public static class SimulatedLatencyMiddlewareEx
	{
		public static IApplicationBuilder UseSimulatedLatency(this IApplicationBuilder app, int nMin, int nMax)
		{
			app.UseMiddleware(typeof(SimulatedLatencyMiddleware), nMin, nMax);
			// Calling this twice throws, because Setup accepts only one call.
			SimulatedLatency.Singleton.Setup(nMin, nMax);
			return app;
		}
	}
}
