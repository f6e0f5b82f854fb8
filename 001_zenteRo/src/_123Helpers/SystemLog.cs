using System;

namespace _123Helpers
{
	/// <summary>
	/// Logger for one type: each line carries the level and the type's name and goes to the trace
	/// output.
	/// </summary>
	public class SystemLog
	{
		private readonly string _name;

		public SystemLog(Type type)
		{
			_name = type.Name;
		}

		public void Trace(string message)
		{
			Write("TRACE", message);
		}

		public void Error(string message)
		{
			Write("ERROR", message);
		}

		private void Write(string level, string message)
		{
			System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + _name + ": " + message);
		}
	}
}
