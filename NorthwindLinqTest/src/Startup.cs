/*
 * Runs the NorthwindLinq form on an STA thread, which Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace NorthwindLinqTest
{
	internal static class Startup
	{
		[STAThread]
		private static void Main()
		{
			Application.Run(new NorthwindLinq());
		}
	}
}
