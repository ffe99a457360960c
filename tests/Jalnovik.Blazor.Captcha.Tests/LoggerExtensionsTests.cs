/*
 * Calls each logging extension method inside an operation scope and compares what a recording
 * logger saw. The comparison covers level, event id, formatted message and exception for each
 * entry, and the scope's text.
 */
using Jalnovik.ComponentModel.Blazor.Logging;
using Microsoft.Extensions.Logging;

namespace Jalnovik.Blazor.Captcha.Tests;

public class LoggerExtensionsTests
{
	[Fact]
	public void EachLevelLogsWithItsEventIdAndTheOperationScope()
	{
		// A Debug minimum filters out the LogTrace call, so five entries are expected.
		var logger = new RecordingLogger { MinimumLevel = LogLevel.Debug };
		var error = new InvalidOperationException("boom");
		var operationId = Guid.NewGuid();

		using (logger.BeginOperationScope("Render", operationId))
		{
			logger.LogTrace("trace");
			logger.LogDebug("debug", error);
			logger.LogInfo("info");
			logger.LogWarning("warning");
			logger.LogError(error, "error");
			logger.LogCritical(error);
		}

		// Event ids go up by 10000 a level, from Debug at 20000 to Critical at 60000. LogCritical
		// with only an exception logs an empty message.
		Assert.Equal(
			[
				(LogLevel.Debug, 20000, "debug", error),
				(LogLevel.Information, 30000, "info", null),
				(LogLevel.Warning, 40000, "warning", null),
				(LogLevel.Error, 50000, "error", error),
				(LogLevel.Critical, 60000, "", error),
			],
			logger.Entries);
		Assert.Equal($"OperationName: Render, OperationId: {operationId}", logger.Scope);
	}

	private sealed class RecordingLogger : ILogger
	{
		public LogLevel MinimumLevel { get; init; }

		public List<(LogLevel, int, string, Exception?)> Entries { get; } = [];

		public string? Scope { get; private set; }

		public IDisposable? BeginScope<TState>(TState state) where TState : notnull
		{
			// Keeps the scope state's text. Returning null is fine, because the using block skips
			// disposing null.
			this.Scope = state.ToString();
			return null;
		}

		public bool IsEnabled(LogLevel logLevel) => logLevel >= this.MinimumLevel;

		/// <summary>
		/// Runs the given formatter so that the message text itself is what gets compared.
		/// </summary>
		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
			this.Entries.Add((logLevel, eventId.Id, formatter(state, exception), exception));
	}
}
