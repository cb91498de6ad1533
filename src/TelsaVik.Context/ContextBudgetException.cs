namespace TelsaVik.Context;
/// <summary>
/// Error is get-only and set by the constructor to the budget rule that failed.
/// </summary>
public sealed class ContextBudgetException(ContextBudgetError error):Exception($"Context does not fit the budget: {error}."){public ContextBudgetError Error{get;}=error;}
