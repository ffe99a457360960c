#pragma warning disable CS0436 // Type conflicts with imported type
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace Jalnovik.ComponentModel.Blazor.Logging;

[ExcludeFromCodeCoverage]
public static partial class LoggerExtensions
{
	// Generic text-based logging
	[LoggerMessage(EventId = 10000, Level = LogLevel.Trace, EventName = "GenericTraceLog", SkipEnabledCheck = false, Message = "{message}")]
	public static partial void LogTrace(
		this ILogger logger,
		string message,
		Exception? exception = null);

	[LoggerMessage(EventId = 20000, Level = LogLevel.Debug, EventName = "GenericDebugLog", SkipEnabledCheck = false, Message = "{message}")]
	public static partial void LogDebug(
		this ILogger logger,
		string message,
		Exception? exception = null);

	[LoggerMessage(EventId = 30000, Level = LogLevel.Information, EventName = "GenericInformationLog", SkipEnabledCheck = false, Message = "{message}")]
	public static partial void LogInfo(
		this ILogger logger,
		string message,
		Exception? exception = null);

	[LoggerMessage(EventId = 40000, Level = LogLevel.Warning, EventName = "GenericWarningLog", SkipEnabledCheck = false, Message = "{message}")]
	public static partial void LogWarning(
		this ILogger logger,
		string message,
		Exception? exception = null);

	/// <summary>
	/// Error and critical take the exception first and make the message optional, with an empty
	/// string as the default.
	/// </summary>
	[LoggerMessage(EventId = 50000, Level = LogLevel.Error, EventName = "GenericErrorLog", SkipEnabledCheck = false, Message = "{message}")]
	public static partial void LogError(
		this ILogger logger,
		Exception exception,
		string message = "");

	/// <summary>
	/// SkipEnabledCheck is true here, so the generated body logs without first checking whether
	/// Critical is enabled.
	/// </summary>
	[LoggerMessage(EventId = 60000, Level = LogLevel.Critical, EventName = "GenericCriticalLog", SkipEnabledCheck = true, Message = "{message}")]
	public static partial void LogCritical(
		this ILogger logger,
		Exception exception,
		string message = "");

	// ---- Instance Log Scope for Components -----------------------
	private static readonly Func<ILogger, string, Guid, IDisposable?>
		OperationLogScope = LoggerMessage.DefineScope<string, Guid>(
			"OperationName: {OperationName}, OperationId: {OperationId}");

	/// <summary>
	/// Callers should dispose the returned scope, usually with using; it may be null when the
	/// logger gives no scope.
	/// </summary>
	public static IDisposable? BeginOperationScope(
		this ILogger logger, string operationName, Guid operationId)
	{
		// DefineScope builds the delegate once and it is reused, so each call only fills in the
		// two values.
		return OperationLogScope(logger, operationName, operationId);
	}
}
