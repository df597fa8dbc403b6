// Stand-in for the program's hidden string table, which is not decoded here: each id gives a marker that names it.
internal static class CallerVerifier { public static string GetString(int id) { return "#" + id; } }
