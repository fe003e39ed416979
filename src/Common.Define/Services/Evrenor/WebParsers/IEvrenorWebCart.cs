/*
 * Declares a disposable cart that can set a comment, check quantities, submit an order and check
 * success.
 */
namespace Common.Define.Services.Evrenor.WebParsers;

public interface IEvrenorWebCart : IDisposable
{
    void SetComment(string comment);

    void CheckQuantities(KeyValuePair<string, int>[] quantities);

    void SubmitOrder();

    void CheckSuccess();
}
