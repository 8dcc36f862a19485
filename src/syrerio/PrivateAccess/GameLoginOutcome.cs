/*
 * The two results a launched game's proof bridge can finish with: verified, or closed before
 * login.
 */
namespace syrerio.PrivateAccess;

internal enum GameLoginOutcome
{
    Verified,
    ClosedBeforeLogin
}
