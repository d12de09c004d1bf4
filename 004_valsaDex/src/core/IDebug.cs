using System;
using System.Collections.Generic;

namespace core
{
	/// <summary>
	/// Each level includes all levels below it; the order must stay in step with the prefixes in
	/// FullDebug.
	/// </summary>
	public enum DebugLevel
	{
		Disabled,		//off; no debug output
		Info,			//start/stop time
		Sql,			//SQL activity
		Objects,		//obj create/destroy/links
		Full,			//stuff like data loads
		Mega,			//lots of tiny data values dumps
	};

	public interface IDebug : IDisposable
	{
		List<string> Warnings { get; }
		void Initialize();
		void WriteLine(DebugLevel level, string line); //not newline terminated
	}
}
