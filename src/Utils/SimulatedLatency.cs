/*
 * Process-wide random delay for code outside the HTTP pipeline; it is configured once through
 * Setup and does nothing until then.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace Framework.Core.Utils
{
	public class SimulatedLatency
	{
		private static SimulatedLatency _singleton = null;

		private int _nMin = 0;
		private int _nMax = 0;
		private ThreadLocal<Random> _rnd = null;

		public static SimulatedLatency Singleton { get => _singleton ?? (_singleton = new SimulatedLatency()); }

		public void Setup(int nMin, int nMax)
		{
			// A second Setup throws, so the range stays fixed for the life of the process.
			if (_rnd != null)
				throw new Exception("Already initialized!");

			_nMin = nMin;
			_nMax = nMax;
			_rnd = new ThreadLocal<Random>(() => new Random());
		}

		public static async Task Wait()
		{
			if (Singleton._rnd == null)
				return;

			// The upper bound is exclusive: Setup(100, 500) waits 100 to 499 ms.
			int nDelay = Singleton._rnd.Value.Next(Singleton._nMin, Singleton._nMax);
			await Task.Delay(nDelay);
		}
	}
}
