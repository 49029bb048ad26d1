/*
 * Pairs a submission with a number and optional product-name lookups.
 */
using System.Collections.Generic;

namespace ChestnyZnakCli;

/// <summary>
/// ProductNames stays null unless the caller supplies one.
/// </summary>
public sealed record SuzOrderPart(SuzSubmission Submission, int Number, Dictionary<string, string>? ProductNames = null);
