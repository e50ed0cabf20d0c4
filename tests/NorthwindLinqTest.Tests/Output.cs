using System;
using System.IO;
using System.Linq;
using NorthwindLinqTest;
using Xunit;

// The samples write to the console, which the tests capture, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorthwindLinqTest.Tests
{
	/// <summary>
	/// Runs code with the console captured, and splits what it wrote into lines.
	/// </summary>
	internal static class Output
	{
		public static string Of(Action action)
		{
			TextWriter console = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(console);
			}

			return writer.ToString();
		}

		public static string OfSample(Action<NorthwindLinq> sample)
		{
			using (NorthwindLinq form = new NorthwindLinq())
			{
				return Of(() => sample(form));
			}
		}

		public static string[] Lines(string output)
		{
			return output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
