/*
 * Tests MIPAuthContext against the cache and endpoints that SignInFixture prepares. The tests
 * cover silent sign-in by user name or by home account id, and refresh of an expired token with
 * the new one written back to the cache file. They also cover the failure paths with their error
 * fields, and the two-call StringToArr copy.
 */
using Xunit;

namespace MIPAuth.Tests
{
    /// <summary>
    /// Joining the SignIn collection makes xUnit build one SignInFixture and pass it to the tests,
    /// so the cache file and the listening process exist before any test runs.
    /// </summary>
    [Collection("SignIn")]
    public class MIPAuthContextTests
    {
        readonly SignInFixture fixture;
        readonly MIPAuthContext context;

        public MIPAuthContextTests(SignInFixture fixture)
        {
            this.fixture = fixture;
            // xUnit makes a new class instance for each fact, so every test gets its own context
            // over the fixture's shared cache file.
            context = new MIPAuthContext(SignInFixture.ClientId, "", fixture.CacheFile);
        }

        bool Acquire(string resource, string account)
        {
            return context.AcquireToken("https://login.microsoftonline.com/common", resource, account);
        }

        [Fact]
        public void SilentByUserNameReturnsTheCachedToken()
        {
            Assert.True(Acquire(SignInFixture.Resource, "alice@contoso.com"));
            Assert.Equal(0, context.GetErrorCode());
            Assert.Equal("alice-cached-token", context.GetToken());
            Assert.Equal("alice@contoso.com", context.GetUserName());
            Assert.Equal("alice-uid." + SignInFixture.Tenant, context.GetUserID());
            Assert.Equal(SignInFixture.Expiry, context.GetExpireTime());
        }

        [Fact]
        public void SilentByHomeAccountIdReturnsTheCachedToken()
        {
            // The home account id is the uid, a dot and the tenant id, the same key the fixture
            // writes into the cache.
            Assert.True(Acquire(SignInFixture.Resource, "alice-uid." + SignInFixture.Tenant));
            Assert.Equal("alice-cached-token", context.GetToken());
        }

        [Fact]
        public unsafe void StringToArrGivesTheLengthThenTheUtf16Units()
        {
            var buffer = new ushort[5];
            // A null pointer asks only for the length: five UTF-16 units, because ö and € each fit
            // in one unit. The second call writes them and returns 0.
            Assert.Equal(5, context.StringToArr("tök€n", null));
            fixed (ushort* arr = buffer)
            {
                Assert.Equal(0, context.StringToArr("tök€n", arr));
            }
            Assert.Equal(new ushort[] { 't', 'ö', 'k', '€', 'n' }, buffer);
        }

        [Fact]
        public void UnknownOrNoAccountEndsInTheInteractiveError()
        {
            // An account missing from the cache and a null account are both expected to end in the
            // same error state, with every error field filled.
            foreach (string account in new[] { "nobody@contoso.com", null })
            {
                Assert.False(Acquire(SignInFixture.Resource, account));
                Assert.NotEqual(0, context.GetErrorCode());
                Assert.NotEmpty(context.GetErrorMessage());
                Assert.NotEmpty(context.GetErrorStackTrace());
            }
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndWrittenBack()
        {
            // This account's cached token expired an hour ago (Expiry minus 7200 s), so success
            // means the refresh token was exchanged. The new token must differ from the cached one
            // and must appear in the decrypted cache file.
            Assert.True(Acquire(SignInFixture.Resource, "bob@contoso.com"));
            Assert.NotEqual("bob-expired-token", context.GetToken());
            Assert.Contains(context.GetToken(), fixture.ReadCache());
        }

        [Fact]
        public void RefusedRefreshTokenFallsThroughToTheInteractivePath()
        {
            // This account's refresh token has no grant, so the refresh is refused. The code must
            // differ from the -4 seen with an empty resource, and the message must not be the bare
            // AggregateException text.
            Assert.False(Acquire(SignInFixture.Resource, "carol@contoso.com"));
            Assert.NotEqual(0, context.GetErrorCode());
            Assert.NotEqual(-4, context.GetErrorCode());
            Assert.NotEmpty(context.GetErrorMessage());
            Assert.DoesNotContain(new System.AggregateException().Message, context.GetErrorMessage());
        }

        [Fact]
        public void EmptyResourceFailsSilentlyWithMinusFour()
        {
            // An empty resource must fail with -4 and a message that carries both the numbered
            // prefix and invalid_scope.
            Assert.False(Acquire("", "alice@contoso.com"));
            Assert.Equal(-4, context.GetErrorCode());
            Assert.StartsWith("Error Acquiring Token 1:", context.GetErrorMessage());
            Assert.Contains("invalid_scope", context.GetErrorMessage());
        }
    }
}
