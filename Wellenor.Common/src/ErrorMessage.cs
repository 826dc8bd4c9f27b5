/*
 * Prints an exception's message to the console, followed by a pointer to the /? help.
 */
using System;

namespace Wellenor.Common
{
	public class ErrorMessage
	{
		public ErrorMessage()
		{
		}
		public static void Show(Exception ex)
		{
			Console.WriteLine("\n\n" + ex.Message + "\n\nuse /? for information on commands");
		}
	}
}
