#include <oxstd.oxh>

// the default Ox program of the add-in Excel2Ox-AddIn.xll

// answers its argument: a range comes back as it went
Echo(x)
{
	return x;
}

// answers both arguments as an array
Pair(a, b)
{
	return {a, b};
}
