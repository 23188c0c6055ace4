/*
 * Stores the data protection key ring as AES-encrypted .dp files in a dataProtectionKeys folder
 * under the configured data directory. StoreElement checks the friendly name, creates the folder
 * and writes the element encrypted by AesXmlProtector. GetAllElements decrypts each top-level .dp
 * file and drops those that fail. Both paths go through AesXmlProtector, so its key and IV must be
 * set before the framework reads or writes keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;


/// <summary>
/// Provides the application keys used for data protection
/// </summary>
internal class FileSystemXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalSettings;
    private readonly ILogger _logger;
    
    public FileSystemXmlRepository(IGlobalAppSettingsSnapshot globalSettings, ILoggerFactory loggerFactory)
    {
        _globalSettings = globalSettings;
        // The logger category is ManicTimeAuthenticationModule, not this class.
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }
    
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        DirectoryInfo dataProtectionDir = GetDataProtectionDir();
        // A missing folder means no keys yet, so an empty collection is returned instead of
        // throwing.
        if (!dataProtectionDir.Exists) return Array.Empty<XElement>();

        // Failed files come back as null from GetXmlFromFile and are filtered out, so one bad file
        // does not stop the others from loading.
        XElement[] files = dataProtectionDir
            .EnumerateFileSystemInfos("*.dp", SearchOption.TopDirectoryOnly)
            .Select(GetXmlFromFile)
            .Where(it => it is not null)
            .Cast<XElement>()
            .ToArray();
        
        return files;
    }

    public void StoreElement(XElement element, string friendlyName)
    {

        if (element == null)
            throw new ArgumentNullException(nameof(element));

        // Only letters, digits, '-' and '_' pass, so the name cannot add path separators or '..'
        // when it becomes the file name; for example 'key-1a' passes and 'a/b' throws.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
        {
            throw new InvalidOperationException(Resources.ManicTime_FriendlyName_is_invalid.FormatWith(friendlyName));
        }

        DirectoryInfo dataProtectionDir = GetDataProtectionDir();
        // Create does nothing if the folder already exists.
        dataProtectionDir.Create();
        string xmlFilename = Path.Combine(dataProtectionDir.FullName, friendlyName + ".dp");
        
        _logger.LogInformation(Resources.ManicTime_Persisting_data_protection_key__0__to_file__1_, 
            friendlyName, xmlFilename);

        byte[] encrypted = AesXmlProtector.EncryptElement(element);
        // WriteAllBytes overwrites an existing file with the same friendly name.
        File.WriteAllBytes(xmlFilename, encrypted);
    }

    /// <summary>
    /// Returns null on any failure. A file whose content does not decrypt, for example after the
    /// AES key changes, is deleted and lost for good; a file that cannot be read now is kept.
    /// </summary>
    private XElement? TryReadEncryptedNode(string filename)
    {
        try
        {
            var encrypted = File.ReadAllBytes(filename);
            return AesXmlProtector.DecryptElement(encrypted);
        }
        catch (Exception e)
        {
            _logger.LogError(e, Resources.ManicTime_Unable_to_decrypt_file__0__with_data_protection_keys__Skipping_file_, filename);
            
            if (e is CryptographicException or XmlException)
                File.Delete(filename);
            
            return null;
        }
    }

    private DirectoryInfo GetDataProtectionDir()
    {
        var manicTimeDataDir = _globalSettings.DataDir();
        return new DirectoryInfo(Path.Combine(manicTimeDataDir, "dataProtectionKeys"));
    }
    
    private XElement? GetXmlFromFile(FileSystemInfo fileSystemInfo)
    {
        return TryReadEncryptedNode(fileSystemInfo.FullName);
    }
}
