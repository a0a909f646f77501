// Stand-in for the 1.9-era CommandLineParser OptionAttribute (the served 2.9.1 has no
// DefaultValue). Only the members the service's argument class uses.
using System;

namespace CommandLine
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OptionAttribute : Attribute
	{
		public OptionAttribute(char shortName, string longName)
		{
			ShortName = shortName;
			LongName = longName;
		}

		public char ShortName { get; }

		public string LongName { get; }

		public object DefaultValue { get; set; }
	}
}
