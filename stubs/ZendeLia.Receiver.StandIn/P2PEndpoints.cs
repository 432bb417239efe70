// Stand-in for the file service: it is not the real service (see Program.cs).
namespace ZendeLia.Receiver.StandIn;

// SKELETON: to be written.
public static class P2PEndpoints
{
    public static void Map(WebApplication app, StandInState state, Func<HttpRequest, string?> signedInUser)
    {
    }
}
