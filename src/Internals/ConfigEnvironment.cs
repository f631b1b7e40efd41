/*
 * Reads the access key id and decrypts the access key secret from application configuration, once,
 * and exposes both through one shared instance.
 */
using GarsaNex.Util.Extensions;

namespace GarsaNex.Util.Volcengine.Internals;

internal sealed class ConfigEnvironment
{
    private ConfigEnvironment()
    {
        // The Encrypt setting supplies the AES key used only to decrypt the stored secret.
        var encryptKey = AppSettings.Configuration.GetSection("Encrypt").Value.FromObject();
        var aesHelper = new AesHelper(encryptKey);
        var configSection = AppSettings.Configuration.GetSection("GarsaNex.Util.Volcengine");
        AccessKeyId = configSection.GetSection("AccessKeyId").Value.FromObject();
        AccessKeySecret = aesHelper.Decrypt(configSection.GetSection("AccessKeySecret").Value.FromObject());
    }

    internal string AccessKeyId { get; }
    internal string AccessKeySecret { get; }

    /// <summary>
    /// Built during type initialization, so a missing or undecryptable setting fails on first use
    /// of Instance.
    /// </summary>
    internal static readonly ConfigEnvironment Instance = new();
}
