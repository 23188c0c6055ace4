// Stand-in for the program's hidden string table. It decodes nothing and holds no text: it gives
// the key material that KeyMaterialLoader reads, made at random once per data folder and kept
// there, and null for every other id.
using System.Security.Cryptography;
using Newtonsoft.Json;

internal static class StringTable
{
    private const string FileName = "keyMaterial.json";
    private const string TextAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    private static Dictionary<int, string> _keyMaterial = new();

    /// <summary>
    /// Loads the data folder's key material, making and keeping it there on first use.
    /// </summary>
    public static void Initialize(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(dataDir);
            var made = new Dictionary<int, string>
            {
                [4540] = RandomNumberGenerator.GetString(TextAlphabet, 24),
                [4188] = RandomNumberGenerator.GetString(TextAlphabet, 8),
                [4503] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                [4183] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
            };
            File.WriteAllText(path, JsonConvert.SerializeObject(made));
        }

        _keyMaterial = JsonConvert.DeserializeObject<Dictionary<int, string>>(File.ReadAllText(path));
    }

    public static string yyl(int id) => _keyMaterial.GetValueOrDefault(id);
}
