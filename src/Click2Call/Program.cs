/*
 * Runs one registry job chosen by the first argument; a missing or unrecognised argument registers
 * directly through writeVariables.
 */
using System;

namespace Click2Call
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			regURL reg = new regURL();
			string regFile = "ClickToCall.reg";

			// With no arguments the empty string matches no case, so a bare launch registers.
			switch (args.Length > 0 ? args[0] : "")
			{
				case "/remove":
					reg.removeVariables();
					break;

				case "/regfile":
					reg.writeRegFile(regFile);
					reg.openRegFile(regFile);
					reg.delRegFile(regFile);
					break;

				case "/delregfile":
					reg.writeDelRegFile(regFile);
					reg.openRegFile(regFile);
					reg.delRegFile(regFile);
					break;

				default:
					reg.writeVariables();
					break;
			}
		}
	}
}
