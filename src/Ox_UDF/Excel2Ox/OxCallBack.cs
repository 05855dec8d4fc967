/*
 * Runs a single Ox function call: start the Ox program, convert the arguments, call, convert the
 * result, free the stores and exit Ox. Ox reports text through two callbacks that append to static
 * strings; these are cleared at the start of each call and read afterwards by Excel2Ox. The
 * delegates sit in static fields, which keeps them reachable by the garbage collector while Ox can
 * still call them.
 */
using System;

namespace Excel2Ox
{
	internal class OxCallBack
	{
		private static string s_sError = "";
		private static Ox.NewOxRunMessage s_fnOxRunMessage =
			new Ox.NewOxRunMessage(Ox_RunMessage);

		private static void Ox_RunMessage(string s)
		{
			s_sError += s + "\n";
		}

		private static void ClearErrorMessage()
		{
			s_sError = "";
		}

		public static bool HaveErrorMessage()
		{
			return s_sError.Length > 0;
		}

		public static string GetErrorMessage()
		{
			return s_sError;
		}
		
		private static string s_sMessage = "";
		private static Ox.NewOxMessage s_fnOxMessage = new Ox.NewOxMessage(Ox_Message);

		private static void Ox_Message(string s)
		{
			s_sMessage += s + "\n";
		}

		private static void ClearMessage()
		{
			s_sMessage = "";
		}

		public static bool HaveMessage()
		{
			return s_sMessage.Length > 0;
		}

		public static string GetMessage()
		{
			return s_sMessage;
		}

		/// <summary>
		/// Returns the number of leading arguments before the first missing one; a missing argument
		/// is ExcelMissing or a 1x1 range holding ExcelMissing. Example: (range, 5, missing, 7)
		/// gives 2.
		/// </summary>
		public static int CountArgs(params object[] args)
		{
			int i;
			for (i = 0; i < args.Length; i++)
			{
				// note: ExcelMissing prints as Type.Missing
				if (args[i] is ExcelDna.Integration.ExcelMissing ||
					(args[i] is object[,] &&
					((object[,])args[i]).GetLength(0) == 1 &&
					((object[,])args[i]).GetLength(1) == 1 &&
					((object[,])args[i])[0, 0] is ExcelDna.Integration.ExcelMissing))
					break;
			}
			return i;
		}

		public static object OxCall(string sOxFile, string sFunc,
			params object[] args)
		{
			Ox.OxMainInit();

			Ox.SetOxRunMessage(s_fnOxRunMessage);
			ClearErrorMessage();

			Ox.SetOxMessage(s_fnOxMessage);
			ClearMessage();

			// A result of 1 or below is treated as a failed start.
			int iResult = Ox.OxMainCmd("-r- \"" + sOxFile + "\"");
			// must include path, it is a file name
			if (iResult <= 1)
			{
				// -r- means: do not execute user run-time options, or after
				// Ox executable file
				Console.WriteLine("Failed to start: " + sOxFile);
				if (HaveMessage())
					System.Windows.Forms.MessageBox.Show(GetMessage());

				return "#OxError: Failed to start: " + sOxFile;
			}
			Console.WriteLine("Started Ox program: " + sOxFile);

			// Trailing missing arguments are dropped here, so Ox receives only the leading
			// supplied ones.
			int cArgs = CountArgs(args);
			object result = 0;

			IntPtr oFunc = Ox.OxStoreCreate(1);
			IntPtr oRetVal = Ox.OxStoreCreate(1);
			// Ox expects arguments stored in an array, this array includes the
			// function name
			IntPtr a_oArg = Ox.OxStoreCreate(1);
			// The argument array holds cArgs values; the address of its first element is handed to
			// FOxCallBack as the start of the argument list.
			Ox.OxLibValArrayCalloc(a_oArg, cArgs);

			OxObject.Object2OxVal(oFunc, sFunc);
			for (int i = 0; i < cArgs; i++)
				OxObject.Object2OxVal(Ox.OxValGetArrayVal(a_oArg, i), args[i]);

			if (Ox.FOxCallBack(oFunc, oRetVal,
				Ox.OxValGetArrayVal(a_oArg, 0), cArgs) != 1)
			{
				Console.WriteLine("Failed to call: " + sFunc);
				result = "#OxError: Failed call to: " + sFunc;
			}
			else
			{
				result = OxObject.OxVal2Object(oRetVal);
			}

			// The stores are freed before OxMainExit; the result has already been converted into
			// .NET objects by then.
			Ox.OxStoreDelete(a_oArg, 1);
			Ox.OxStoreDelete(oRetVal, 1);
			Ox.OxStoreDelete(oFunc, 1);

			Ox.OxMainExit();
			return result;
		}
	}
}
