// Stand-in for the program's hidden constants: it decodes nothing and gives back the id it is asked.
internal static class ConstantProvider
{
    public static int yyr(int id) => id;
}
