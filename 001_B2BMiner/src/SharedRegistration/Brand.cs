namespace SharedRegistration;
/// <summary>The product identity the shared registration code works for; each program configures it at start.</summary>
public static partial class Brand {
    public static string Product { get; private set; } = "";
    public static string WindowTitle { get; private set; } = "";
    public static string Version { get; private set; } = "0.0.0";
    public static string Website { get; } = "https://qualanix.com/";
    public static Func<Exception, string> DescribeError { get; set; } = e => e.Message;
    public static bool UseSystemProxy { get; set; } = true;
    public static void Configure(string product, string windowTitle, string version) { Product = product; WindowTitle = windowTitle; Version = version; }
}
