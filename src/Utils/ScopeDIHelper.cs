/*
 * Pairs a new DI scope with one service resolved from it, so disposing the helper ends the scope
 * and releases what it created. GetScopeService builds one from any service provider.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.Utils
{
	public class ScopeDIHelper<T> : IDisposable where T : class
	{
		private readonly IServiceScope _scope;
		private readonly T _service;

		public T Service { get=>_service; }

        public ScopeDIHelper(IServiceScope scope)
        {
            _scope = scope;
            // GetService gives null when T is not registered.
            _service = _scope.ServiceProvider.GetService<T>();
        }


        public void Dispose()
        {
            _scope?.Dispose();
        }
    }
	public static class ScopeDIHelperEx
	{
		public static ScopeDIHelper<T> GetScopeService<T>(this IServiceProvider sp) where T : class
		{
			return new ScopeDIHelper<T>(sp.CreateScope());
		}
	}

}
