/*
 * Runs the add-in from the command line the way Excel would. It sets the host's xll path from
 * args[0] and opens the add-in, then turns the remaining arguments into cell ranges and calls
 * OxFunc1 or OxFuncc. It prints the result: a 2D range row by row with tab-separated cells, and
 * any other value on one line.
 */
using System;
using System.Globalization;
using System.IO;
using ExcelDna.Integration;

namespace Excel2Ox
{
	// plays Excel for the add-in:
	// Excel2OxExample.exe xll OxFunc1|OxFuncc function [count] [cell ...]
	internal class Program
	{
		private static void Main(string[] args)
		{
			ExcelDnaUtil.XllPath = Path.GetFullPath(args[0]);
			// XllPath must be set before AutoOpen, since the host's xlGetName answer is read from
			// it.
			new MyAddIn().AutoOpen();

			object result;
			if (args[1] == "OxFuncc")
			{
				object[][,] a = new object[16][,];
				// Arguments from index 4 fill the 16 ranges. For example, "x OxFuncc Pair 2 1 a"
				// gives a[0] {{1.0}}, a[1] {{"a"}}, and a[2] to a[15] each a single missing cell.
				for (int i = 0; i < 16; i++)
					a[i] = Cells(args, i + 4);
				// int.Parse throws if the count argument is not a whole number.
				result = Excel2Ox.OxFuncc(args[2], int.Parse(args[3]), a[0], a[1],
					a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11],
					a[12], a[13], a[14], a[15]);
			}
			else
				result = Excel2Ox.OxFunc1(args[2], Cells(args, 3));

			object[,] ax = result as object[,];
			if (ax == null)
				Console.WriteLine(result);
			else
			{
				for (int i = 0; i < ax.GetLength(0); i++)
				{
					string[] asRow = new string[ax.GetLength(1)];
					for (int j = 0; j < asRow.Length; j++)
						asRow[j] = Convert.ToString(ax[i, j]);
					Console.WriteLine(string.Join("\t", asRow));
				}
			}
		}

		// a range such as 1,2;3,4: rows split by ';', cells by ','
		private static object[,] Cells(string[] args, int iArg)
		{
			if (iArg >= args.Length)
				return new object[,] { { ExcelMissing.Value } };
			string[] asRows = args[iArg].Split(';');
			int iCols = 0;
			foreach (string sRow in asRows)
				iCols = Math.Max(iCols, sRow.Split(',').Length);
			object[,] ax = new object[asRows.Length, iCols];
			for (int i = 0; i < asRows.Length; i++)
			{
				string[] asCells = asRows[i].Split(',');
				for (int j = 0; j < iCols; j++)
					ax[i, j] = Cell(j < asCells.Length ? asCells[j] : "");
			}
			return ax;
		}

		private static object Cell(string s)
		{
			double d;
			if (s.Length == 0)
				return ExcelEmpty.Value;
			// Only exact uppercase TRUE and FALSE become booleans; "true" fails the number parse
			// and stays a string.
			if (s == "TRUE" || s == "FALSE")
				return s == "TRUE";
			// Invariant culture makes "2.5" parse with a dot decimal on any machine.
			if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return d;
			return s;
		}
	}
}
