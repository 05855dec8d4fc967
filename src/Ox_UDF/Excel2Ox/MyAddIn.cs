/*
 * Runs Excel2Ox.Init when Excel loads the add-in, setting the default Ox file.
 */
using ExcelDna.Integration;

namespace Excel2Ox
{
	public class MyAddIn : IExcelAddIn
	{
        public void AutoOpen()
        {
            Excel2Ox.Init();
        }
        public void AutoClose() { }
	}
}
