// Stand-in for StubList, the program's hidden-string table, which no file of the project declares.
// It decodes nothing: number n gives the neutral placeholder "S" + n, the same every time.
// LocalizedStrings (004) follows the same rule by calling StubList.SelectVector.
using System.Globalization;

internal static class StubList
{
    internal static string SelectVector(int n)
    {
        return "S" + n.ToString(CultureInfo.InvariantCulture);
    }
}
