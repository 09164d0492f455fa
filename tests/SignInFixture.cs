/*
 * Prepares, once for the SignIn collection, what MIPAuthContext needs: a token cache file for
 * three accounts protected with ProtectedData, and a JSON file of the refresh tokens to be
 * granted. The signin.py script is then started on a free loopback port. After the script accepts
 * connections, the certificate file it was given is imported with cert-sync, and https_proxy
 * points at the script. A first context is then created. ReadCache decrypts the file for
 * assertions, and Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace MIPAuth.Tests
{
    /// <summary>
    /// Writes the token cache an earlier sign-in leaves and starts the sign-in stand-in before the first
    /// MIPAuthContext, which alone reads the cache file and configures the shared client application.
    /// </summary>
    public class SignInFixture : IDisposable
    {
        public const string ClientId = "6b3bd3ff-0e4a-4c2e-9a51-64e1c1b7a1d2";
        public const string Tenant = "72f988bf-86f1-41af-91ab-2d7cd011db47";
        public const string Resource = "https://graph.microsoft.com";
        /// <summary>
        /// Expiry is computed once, an hour from now in Unix seconds; the cache times and the
        /// tests' expected GetExpireTime are all derived from it.
        /// </summary>
        public static readonly long Expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();

        /// <summary>
        /// GetTempFileName creates an empty file, which the constructor then overwrites with the
        /// protected cache.
        /// </summary>
        public readonly string CacheFile = Path.GetTempFileName();
        readonly Process stub;

        public SignInFixture()
        {
            string grantsFile = Path.GetTempFileName(), certFile = Path.GetTempFileName(), environment = "login.microsoftonline.com";
            Dictionary<string, object> accounts = new Dictionary<string, object>(), accessTokens = new Dictionary<string, object>(),
                                       refreshTokens = new Dictionary<string, object>(), grants = new Dictionary<string, object>();
            // user name, uid, cached access token, its expiry, refresh token (the stand-in knows only the first two)
            foreach (var (name, uid, token, expiry, refresh) in new[] {
                ("alice@contoso.com", "alice-uid", "alice-cached-token", Expiry, "alice-refresh"),
                ("bob@contoso.com", "bob-uid", "bob-expired-token", Expiry - 7200, "bob-refresh"),
                ("carol@contoso.com", "carol-uid", "carol-expired-token", Expiry - 7200, "carol-revoked") })
            {
                // Every section is keyed by this home account id, so one account's entries in all
                // three dictionaries share a key.
                string home = uid + "." + Tenant;
                accounts[home] = new { home_account_id = home, environment, realm = Tenant, local_account_id = uid, username = name, authority_type = "MSSTS" };
                // Tokens target Resource with /.default appended, and times are stored as strings
                // of Unix seconds, with cached_at an hour before Expiry.
                accessTokens[home] = new { home_account_id = home, environment, credential_type = "AccessToken", client_id = ClientId, secret = token, realm = Tenant,
                                     target = Resource + "/.default", cached_at = (Expiry - 3600).ToString(), expires_on = expiry.ToString(), extended_expires_on = expiry.ToString() };
                refreshTokens[home] = new { home_account_id = home, environment, credential_type = "RefreshToken", client_id = ClientId, secret = refresh };
                // The third account's refresh token is left out of the grants, which is what the
                // refused-refresh test depends on.
                if (uid != "carol-uid")
                {
                    grants[refresh] = new { username = name, uid, utid = Tenant };
                }
            }
            // The cache is UTF-8 JSON with Account, AccessToken and RefreshToken sections,
            // protected for the current user with no extra entropy. ReadCache undoes exactly these
            // steps.
            File.WriteAllBytes(CacheFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Account = accounts, AccessToken = accessTokens, RefreshToken = refreshTokens })), null, DataProtectionScope.CurrentUser));
            File.WriteAllText(grantsFile, JsonSerializer.Serialize(grants));

            // Binding to port 0 lets the system choose a free port, and the listener is stopped so
            // that the script can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script path is resolved four directories above the test output directory.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/signin.py");
            stub = Process.Start("python3", $"\"{script}\" {port} \"{grantsFile}\" \"{certFile}\"");
            // The loop polls every 100 ms until a connection succeeds. After 300 retries, about 30
            // seconds, the filter no longer catches SocketException, so the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 300)
                {
                    Thread.Sleep(100);
                }
            }
            // cert-sync runs only once the script is up, and it is waited for before the proxy
            // variable and the first context are set.
            Process.Start(new ProcessStartInfo("cert-sync", $"--user \"{certFile}\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + port);
            // The instance is discarded, because only its construction is needed here.
            new MIPAuthContext(ClientId, "", CacheFile);
        }

        public string ReadCache()
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), null, DataProtectionScope.CurrentUser));
        }

        public void Dispose()
        {
            stub.Kill();
        }
    }

    [CollectionDefinition("SignIn")]
    public class SignInCollection : ICollectionFixture<SignInFixture> { }
}
