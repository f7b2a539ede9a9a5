// Stand-in for CmlLib.Core.Auth (package CmlLib.Core): the session a caller signs in for and hands in.
namespace CmlLib.Core.Auth;

public sealed class MSession
{
    public string? Username { get; set; }
    public string? AccessToken { get; set; }
    public string? UUID { get; set; }
}
