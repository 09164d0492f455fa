/*
 * Wraps an MSAL public client application to get access tokens, and exposes each outcome through
 * simple getters that return strings, integers and raw character arrays. The first instance builds
 * one process-wide client application, and later instances reuse it and ignore their own
 * arguments. AcquireToken looks for a cached account that matches the identifier and tries a
 * silent request first, then falls back to an interactive one. It records the result or the error
 * in instance fields that the getters read. TokenCacheHelper persists the token cache in a file
 * encrypted with DPAPI for the current user, using a static path and lock.
 */
using Microsoft.Identity.Client;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MIPAuth
{
    public class MIPAuthContext
    {
        private static string Tenant = "common";
        private static string Instance = "https://login.microsoftonline.com/";
        /// <summary>
        /// Static, so every MIPAuthContext instance shares one client application and one token
        /// cache.
        /// </summary>
        private static IPublicClientApplication _clientApp;

        private static string AZURE_CLIENT_ID;
        private static string AZURE_CLIENT_URI;

        /// <summary>
        /// Set only by a successful AcquireToken, so GetToken, GetUserName, GetUserID and
        /// GetExpireTime need a call that returned true.
        /// </summary>
        AuthenticationResult mResult;
        /// <summary>
        /// Holds -1 while a call runs, 0 on success, -4 when the silent attempt fails without
        /// needing UI, and otherwise the exception's HResult.
        /// </summary>
        int mErrorCode;
        string mStackTrace;
        string mErrorMessage;

        private static void CreateApplication()
        {
            PublicClientApplicationBuilder builder = PublicClientApplicationBuilder.Create(AZURE_CLIENT_ID);
            builder.WithAuthority(Instance + Tenant, true);
            // A null redirect URI, or one of one character or fewer, falls back to the default
            // redirect URI.
            if (AZURE_CLIENT_URI != null && AZURE_CLIENT_URI.Length > 1)
            {
                builder.WithRedirectUri(AZURE_CLIENT_URI);
            }
            else
            {
                builder.WithDefaultRedirectUri();
            }
            _clientApp = builder.Build();

            // The hooks must be in place before the first cache access, so the file is read into
            // memory.
            _clientApp.UserTokenCache.SetBeforeAccess(TokenCacheHelper.BeforeAccessNotification);
            _clientApp.UserTokenCache.SetAfterAccess(TokenCacheHelper.AfterAccessNotification);
            //Try to get accounts from cache file
            var accounts = _clientApp.GetAccountsAsync();
            // Blocks until the accounts load, so the file has been read before the before-access
            // hook is removed. The after-access hook stays, so later changes are still written to
            // disk.
            accounts.Wait();
            //Dispose of delegates which access the filesystem
            _clientApp.UserTokenCache.SetBeforeAccess(null);
        }

        public MIPAuthContext(String applicationID, String redirectUrl, String tokenCacheFile)
        {
            // Only the first construction stores the ID, redirect URI and cache path.
            if (_clientApp == null)
            {
                AZURE_CLIENT_ID = applicationID;
                AZURE_CLIENT_URI = redirectUrl;
                // Must be set before CreateApplication, because the cache callbacks read it during
                // the initial load.
                TokenCacheHelper.CacheFilePath = tokenCacheFile;
                CreateApplication();
            }
        }

        public bool AcquireToken(string authority, string resource, string accountIdentifier)
        {
            mErrorCode = -1;
            mErrorMessage = "";
            mStackTrace = "";
            mResult = null;

            // A resource "R" becomes the scope "R/.default", which asks for the permissions
            // configured for the app on that resource.
            string[] scopes = new string[] { resource + "/.default" };
            Task<AuthenticationResult> task;

            IAccount account = null;
            var accounts = _clientApp.GetAccountsAsync().Result;
            foreach (var acct in accounts)
            {
                // The first account whose home account ID or username equals the identifier wins.
                // The comparison is case-sensitive, and a null identifier matches nothing.
                if ((accountIdentifier != null) && acct.HomeAccountId.Identifier.Equals(accountIdentifier))
                {
                    account = acct;
                    break;
                }
                if ((accountIdentifier != null) && acct.Username.Equals(accountIdentifier))
                {
                    account = acct;
                    break;
                }
            }
            //Fast method to acquire token if in cache
            try
            {
                if (account != null)
                {
                    // Silent acquisition is tried only when a cached account matched.
                    task = _clientApp.AcquireTokenSilent(scopes, account).ExecuteAsync();
                    mResult = task.GetAwaiter().GetResult();
                }
            }
            catch (MsalUiRequiredException)
            {
                //No-op
            }
            catch (Exception e)
            {
                // MsalUiRequiredException falls through to the interactive path, but any other
                // failure here ends the call.
                mErrorCode = -4;
                mErrorMessage = String.Format("Error Acquiring Token 1:{0}{1}", Environment.NewLine, e.ToString());
                mStackTrace = e.StackTrace;
                return false;
            }

            // Non-null only when the silent attempt succeeded.
            if (mResult != null)
            {
                mErrorCode = 0;
                return true;
            }
            //Slower method to acquire a token interactively via an auth loop
            try
            {
                if (account != null)
                {
                    task = _clientApp.AcquireTokenInteractive(scopes)
                        .WithAccount(account)
                        .ExecuteAsync();
                    mResult = task.GetAwaiter().GetResult();
                }
                else if (!String.IsNullOrEmpty(accountIdentifier))
                {
                    // The identifier was given but matched no cached account, so it is passed as a
                    // login hint for the sign-in prompt.
                    task = _clientApp.AcquireTokenInteractive(scopes)
                        .WithLoginHint(accountIdentifier)
                        .ExecuteAsync();
                    mResult = task.GetAwaiter().GetResult();
                }
                else
                {
                    // Get the token without a specific account
                    task = _clientApp.AcquireTokenInteractive(scopes)
                       .ExecuteAsync();
                    mResult = task.GetAwaiter().GetResult();
                }

            }
            catch (MsalException e)
            {
                // Both catch blocks record the same fields from the exception.
                mErrorCode = e.HResult;
                mErrorMessage = e.Message;
                mStackTrace = e.StackTrace;
                return false;
            }
            catch (Exception e)
            {
                mErrorCode = e.HResult;
                mErrorMessage = e.Message;
                mStackTrace = e.StackTrace;
                return false;
            }
            mErrorCode = 0;
            return true;
        }

        public int GetErrorCode()
        {
            return mErrorCode;
        }

        public string GetErrorMessage()
        {
            return mErrorMessage;
        }

        public string GetErrorStackTrace()
        {
            return mStackTrace;
        }

        public string GetToken()
        {
            return mResult.AccessToken;
        }

        public string GetUserName()
        {
            return mResult.Account.Username;
        }

        public string GetUserID()
        {
            return mResult.Account.HomeAccountId.Identifier;
        }

        public Int64 GetExpireTime()
        {
            // Returned as seconds since the Unix epoch.
            return mResult.ExpiresOn.ToUnixTimeSeconds();
        }

        //Helper utility to copy a string into a C-style 16-bit character array for use in COM API calls
        unsafe public int StringToArr(String str, ushort* arr)
        {
            // If the arr is null, this is a request to obtain the size
            if (arr == null)
            {
                // Returns the length in UTF-16 code units so the caller can allocate, then call
                // again with the buffer.
                return str.Length;
            }

            for (int i = 0; i < str.Length; i++)
            {
                // Copies exactly str.Length units and writes no terminating zero, so the buffer
                // must be at least that long. The copy returns 0.
                arr[i] = str[i];
            }

            return 0;
        }
    }

    /// <summary>
    /// Provides the MSAL cache callbacks that load the cache from CacheFilePath and save it there.
    /// FileLock serializes file reads and writes across threads.
    /// </summary>
    static class TokenCacheHelper
    {
        static readonly object FileLock = new object();

        public static string CacheFilePath { get; set; } = null;

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // A null or empty path turns off persistence, and the in-memory cache is left as it
            // is.
            if (CacheFilePath == null || CacheFilePath.Length == 0)
            {
                return;
            }
            lock (FileLock)
            {
                // A missing file deserializes null, which starts an empty cache.
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                        ? System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath),
                                                                   null,
                                                                   System.Security.Cryptography.DataProtectionScope.CurrentUser)
                        : null);
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (CacheFilePath == null || CacheFilePath.Length == 0)
            {
                return;
            }
            // The file is rewritten only when the cache changed during the access.
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changes in the persistent store
                    byte[] data = System.Security.Cryptography.ProtectedData.Protect(args.TokenCache.SerializeMsalV3(),
                                              null,
                                              System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    // Replaces the whole file with the newly encrypted cache.
                    File.WriteAllBytes(CacheFilePath, data);
                }
            }
        }
    }
}
