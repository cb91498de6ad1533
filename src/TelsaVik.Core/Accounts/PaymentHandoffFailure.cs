/*
 * Names three ways a payment handoff can fail: unavailable, changed account, or bad response.
 */
namespace TelsaVik.Core.Accounts;

public enum PaymentHandoffFailure { Unavailable, AccountChanged, InvalidResponse }
