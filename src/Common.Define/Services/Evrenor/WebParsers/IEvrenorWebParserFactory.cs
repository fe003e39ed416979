namespace Common.Define.Services.Evrenor.WebParsers;

public interface IEvrenorWebParserFactory
{
    /// <summary>Opens the affiliate's site in a browser with a kept profile, so that a user can sign in.</summary>
    void OpenBrowserForSetup(string affiliate = "armavir");

    /// <summary>Opens the affiliate's cart with the kept profile and loads the order from a file.</summary>
    IEvrenorWebCart OpenCart(string affiliate = "armavir");
}
