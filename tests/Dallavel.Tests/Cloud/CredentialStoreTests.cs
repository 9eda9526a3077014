/*
 * Builds the same chain of blob stores that CredentialStore.Default builds off Windows. A
 * file-backed store under the current prefix wraps a legacy-prefix store kept in the same folder,
 * and the vault on top saves long secrets in parts. The test checks that a long secret with
 * non-ASCII characters round-trips, and that deleting it leaves no files. It then checks that a
 * value written only under the legacy prefix is read, moved out of the legacy store, and can still
 * be read afterwards.
 */
using Dallavel.Cloud;

namespace Dallavel.Tests.Cloud;

public class CredentialStoreTests
{
    // The chain CredentialStore.Default builds off Windows, kept in a temporary folder.
    [Fact]
    public void LongKeyRoundTripsAndLegacyKeyMovesOver()
    {
        var folder = Path.Combine(Path.GetTempPath(), "veldalio-cred-" + Guid.NewGuid().ToString("N"));
        var legacy = new FileCredentialBlobs(folder, CredentialStore.LegacyTargetPrefix);
        var store = new CredentialVault(new RenamedCredentialBlobs(
            new FileCredentialBlobs(folder, CredentialStore.TargetPrefix), legacy));
        try
        {
            var secret = new string('k', 3000) + "密钥";   // over one blob, so it is saved in parts
            store.Set("aiAPIKey::阿里云百炼 (Qwen)", secret);
            Assert.Equal(secret, store.Get("aiAPIKey::阿里云百炼 (Qwen)"));
            store.Delete("aiAPIKey::阿里云百炼 (Qwen)");
            Assert.Equal("", store.Get("aiAPIKey::阿里云百炼 (Qwen)"));
            // Every part file must go on delete, so an empty folder shows that no part of the long
            // secret was left behind.
            Assert.Empty(Directory.GetFiles(folder));

            legacy.Write("awsAccessKey", System.Text.Encoding.Unicode.GetBytes("AKIDOLD"));
            Assert.Equal("AKIDOLD", store.Get("awsAccessKey"));
            // The first Get moved the value out of the legacy store, and the next Get finds it
            // under the new prefix.
            Assert.Null(legacy.Read("awsAccessKey"));
            Assert.Equal("AKIDOLD", store.Get("awsAccessKey"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
