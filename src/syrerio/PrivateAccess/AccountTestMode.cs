namespace syrerio.PrivateAccess;

// A game starts only for a signed-in Horizon account with a verified Minecraft proof.
internal static class AccountTestMode
{
    internal static bool Enabled => true;
    internal static bool CheckMinecraftProof => true;
}
