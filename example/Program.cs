/*
 * Signs in once through MIPAuthContext and prints either the error details or the user and token,
 * returning 1 or 0 as the exit code. The token is copied out the way a native caller would:
 * StringToArr is first called with a null pointer to learn the length, then with a pinned buffer
 * of that size.
 */
using MIPAuth;
using System;

namespace Example
{
    /// <summary>
    /// Does what a native caller does: Example APPLICATION_ID TOKEN_CACHE_FILE RESOURCE [ACCOUNT]
    /// </summary>
    class Program
    {
        static unsafe int Main(string[] args)
        {
            var context = new MIPAuthContext(args[0], "", args[1]);
            // A fourth argument, when given, names the account to use; without it null is passed.
            if (!context.AcquireToken("https://login.microsoftonline.com/common", args[2], args.Length > 3 ? args[3] : null))
            {
                Console.WriteLine("Error code: {0}", context.GetErrorCode());
                Console.WriteLine("Message: {0}", context.GetErrorMessage());
                Console.WriteLine("Stack trace: {0}", context.GetErrorStackTrace());
                return 1;
            }
            Console.WriteLine("User name: {0}", context.GetUserName());
            Console.WriteLine("User id: {0}", context.GetUserID());
            Console.WriteLine("Expires: {0}", context.GetExpireTime());
            string token = context.GetToken();
            ushort[] buffer = new ushort[context.StringToArr(token, null)];
            // The buffer stays pinned only inside this block, so the pointer must not outlive it.
            fixed (ushort* arr = buffer)
            {
                context.StringToArr(token, arr);
            }
            Console.WriteLine("Token: {0}", new string(Array.ConvertAll(buffer, c => (char)c)));
            return 0;
        }
    }
}
