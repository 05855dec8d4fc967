/*
 * Tests the add-in's two worksheet functions by calling them directly, with the static constructor
 * playing Excel once for the whole class. That constructor creates a unique temp folder and writes
 * Test.ox (Echo, Pair) at its root and Other.ox beside the xll path. It then sets XllPath and
 * opens the add-in. Error paths that show a message box are checked through a Windows Forms timer
 * that closes the first open form.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ExcelDna.Integration;
using Xunit;
using E = Excel2Ox.Excel2Ox;

// one class: Excel2Ox.Init runs once a process
public class Excel2OxTests
{
	private static readonly string s_sDir;
	private static readonly object[,] s_axMissing = { { ExcelMissing.Value } };

	// plays Excel: the .xll as built in a folder named with a dot and a hyphen,
	// its default program Test.ox beside src
	static Excel2OxTests()
	{
		s_sDir = Path.Combine(Path.GetTempPath(), "ox.test-" + Guid.NewGuid().ToString("N"));
		string sBin = Path.Combine(s_sDir, "Ox_UDF/Excel2Ox/bin/Debug");
		Directory.CreateDirectory(sBin);
		File.WriteAllText(Path.Combine(s_sDir, "Test.ox"),
			"Echo(x)\n{\n\treturn x;\n}\nPair(a, b)\n{\n\treturn {a, b};\n}\n");
		File.WriteAllText(Path.Combine(sBin, "Other.ox"), "Same(x)\n{\n\treturn x;\n}\n");
		ExcelDnaUtil.XllPath = Path.Combine(sBin, "Test-AddIn.xll");
		new Excel2Ox.MyAddIn().AutoOpen();
	}

	private static object[,] Cells(params object[] ax)
	{
		object[,] axCells = new object[1, ax.Length];
		for (int i = 0; i < ax.Length; i++)
			axCells[0, i] = ax[i];
		return axCells;
	}

	/// <summary>
	/// The 14 unused ranges each get a single missing cell, as for absent arguments.
	/// </summary>
	private static object OxFuncc(string sFunc, int cArgs, object[,] arg1, object[,] arg2)
	{
		object[,] m = s_axMissing;
		return E.OxFuncc(sFunc, cArgs, arg1, arg2, m, m, m, m, m, m, m, m, m, m, m, m, m, m);
	}

	// true when a message box was shown, which it then closes
	private static bool BoxShown(Func<object> fn, string sResult)
	{
		bool bShown = false;
		// A Windows Forms timer ticks on the thread's message loop, which a modal message box
		// keeps running, so the tick can close the box every 100 ms.
		using (Timer timer = new Timer { Interval = 100 })
		{
			timer.Tick += (s, e) =>
			{
				if (Application.OpenForms.Count > 0)
				{
					bShown = true;
					Application.OpenForms[0].Close();
				}
			};
			timer.Start();
			// The call runs while the timer is live, and its string result must begin with
			// sResult.
			Assert.StartsWith(sResult, (string)fn());
		}
		return bShown;
	}

	[Fact]
	public void Loading_FindsDefaultProgramByAddInName()
	{
		Assert.Equal(2.5, E.OxFunc1("Echo", Cells(2.5)));
	}

	[Fact]
	public void OxFunc1_PassesValueAndRange()
	{
		TextWriter stdout = Console.Out;
		object[,] ax = { { 1.0, 2.0 }, { 3.0, 4.0 } };
		Assert.Equal(ax, E.OxFunc1("Echo", ax));
		// The call must leave Console.Out as it was.
		Assert.Same(stdout, Console.Out);
		// Same is declared only in Other.ox, beside the xll.
		Assert.Equal("abc", E.OxFunc1("Other?Same", Cells("abc")));
	}

	[Fact]
	public void OxFuncc_PassesArgumentsAndChecksCount()
	{
		Assert.Equal(new object[,] { { 1.0 }, { "x" } },
			OxFuncc("Pair", 2, Cells(1.0), Cells("x")));
		// With a count of 3, the third argument is a missing cell, and the expected result is an
		// error string.
		Assert.Equal("#Ox error: arguments missing",
			OxFuncc("Pair", 3, Cells(1.0), Cells("x")));
	}

	[Fact]
	public void Conversions()
	{
		object[,] ax = { { 1.0, "a" }, { ExcelEmpty.Value, true } };
		// The empty cell and true are expected back as 0 and 1.
		Assert.Equal(new object[,] { { 1.0, "a" }, { 0, 1 } }, E.OxFunc1("Echo", ax));
		// The string ".NaN" is expected back as #N/A.
		Assert.Equal(ExcelError.ExcelErrorNA, E.OxFunc1("Echo", Cells(".NaN")));
		Assert.Equal("<>", E.OxFunc1("Echo", Cells("<>")));
		Assert.Equal("{}", E.OxFunc1("Echo", Cells("{}")));
	}

	[Fact]
	public void EmptyNameAndFunctionWizard()
	{
		Assert.Equal("#Ox error: Ox function name missing", E.OxFunc1("", s_axMissing));
		// InFunctionWizard is shared static state, so finally resets it for the other tests.
		ExcelDnaUtil.InFunctionWizard = true;
		try
		{
			Assert.Equal("#Ox ready", OxFuncc("Pair", 2, Cells(1.0), Cells(2.0)));
		}
		finally
		{
			ExcelDnaUtil.InFunctionWizard = false;
		}
	}

	[Fact]
	public void Errors_ShowMessageBox()
	{
		// No file named Nothing exists, so starting that program is expected to fail.
		Assert.True(BoxShown(() => E.OxFunc1("Nothing?Echo", s_axMissing),
			"#OxError: Failed to start: "));
		Assert.True(BoxShown(() => E.OxFunc1("Undeclared", Cells(1.0)),
			"#OxError: Failed call to: Undeclared"));
	}
}
