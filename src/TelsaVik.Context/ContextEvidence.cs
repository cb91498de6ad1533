/*
 * Describes one evidence item: source file, locator, import time and partial flag.
 */
namespace TelsaVik.Context;
public sealed record ContextEvidence(string FileName,string Locator,DateTimeOffset ImportedAt,bool Partial);
