/*
 * Carries field-keyed error messages from a failed REST response, each key mapping to a list of
 * texts. CreateAsync reads the response body as a RestExceptionDTO and, when that parsing fails,
 * keeps the raw text under the key "error". Log flattens the map into readable text.
 */
using System.Net.Http.Json;
using System.Text.Json;


namespace Framework.Core.Utils
{
	public class RestException : Exception
	{
		public Dictionary<string, List<string>>? Errors { get; set; } = null;

		public RestException(Dictionary<string, string> errors)
		{
			Errors = new Dictionary<string, List<string>>();
			foreach (KeyValuePair<string, string> o in errors)
				Errors[o.Key] = new List<string>() { o.Value };
		}
		public RestException(RestExceptionDTO exception)
		{
			if (exception != null)
				Errors = exception.Errors.ToDictionary(x => x.Key, x => x.Value.ToList());
			else
				Errors = new Dictionary<string, List<string>>();
		}
		public RestException(string model, string message)
		{
			Errors = new Dictionary<string, List<string>>()
			{
				{ model, new List<string>() { message} }
			};
		}
		public RestException(string model, List<string> messages)
		{
			// The dictionary holds the caller's list itself.
			Errors = new Dictionary<string, List<string>>()
			{
				{ model, messages}
			};
		}

		public static async Task<RestException> CreateAsync(HttpResponseMessage response, JsonSerializerOptions jsonOptions)
		{
			try
			{
				RestExceptionDTO exception = await response.Content.ReadFromJsonAsync<RestExceptionDTO>(jsonOptions);
				return new RestException(exception);
			}
			catch
			{
				string msg = await response.Content.ReadAsStringAsync();
				return new RestException("error", msg);
			}
		}

		

		public string Log(string sPrefix = null)
		{
			string sResult = sPrefix != null ? sPrefix + " " : "";
			sResult += "RestException: ";

			// One key gives "RestException: name = required, ", while several keys each start a
			// new line. Every message keeps a trailing ", ".
			if (Errors.Count == 1)
			{
				sResult += $"{Errors.First().Key} = ";
				foreach (var sMsg in Errors.First().Value)
					sResult += sMsg + ", ";
			}
			else
			{
				foreach (var kp in Errors)
				{
					sResult += $"\r\n{kp.Key} = ";
					foreach (var sMsg in kp.Value)
						sResult += sMsg + ", ";
				}
			}

			return sResult;
		}
	}
}
