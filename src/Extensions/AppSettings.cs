using Microsoft.Extensions.Configuration;

namespace GarsaNex.Util.Extensions;

/// <summary>
/// The app's configuration, read once from appsettings.json in the app's base directory.
/// </summary>
internal static class AppSettings
{
    internal static IConfiguration Configuration { get; } = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json")
        .Build();
}
