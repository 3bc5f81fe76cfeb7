// Stand-in for the obfuscator's hidden-string runtime. It decodes nothing:
// every id yields an empty string.
#pragma warning disable CS8981 // the runtime's class name is lower case
public static class a
{
    public static string bzj(string s, int id) => "";
}
