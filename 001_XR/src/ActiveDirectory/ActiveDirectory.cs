/*
 * Carries the outcome of a sign-in: a SignInResult value plus the user name and tokens returned
 * with it.
 */
namespace ActiveDirectory
{
    public enum SignInResult
    {
        None,
        SignedIn,
        Failed,
        FailedWithCache,
        FailedWithBadID
    }

    public struct ADSignInResult
    {
        public SignInResult result;
        public string userName;
        public string idToken;
        public string accessToken;
    }
}
