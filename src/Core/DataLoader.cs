using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VCC.Core
{
    // Embedded defaults deserialized straight into config classes; a file of the same name in
    // the data directory wins wholesale. Collections replace rather than extend.
    public static class DataLoader
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static T Load<T>(string fileName) where T : class
        {
            var overridePath = Path.Combine(VccLog.DataDir, fileName);
            try
            {
                // An override replaces the whole file. Nothing is merged with the embedded copy.
                if (File.Exists(overridePath))
                {
                    VccLog.Info($"Data: using override {overridePath}");
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(overridePath), Settings);
                }
                return JsonConvert.DeserializeObject<T>(Embedded(fileName), Settings);
            }
            catch (Exception e)
            {
                VccLog.Error($"Data: failed to load {fileName}: {e.Message}");
                // Any failure, including a malformed override, returns null without trying the
                // embedded file, so callers must handle null.
                return null;
            }
        }

        public static string Embedded(string fileName)
        {
            // A file 'data/creatures.json' resolves to the manifest name 'VCC.data.creatures.json'.
            using (var stream = typeof(DataLoader).Assembly.GetManifestResourceStream("VCC.data." + fileName))
            {
                // This throw is caught by Load and reported as a failed load.
                if (stream == null) throw new FileNotFoundException($"embedded resource '{fileName}' not found");
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }
}
