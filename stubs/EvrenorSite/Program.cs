// Stand-in for the Evrenor store site https://{affiliate}.evrenorgroup.ru, on 127.0.0.1.
// Arguments: a stock file and an order file (plain lines 'offerId;number'), an http port and an https port (0: any free one).
// The https port has a self-signed certificate made at start. A placed order is written to '{order file}.placed':
// the comment on the first line, then the lines 'offerId;number'.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

if (args.Length != 4)
{
    Console.WriteLine("Параметры: <файл остатков> <файл заказа> <порт http> <порт https>");
    return 1;
}

string stockFile = args[0];
string orderFile = args[1];
List<(string OfferId, string Count)> cart = new();

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, int.Parse(args[2]));
    kestrel.Listen(IPAddress.Loopback, int.Parse(args[3]), options => options.UseHttps(CreateCertificate()));
});
WebApplication app = builder.Build();

app.MapGet("/ajax/ost2.php", () => Results.Json(ReadLines(stockFile)
    .Select(x => new[] { x.OfferId, x.Count == "" ? null : x.Count })));

app.MapGet("/", () => Page("<h1>Эвренор</h1><a href=\"/cart\">Корзина</a>"));

app.MapGet("/cart", () =>
{
    string rows;
    lock (cart)
    {
        rows = string.Concat(cart.Select(x => $"<tr class=\"cart-item\"><td><div>Арт. {WebUtility.HtmlEncode(x.OfferId)}</div></td>"
                                              + $"<td><input name=\"quantity\" value=\"{WebUtility.HtmlEncode(x.Count)}\"></td></tr>"));
    }
    return Page("<h1>Корзина</h1>"
                + "<form method=\"post\" action=\"/cart/load\"><button type=\"submit\" class=\"button\">Загрузить заказ из файла</button></form>"
                + $"<table>{rows}</table>"
                + "<form method=\"post\" action=\"/cart/order\"><textarea name=\"comment\"></textarea>"
                + "<label><input type=\"checkbox\" name=\"terms\">Согласен с условиями</label>"
                + "<button type=\"submit\">Оформить заказ</button></form>");
});

app.MapPost("/cart/load", () =>
{
    lock (cart)
    {
        cart.Clear();
        cart.AddRange(ReadLines(orderFile));
    }
    return Results.Redirect("/cart");
});

app.MapPost("/cart/order", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    lock (cart)
    {
        if (form["terms"].Count == 0)
            return Page("Ошибка: необходимо принять условия");
        if (cart.Count == 0)
            return Page("Ошибка: корзина пуста");
        File.WriteAllLines(orderFile + ".placed", [form["comment"].ToString(), .. cart.Select(x => $"{x.OfferId};{x.Count}")]);
        cart.Clear();
    }
    return Page("Заказ успешно оформлен");
});

app.Run();
return 0;

static List<(string OfferId, string Count)> ReadLines(string fileName)
{
    return File.ReadAllLines(fileName)
        .Where(x => x.Trim() != "")
        .Select(x => x.Split(';'))
        .Select(x => (x[0].Trim(), x.Length > 1 ? x[1].Trim() : ""))
        .ToList();
}

static IResult Page(string body)
{
    return Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Эвренор</title></head><body>{body}</body></html>",
        "text/html; charset=utf-8");
}

static X509Certificate2 CreateCertificate()
{
    using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    CertificateRequest request = new("CN=evrenorgroup.ru", key, HashAlgorithmName.SHA256);
    using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
