namespace TelsaVik.Core.Accounts;

/// <summary>Raised when the checkout page could not be handed to the browser.</summary>
public sealed class PaymentHandoffException : Exception
{
    /// <summary>
    /// The message is fixed; the cause is carried in Failure and the optional inner exception.
    /// </summary>
    public PaymentHandoffException(PaymentHandoffFailure failure, Exception? inner = null)
        : base("A secure payment handoff could not be opened.", inner)
    {
        Failure = failure;
    }

    public PaymentHandoffFailure Failure { get; }
}
