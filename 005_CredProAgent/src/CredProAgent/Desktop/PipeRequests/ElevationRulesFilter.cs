namespace CredProAgent.Desktop.PipeRequests
{
	public sealed partial class ElevationRulesFilter
	{
		/// <summary>
		/// Which rules a request asks for: all of the machine's, those of a user, or those of a file.
		/// </summary>
		public enum RulesRequestType
		{
			All = 0,
			User = 1,
			File = 2
		}
	}
}
