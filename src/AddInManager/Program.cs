/*
 * Runs FormMain as the main window on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace AddInManager
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new FormMain());
		}
	}
}
