/// <summary>
/// The table behind the program's hidden strings. Their text is not known and is not restored:
/// every accessor returns the same token, an underscore and the number's decimal digits
/// (328279390 gives "_328279390"), which is distinct per number and a valid XML name.
/// </summary>
internal static class StringTable
{
    public static string Get(int id)
    {
        return "_" + id;
    }

    public static string GetString(int id) { return Get(id); }

    public static string Decode(int id) { return Get(id); }

    public static string DecodeString(int id) { return Get(id); }

    public static string Lookup(int id) { return Get(id); }

    public static string GetUnsigned(uint id) { return Get((int)id); }
}
