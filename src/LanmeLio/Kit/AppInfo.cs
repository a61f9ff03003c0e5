namespace LanmeLio.Kit
{
    /// <summary>
    /// Who the app is, set once by Main before anything else runs. The code names the app's
    /// folder for logs, so it never changes between versions.
    /// </summary>
    internal static class AppInfo
    {
        public static string ProductName { get; private set; } = "";
        public static string Code { get; private set; } = "app";
        public static string Version { get; private set; } = "";

        public static void Init(string name, string code, string version)
        {
            ProductName = name ?? "";
            Code = string.IsNullOrEmpty(code) ? "app" : code;
            Version = version ?? "";
        }
    }
}
