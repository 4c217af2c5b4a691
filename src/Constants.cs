/*
 * Application-wide string constants: an app identifier, a default server base URL, and two values
 * named for AppData.
 */
namespace SmartGBCollector.App
{
    internal static class Constants
    {
        public const string AppId = "SmartGBCollector";
        public const string DefaultServerBaseUrl = "https://collector-server.example";
        public const string AppDataVendor = "ExampleVendor";
        public const string AppDataName = "SmartGBCollector";
    }
}
