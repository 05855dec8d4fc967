/*
 * Converts values between ExcelDna and Ox in both directions. Object2OxVal fills an Ox value
 * handle: numbers and bools become Ox ints or doubles, a few literal strings become special Ox
 * values, and a multi-cell range becomes a matrix when every cell is numeric, otherwise an array
 * of row arrays. OxVal2Object reads back, turning NaN into #N/A, matrices into 2D arrays, arrays
 * of arrays into rows, and non-data types into marker strings. The empty-matrix and empty-array
 * markers it returns are the same strings Object2OxVal accepts, so such values can be passed back
 * into Ox.
 */
using System;
using System.Runtime.InteropServices;

namespace Excel2Ox
{
	// conversions between Excel data and Ox
	internal class OxObject
	{
		public static void Object2OxVal(IntPtr Oxobj, object Obj)
		{
			if (Obj is int)
			{
				Ox.OxValSetInt(Oxobj, (int)Obj);
			}
			else if (Obj is double)
			{
				Ox.OxValSetDouble(Oxobj, (double)Obj);
			}
			else if (Obj is bool)	// pass bool as Ox int, 0, 1
			{
				int iBool = (bool)Obj ? 1 : 0;
				Ox.OxValSetInt(Oxobj, iBool);
			}
			else if (Obj is string)
			{
				string sObj = Obj.ToString();
				// These exact strings map to special Ox values; any other string is passed on
				// unchanged.
				if (sObj == "<>")
					Ox.OxValSetMatZero(Oxobj, 0, 0);	// empty matrix
				else if (sObj == "{}")
					Ox.OxLibValArrayCalloc(Oxobj, 0);	// empty array
				else if (sObj == ".NaN")
				{
					double d = 0.0;
					Ox.SetNaN(ref d);
					Ox.OxValSetDouble(Oxobj, d);
				}
				else if (sObj == ".Inf" || sObj == "+.Inf")
				{
					double d = 0.0;
					Ox.SetInf(ref d);
					Ox.OxValSetDouble(Oxobj, d);
				}
				else if (sObj == "-.Inf")
				{
					double d = 0.0;
					Ox.SetInf(ref d);
					Ox.OxValSetDouble(Oxobj, -d);
				}
				else if (sObj == ".Null")
					Ox.OxValSetNull(Oxobj);
				else
					Ox.OxValSetString(Oxobj, sObj);
			}
			else if (Obj is object[,])	{	// Excel range
				object[,] ax = (object[,])Obj;
				int iRows = ax.GetLength(0);
				int iCols = ax.GetLength(1);

				if (iRows == 0)	// empty matrix
				{
					Ox.OxValSetMatZero(Oxobj, 0, 0);
				}
				else if (iRows == 1 && iCols == 1)
				{
					// A single cell is unwrapped, so a 1x1 range reaches Ox as a scalar rather
					// than a 1x1 matrix.
					Object2OxVal(Oxobj, ax[0, 0]);
				}
				else
				{
					// check if double only
					bool bDouble = true;
					// The break leaves only the inner loop; bDouble stays false, so the outcome is
					// the same.
					for (int i = 0; i < iRows; i++)
					{
						for (int j = 0; j < iCols; j++)
						{
							if (!(ax[i, j] is int) && !(ax[i, j] is double))
							{
								bDouble = false;
								break;
							}
						}
					}

					if (bDouble)
					{
						// all doubles, create an Ox matrix
						Ox.OxValSetMatZero(Oxobj, iRows, iCols);
						// Cells are flattened row by row: in a 2x3 range, ax[1,0] goes to ad[3].
						double[] ad = new double[iRows * iCols];
						// transfer doubles
						for (int i = 0, cnt = 0; i < iRows; i++)
						{
							for (int j = 0; j < iCols; j++, cnt++)
								ad[cnt] = (double)ax[i, j];
						}
						Ox.OxValSetVecr(Oxobj, ad, iRows, iCols);
					}
					else
					{
						// create an Ox array
						Ox.OxLibValArrayCalloc(Oxobj, iRows);
						// Each row becomes an inner Ox array of iCols elements.
						for (int i = 0; i < iRows; i++)
						{
							IntPtr Oxrow = Ox.OxValGetArrayVal(Oxobj, i);
							Ox.OxLibValArrayCalloc(Oxrow, iCols);

							for (int j = 0; j < iCols; j++)
							{
								// OxValArrayCalloc sets elements to 0 (Ox int)
								if (!(ax[i, j] is ExcelDna.Integration.ExcelEmpty))
									Object2OxVal(Ox.OxValGetArrayVal(
										Oxrow, j), ax[i, j]);
							}
						}
					}
				}
			}
			else if (Obj is ExcelDna.Integration.ExcelMissing ||
				Obj is ExcelDna.Integration.ExcelError)
			{
				// Missing values and Excel errors both become NaN.
				double d = 0.0;
				Ox.SetNaN(ref d);
				Ox.OxValSetDouble(Oxobj, d);
			}
			else if (Obj is ExcelDna.Integration.ExcelEmpty)
			{
				// A lone empty cell becomes an empty string, while empty cells inside a mixed
				// range keep the array's default value.
				Ox.OxValSetString(Oxobj, "");
			}
		}

		public static object OxVal2Object(IntPtr Oxobj)
		{
			Ox.OxTypes oType = (Ox.OxTypes)Ox.OxValType(Oxobj);

			switch (oType)
			{
			case Ox.OxTypes.OX_INT:
				int iVal = 0;
				Ox.OxValGetInt(Oxobj, ref iVal);
				return iVal;
			case Ox.OxTypes.OX_DOUBLE:
				double x = 0.0;
				Ox.OxValGetDouble(Oxobj, ref x);
				// NaN goes back as #N/A, matching the NaN that Excel errors are converted to.
				if (Ox.FIsNaN(x) != 0)
					return ExcelDna.Integration.ExcelError.ExcelErrorNA;
				return x;
			case Ox.OxTypes.OX_STRING:
				return Marshal.PtrToStringAnsi(Ox.OxValGetString(Oxobj));
			case Ox.OxTypes.OX_MATRIX:
			{
				int iRows = Ox.OxValGetMatr(Oxobj);
				int iCols = Ox.OxValGetMatc(Oxobj);

				if (iRows == 0 || iCols == 0)	// is empty matrix
					return "<>";

				// The matrix is read row by row into the flat buffer and then spread over the rows
				// and columns in the same order.
				double[] ad = new double[iRows * iCols];
				Ox.OxValGetVecr(Oxobj, ad);
				object[,] ax = new object[iRows, iCols];
				for (int i = 0, cnt = 0; i < iRows; i++)
				{
					for (int j = 0; j < iCols; j++, cnt++)
						ax[i, j] = ad[cnt];
				}
				return ax;
			}
			case Ox.OxTypes.OX_ARRAY:
			{
				int cnt = Ox.OxValGetArrayLen(Oxobj);
				if (cnt == 0)
				{
					return "{}";	// excel: cannot pass empty array
				}
				IntPtr Oxel = Ox.OxValGetArrayVal(Oxobj, 0);
				object[,] ar;
				// The first element decides the shape: a non-array first element gives one column
				// of cnt rows; an array gives cnt rows whose width is that first row's length.
				if (Ox.OxValHasType(Oxel, (int)Ox.OxTypes.OX_ARRAY) == 0)
				{
					ar = new object[cnt, 1];
					for (int i = 0; i < cnt; i++)
					{
						Oxel = Ox.OxValGetArrayVal(Oxobj, i);

						// Elements with flag 0x0100 become empty strings; nested arrays in this
						// column layout are left null.
						if (Ox.OxValHasFlag(Oxel, 0x0100) != 0)
							ar[i, 0] = "";
						else if (Ox.OxValHasType(Oxel,
							(int)Ox.OxTypes.OX_ARRAY) == 0)
							ar[i, 0] = OxVal2Object(Oxel);
					}
				}
				else
				{
					int nc = Ox.OxValGetArrayLen(Oxel);
					ar = new object[cnt, nc];
					for (int i = 0; i < cnt; i++)
					{
						Oxel = Ox.OxValGetArrayVal(Oxobj, i);
						// Rows that are not arrays are left as null cells.
						if (Ox.OxValHasType(Oxel,
							(int)Ox.OxTypes.OX_ARRAY) != 0)
						{
							int nci = Ox.OxValGetArrayLen(Oxel);
							// Shorter rows leave trailing cells null and longer rows are cut to
							// nc: {{1,2,3},{4}} gives a 2x3 result with ar[1,1] and ar[1,2] null.
							for (int j = 0; j < nc && j < nci; j++)
							{
								IntPtr Oxeli = Ox.OxValGetArrayVal(Oxel, j);

								if (Ox.OxValHasFlag(Oxeli, 0x0100) != 0)
									ar[i, j] = "";
								else if (Ox.OxValHasType(Oxeli,
									(int)Ox.OxTypes.OX_ARRAY) == 0)
									ar[i, j] = OxVal2Object(Oxeli);
							}
						}
					}
				}
				return ar;
			}
			// Non-data Ox types come back as marker strings, since they have no cell value.
			case Ox.OxTypes.OX_FUNCTION:
			case Ox.OxTypes.OX_INTFUNC:
			case Ox.OxTypes.OX_LAMBDA:
				return "#Function";
			case Ox.OxTypes.OX_CLASS:
				return "#Class";
			case Ox.OxTypes.OX_VECTOR:
				return "#Vector";
			case Ox.OxTypes.OX_RANGE:
				return "#Range";
			case Ox.OxTypes.OX_FILE:
				return "#File";
			case Ox.OxTypes.OX_IMPORT:
				return "#Import";
			case Ox.OxTypes.OX_BLOB:
				return "#Blob";
			default :
				// Any type not listed returns null.
				return null;	// OX_NONE
			}
		}
	}
}
