// Stand-in for the game analytics SDK: GA.API.Design.NewEvent logs the design event.
namespace GA
{
	public static class API
	{
		public static class Design
		{
			public static void NewEvent(string eventName) { System.Console.Error.WriteLine("[GA] design event: " + eventName); }
		}
	}
}
