using TelsaVik.Core.Generation;
namespace TelsaVik.Context;
/// <summary>
/// Error is get-only and never assigned here, so it stays default.
/// </summary>
public sealed class ContextBudgetException:Exception{public ContextBudgetError Error{get;}}
