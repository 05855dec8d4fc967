// Stand-in for the Ox engine (its DLL and the C# binding class Ox): the members
// that the add-in calls. Values are held in unmanaged memory, each a cell of
// fixed size. It runs no Ox code: it loads a program's text, finds the functions
// it declares, and a call answers the arguments it was given.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

public static class Ox
{
	public enum OxTypes
	{
		OX_INT = 1, OX_DOUBLE, OX_MATRIX, OX_STRING, OX_ARRAY, OX_FUNCTION,
		OX_CLASS, OX_VECTOR, OX_INTFUNC, OX_RANGE, OX_FILE, OX_IMPORT,
		OX_LAMBDA, OX_BLOB
	}

	public delegate void NewOxMessage(string s);
	public delegate void NewOxRunMessage(string s);

	// a cell: type, flags, int value or rows or length, columns, then
	// a double or the pointer to what the value owns
	private const int CELL = 24, FLAGS = 4, N1 = 8, N2 = 12, DATA = 16;
	private const int OX_NULL = 0x0100;

	private static NewOxMessage s_fnMessage;
	private static NewOxRunMessage s_fnRunMessage;
	private static string s_sProgram;

	public static IntPtr OxStoreCreate(int c)
	{
		IntPtr pv = Marshal.AllocHGlobal(Math.Max(c, 1) * CELL);
		for (int i = 0; i < c * CELL; i += 8)
			Marshal.WriteInt64(pv, i, 0);
		return pv;
	}

	public static void OxStoreDelete(IntPtr pv, int c)
	{
		for (int i = 0; i < c; i++)
			Clear(pv + i * CELL);
		Marshal.FreeHGlobal(pv);
	}

	// frees what the value owns and leaves it without type
	private static void Clear(IntPtr pv)
	{
		IntPtr p = Marshal.ReadIntPtr(pv, DATA);
		int t = OxValType(pv);
		if (t == (int)OxTypes.OX_ARRAY)
			OxStoreDelete(p, Marshal.ReadInt32(pv, N1));
		else if (t == (int)OxTypes.OX_STRING || t == (int)OxTypes.OX_MATRIX)
			Marshal.FreeHGlobal(p);
		for (int i = 0; i < CELL; i += 8)
			Marshal.WriteInt64(pv, i, 0);
	}

	private static void Set(IntPtr pv, OxTypes t, int n1, int n2)
	{
		Clear(pv);
		Marshal.WriteInt32(pv, (int)t);
		Marshal.WriteInt32(pv, N1, n1);
		Marshal.WriteInt32(pv, N2, n2);
	}

	public static int OxValType(IntPtr pv)
	{
		return Marshal.ReadInt32(pv);
	}

	public static int OxValHasType(IntPtr pv, int t)
	{
		return OxValType(pv) == t ? 1 : 0;
	}

	public static int OxValHasFlag(IntPtr pv, int f)
	{
		return (Marshal.ReadInt32(pv, FLAGS) & f) != 0 ? 1 : 0;
	}

	public static void OxValSetNull(IntPtr pv)
	{
		Clear(pv);
		Marshal.WriteInt32(pv, FLAGS, OX_NULL);
	}

	public static void OxValSetInt(IntPtr pv, int i)
	{
		Set(pv, OxTypes.OX_INT, i, 0);
	}

	public static void OxValGetInt(IntPtr pv, ref int i)
	{
		i = Marshal.ReadInt32(pv, N1);
	}

	public static void OxValSetDouble(IntPtr pv, double d)
	{
		Set(pv, OxTypes.OX_DOUBLE, 0, 0);
		Marshal.WriteInt64(pv, DATA, BitConverter.DoubleToInt64Bits(d));
	}

	public static void OxValGetDouble(IntPtr pv, ref double d)
	{
		d = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(pv, DATA));
	}

	public static void OxValSetString(IntPtr pv, string s)
	{
		Set(pv, OxTypes.OX_STRING, s.Length, 0);
		Marshal.WriteIntPtr(pv, DATA, Marshal.StringToHGlobalAnsi(s));
	}

	public static IntPtr OxValGetString(IntPtr pv)
	{
		return Marshal.ReadIntPtr(pv, DATA);
	}

	public static void OxValSetMatZero(IntPtr pv, int r, int c)
	{
		OxValSetVecr(pv, new double[r * c], r, c);
	}

	// ad holds the matrix row by row
	public static void OxValSetVecr(IntPtr pv, double[] ad, int r, int c)
	{
		Set(pv, OxTypes.OX_MATRIX, r, c);
		IntPtr p = Marshal.AllocHGlobal(Math.Max(r * c, 1) * 8);
		Marshal.Copy(ad, 0, p, r * c);
		Marshal.WriteIntPtr(pv, DATA, p);
	}

	public static int OxValGetMatr(IntPtr pv)
	{
		return Marshal.ReadInt32(pv, N1);
	}

	public static int OxValGetMatc(IntPtr pv)
	{
		return Marshal.ReadInt32(pv, N2);
	}

	public static void OxValGetVecr(IntPtr pv, double[] ad)
	{
		Marshal.Copy(Marshal.ReadIntPtr(pv, DATA), ad, 0,
			OxValGetMatr(pv) * OxValGetMatc(pv));
	}

	// an array of c elements, each Ox int 0
	public static void OxLibValArrayCalloc(IntPtr pv, int c)
	{
		IntPtr p = OxStoreCreate(c);
		for (int i = 0; i < c; i++)
			OxValSetInt(p + i * CELL, 0);
		Set(pv, OxTypes.OX_ARRAY, c, 0);
		Marshal.WriteIntPtr(pv, DATA, p);
	}

	public static int OxValGetArrayLen(IntPtr pv)
	{
		return Marshal.ReadInt32(pv, N1);
	}

	public static IntPtr OxValGetArrayVal(IntPtr pv, int i)
	{
		return Marshal.ReadIntPtr(pv, DATA) + i * CELL;
	}

	public static int FIsNaN(double d)
	{
		return double.IsNaN(d) ? 1 : 0;
	}

	public static void SetNaN(ref double d)
	{
		d = double.NaN;
	}

	public static void SetInf(ref double d)
	{
		d = double.PositiveInfinity;
	}

	public static void OxMainInit()
	{
		s_sProgram = null;
	}

	public static void OxMainExit()
	{
		s_sProgram = null;
	}

	public static void SetOxMessage(NewOxMessage fn)
	{
		s_fnMessage = fn;
	}

	public static void SetOxRunMessage(NewOxRunMessage fn)
	{
		s_fnRunMessage = fn;
	}

	// -r- "file": loads the Ox program file, ".ox" added where needed
	public static int OxMainCmd(string sCmd)
	{
		int i = sCmd.IndexOf('"');
		string sName = sCmd.Substring(i + 1, sCmd.LastIndexOf('"') - i - 1);
		string sFile = sName.Replace('\\', '/');
		if (!File.Exists(sFile))
			sFile += ".ox";
		if (!File.Exists(sFile))
		{
			s_fnMessage("cannot open " + sName);
			return 0;
		}
		s_sProgram = File.ReadAllText(sFile);
		return 2;
	}

	// calls the function named in pvFunc with cArg values from pv
	public static int FOxCallBack(IntPtr pvFunc, IntPtr rtn, IntPtr pv, int cArg)
	{
		string sFunc = Marshal.PtrToStringAnsi(OxValGetString(pvFunc));
		Match m = Regex.Match(s_sProgram ?? "", @"^[ \t]*" +
			Regex.Escape(sFunc) + @"[ \t]*\(([^)]*)\)\s*\{", RegexOptions.Multiline);
		if (!m.Success)
		{
			s_fnRunMessage("Runtime error: '" + sFunc + "' undeclared identifier");
			return 0;
		}
		string sParams = m.Groups[1].Value.Trim();
		int cParams = sParams.Length == 0 ? 0 : sParams.Split(',').Length;
		if (!sParams.Contains("...") && cParams != cArg)
		{
			s_fnRunMessage("Runtime error: '" + sFunc + "' takes " + cParams +
				" arguments, called with " + cArg);
			return 0;
		}
		if (cArg == 1)
			Copy(rtn, pv);
		else
		{
			OxLibValArrayCalloc(rtn, cArg);
			for (int i = 0; i < cArg; i++)
				Copy(OxValGetArrayVal(rtn, i), pv + i * CELL);
		}
		return 1;
	}

	private static void Copy(IntPtr pvTo, IntPtr pv)
	{
		switch ((OxTypes)OxValType(pv))
		{
		case OxTypes.OX_STRING:
			OxValSetString(pvTo, Marshal.PtrToStringAnsi(OxValGetString(pv)));
			break;
		case OxTypes.OX_MATRIX:
			double[] ad = new double[OxValGetMatr(pv) * OxValGetMatc(pv)];
			OxValGetVecr(pv, ad);
			OxValSetVecr(pvTo, ad, OxValGetMatr(pv), OxValGetMatc(pv));
			break;
		case OxTypes.OX_ARRAY:
			OxLibValArrayCalloc(pvTo, OxValGetArrayLen(pv));
			for (int i = 0; i < OxValGetArrayLen(pv); i++)
				Copy(OxValGetArrayVal(pvTo, i), OxValGetArrayVal(pv, i));
			break;
		default:	// int, double, null: the cell owns nothing
			Clear(pvTo);
			for (int i = 0; i < CELL; i += 8)
				Marshal.WriteInt64(pvTo, i, Marshal.ReadInt64(pv, i));
			break;
		}
	}
}
