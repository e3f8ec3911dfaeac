/*
 * Serializable form of RestException's error map, sent and read as JSON; the parameterless
 * constructor lets the serializer create it, and the other constructors mirror RestException's.
 */
namespace Framework.Core.Utils
{
	public class RestExceptionDTO
	{
		public Dictionary<string, List<string>>? Errors { get; set; } = null;
		public RestExceptionDTO()
		{
		}
		public RestExceptionDTO(RestException exception)
		{
			Errors = exception.Errors.ToDictionary(x => x.Key, x => x.Value.ToList());
		}
		public RestExceptionDTO(string model, string message)
		{
			Errors = new Dictionary<string, List<string>>()
			{
				{ model, new List<string>() { message} }
			};
		}
		public RestExceptionDTO(string model, List<string> messages)
		{
			Errors = new Dictionary<string, List<string>>()
			{
				{ model, messages}
			};
		}
	}
}
