/*
 * Provides Excel worksheet functions that pass a function name and range arguments to an Ox
 * program and return its result to the cell. Init must run first: it sets the default Ox file and
 * the add-in's directory, and both are used when each call resolves its "file?func" name. Each
 * call then checks its arguments, sends console output to a temporary writer during the Ox call,
 * and shows any collected Ox run messages in a message box.
 */
using System;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace Excel2Ox
{
	public class Excel2Ox
	{
		/// <summary>
		/// Directory of the loaded xll, used to resolve Ox file names given without a path
		/// separator.
		/// </summary>
		private static string m_sXllPath;
		private static string m_sOxFileName;

		public static void Init()
		{
			// Runs only while no name is stored, so later calls keep the first result.
			if (m_sOxFileName == null || m_sOxFileName.Length == 0)
			{
				// xlGetName yields the full path of this xll.
				m_sOxFileName = (string)XlCall.Excel(XlCall.xlGetName);

				// The directory is taken before the build-output folder is removed, so relative
				// names still resolve next to the xll itself.
				m_sXllPath = m_sOxFileName.Substring(0,
					m_sOxFileName.LastIndexOf('\\'));

				m_sOxFileName = m_sOxFileName.Replace(
					"\\Ox_UDF\\Excel2Ox\\bin\\Debug", "");

				// Example: "C:\a\Excel2Ox-AddIn64.xll" is cut at the '.' after the last backslash
				// to "C:\a\Excel2Ox-AddIn64", then at the '-' to "C:\a\Excel2Ox", so the default
				// name carries no extension.
				int iIdx = m_sOxFileName.LastIndexOf('\\');
				if (m_sOxFileName.IndexOf('.', iIdx) > 0)
					m_sOxFileName = m_sOxFileName.Substring(0,
						m_sOxFileName.IndexOf('.', iIdx));
				if (m_sOxFileName.IndexOf('-', iIdx) > 0)
					m_sOxFileName = m_sOxFileName.Substring(0,
						m_sOxFileName.IndexOf('-', iIdx));
			}
		}

		private static string OxFuncName(string sFunc, out string sOxFile)
		{
			// Example: "lib.oxo?fit" gives file "<xll dir>\lib.oxo" and function "fit";
			// "C:\m\lib.oxo?fit" keeps its path; "fit" alone uses the default file.
			int iIdx = sFunc.IndexOf('?');
			if (iIdx >= 0)	// name overrules global xll name
			{
				sOxFile = sFunc.Substring(0, iIdx);
				if (sOxFile.IndexOfAny(new char[] { '\\', '/' }) < 0)
				{
					// relative path to dll
					sOxFile = m_sXllPath + "\\" + sOxFile;
				}
				sFunc = sFunc.Substring(iIdx + 1);
			}
			else
			{
				sOxFile = m_sOxFileName;
			}
			return sFunc;
		}

		// arrays are an (m,1) object array
		[ExcelFunction(Description = "Calls an Ox function with one argument")]
		public static object OxFunc1([ExcelArgument(Description =
			"Ox Function name")] string sFunc,
			[ExcelArgument(Description = "Argument (optional)")] object[,] arg)
		{
			string sOxFile;
			sFunc = OxFuncName(sFunc, out sOxFile);

			// Happens for an empty name or one ending in '?', such as "lib.oxo?".
			if (sFunc.Length == 0)
				return "#Ox error: Ox function name missing";

			// The function wizard evaluates formulas while they are typed; returning here avoids
			// starting Ox for each keystroke.
			if (ExcelDnaUtil.IsInFunctionWizard())
				return "#Ox ready";

			object result = "#OxError";
			string sConsole;
			// The writer is restored after the try block, so console output returns to it even
			// when the Ox call throws.
			System.IO.TextWriter stdout = Console.Out;
			try
			{
				using (System.IO.StringWriter writer = new System.IO.StringWriter())
				{
					Console.SetOut(writer);
					result = OxCallBack.OxCall(sOxFile, sFunc, arg);
					writer.Flush();
					sConsole = writer.GetStringBuilder().ToString();
				}
			}
			catch { }
			Console.SetOut(stdout);

			// Run messages are collected by OxCallBack during the call and cleared at the start of
			// the next one.
			if (OxCallBack.HaveErrorMessage())
				MessageBox.Show(OxCallBack.GetErrorMessage());

			return result;
		}

		[ExcelFunction(Description =
			"Calls an Ox function specifying argument count")]
		public static object OxFuncc([ExcelArgument(Description =
			"Ox Function name")] string sFunc,
			[ExcelArgument(Description = "Argument count")] int cArgs,
			object[,] arg1, object[,] arg2, object[,] arg3, object[,] arg4,
			object[,] arg5, object[,] arg6, object[,] arg7, object[,] arg8,
			object[,] arg9, object[,] arg10, object[,] arg11, object[,] arg12,
			object[,] arg13, object[,] arg14, object[,] arg15, object[,] arg16)
		{
			string sOxFile;
			sFunc = OxFuncName(sFunc, out sOxFile);

			if (sFunc.Length == 0)
				return "#Ox error: Ox function name missing";
			// CountArgs stops at the first missing argument, so cArgs must equal the number of
			// leading supplied arguments: cArgs 2 with arg1 and arg2 given and arg3 left out
			// passes, but cArgs 3 fails.
			if (OxCallBack.CountArgs(arg1, arg2, arg3, arg4, arg5, arg6,
				arg7, arg8, arg9, arg10, arg11, arg12, arg13, arg14, arg15,
				arg16) != cArgs)
				return "#Ox error: arguments missing";

			if (ExcelDnaUtil.IsInFunctionWizard())
				return "#Ox ready";

			object result = "#OxError";
			string sConsole;
			System.IO.TextWriter stdout = Console.Out;
			try
			{
				using (System.IO.StringWriter writer = new System.IO.StringWriter())
				{
					Console.SetOut(writer);
					// All sixteen slots are passed; OxCall counts them again and converts only the
					// leading supplied ones.
					result = OxCallBack.OxCall(sOxFile, sFunc, arg1, arg2, arg3,
						arg4, arg5, arg6, arg7, arg8, arg9, arg10, arg11, arg12,
						arg13, arg14, arg15, arg16);
					writer.Flush();
					sConsole = writer.GetStringBuilder().ToString();
				}
			}
			catch { }
			Console.SetOut(stdout);

			if (OxCallBack.HaveErrorMessage())
				MessageBox.Show(OxCallBack.GetErrorMessage());

			return result;
		}
	}
}
