// The host's part: registers the library with Initializer.Add and calls its services.
// Arguments: a working folder, a store URL, a report file (.xlsx).
using Common.Define.Services.Evrenor.EvrenorConnector;
using Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;
using Common.Services.Evrenor.Example;
using Microsoft.Extensions.DependencyInjection;

// Exactly three arguments are required; otherwise the usage line is printed and the exit code is
// 1.
if (args.Length != 3)
{
    Console.WriteLine("Параметры: <рабочая папка> <адрес магазина> <файл отчёта .xlsx>");
    return 1;
}

using ServiceProvider provider = ExampleHost.Build(args[0]);

Console.WriteLine("Остатки:");
// The store address from the second argument is passed to GetStocks, and each item's offer id and
// available amount is printed.
foreach (var item in provider.GetRequiredService<IEvrenorConnector>().GetStocks(args[1]))
{
    Console.WriteLine($"    {item.OfferId}: {item.AvailableAmount}");
}

IEvrenorMinRetailPriceControl control = provider.GetRequiredService<IEvrenorMinRetailPriceControl>();
IEvrenorMinRetailPriceControlReportReader reader = control.CreateReportReader();
// This is subscribed before Read so that messages the reader raises while parsing reach the
// console.
reader.LogMessage += Console.WriteLine;
control.MergeToLocalDatabase(reader.Read(args[2]));

// The range from DateTime.MinValue to DateTime.MaxValue keeps the date bounds from filtering
// anything out, and only the count of loaded records is printed.
Console.WriteLine($"Загружено записей: {control.LoadFromLocalDatabase(DateTime.MinValue, DateTime.MaxValue).Count}");
Console.WriteLine($"Маркетплейсы: {string.Join(", ", control.GetAllMarketplaces())}");
Console.WriteLine($"Продавцы: {string.Join(", ", control.GetAllSellers())}");
return 0;
