// Stand-in for Excel with Excel-DNA (ExcelDna.Integration), the host that loads
// this add-in: only the members the add-in calls, plus the host's state, which
// whoever plays Excel sets (XllPath, InFunctionWizard).
using System;

namespace ExcelDna.Integration
{
	public interface IExcelAddIn
	{
		void AutoOpen();
		void AutoClose();
	}

	public class ExcelFunctionAttribute : Attribute
	{
		public string Description;
	}

	public class ExcelArgumentAttribute : Attribute
	{
		public string Description;
	}

	public static class XlCall
	{
		public const int xlGetName = 1;

		// xlGetName: the path of the .xll, in Windows form
		public static object Excel(int xlFunction, params object[] parameters)
		{
			if (xlFunction != xlGetName)
				throw new NotSupportedException("XlCall.Excel " + xlFunction);
			return ExcelDnaUtil.XllPath.Replace('/', '\\');
		}
	}

	public static class ExcelDnaUtil
	{
		public static string XllPath;
		public static bool InFunctionWizard;

		public static bool IsInFunctionWizard()
		{
			return InFunctionWizard;
		}
	}

	// passed for a missing argument
	public sealed class ExcelMissing
	{
		public static readonly ExcelMissing Value = new ExcelMissing();
	}

	// passed for an empty cell
	public sealed class ExcelEmpty
	{
		public static readonly ExcelEmpty Value = new ExcelEmpty();
	}

	public enum ExcelError
	{
		ExcelErrorNA
	}
}
