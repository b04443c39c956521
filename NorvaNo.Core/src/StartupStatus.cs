/*
 * Pairs a status subject with its message text as one value.
 */
namespace NorvaNo.Core;

public readonly record struct StartupStatus(StatusSubject Subject, string Message);
