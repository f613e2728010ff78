// Stand-in for the code's hidden-string table LocalizedStrings (004), which the first commit does
// not hold. It decodes nothing: qUAtulUkV3(n) returns the same neutral placeholder for n as the
// StubList stand-in does for 002 (one rule for both), and XIqtkZDKsu(n) reads every hidden flag
// as not set.
internal static class LocalizedStrings
{
    internal static string qUAtulUkV3(int n)
    {
        return StubList.SelectVector(n);
    }

    internal static bool XIqtkZDKsu(int n)
    {
        return false;
    }
}
