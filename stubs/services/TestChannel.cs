// Stand-in gated BrarariaTest channel (https://dl.updates.example/updates/solacetest/): served
// only with a Bearer token, signed with the development key as the test-channel key.
namespace Brararia.Stubs;

public static class TestChannel
{
    public const string Base = "https://dl.updates.example/updates/solacetest/";
    public const string ClientId = "YOUR_TEST_CHANNEL_CLIENT_ID";
}
