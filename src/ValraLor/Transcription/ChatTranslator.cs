/*
 * Chat messages are masked before machine translation: code fences, inline code, quote lines and
 * URLs become numbered bracket tokens, and a translation is used only if every token comes back
 * exactly once, after which the tokens are swapped back. ChatTranslator checks text, audience and
 * a per-sender budget in ShouldTranslate, then Start runs the work on the thread pool. There the
 * backend call runs under a four-slot semaphore, and each restored language is handed to the
 * dispatcher. Failures are caught and logged at most once per thirty-second window.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace ValraLor.Transcription;

/// <summary>Deterministic protection/restoration around lexical and paralinguistic text. Room language policy and delivery stay service-owned.</summary>
internal static class ChatTranslationText
{
	public const string PlaceholderOpen = "⟦";
	public const string PlaceholderClose = "⟧";
	private const string CodeSymbols = "{}();=<>[]$|&\\";
	private static readonly Regex ProtectedPattern = new(@"```[\s\S]*?(?:```|\z)|`[^`\r\n]+`|^[ \t]*>[^\r\n]*|\b(?:https?://|www\.)[^\s<>\""]+", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.CultureInvariant);
	private static readonly Regex PlaceholderPattern = new(Regex.Escape(PlaceholderOpen) + @"(\d+)" + Regex.Escape(PlaceholderClose), RegexOptions.Compiled | RegexOptions.CultureInvariant);

	internal sealed record Prepared(string Text, IReadOnlyList<string> ProtectedParts);

	/// <summary>Returns null when the message is empty, too long, already holds a placeholder, or has no visible words outside code.</summary>
	public static Prepared? Prepare(string message)
	{
		if (string.IsNullOrWhiteSpace(message) || message.Length > 4000) return null;
		// A message already holding the open bracket is refused, so user text can never be counted
		// as a token in Restore.
		if (message.Contains(PlaceholderOpen, StringComparison.Ordinal))
			return null;
		var protectedParts = new List<string>();
		var masked = ProtectedPattern.Replace(message, match =>
		{
			protectedParts.Add(match.Value);
			// The number is the fragment's index in protectedParts, so "see `a` or `b`" becomes
			// "see ⟦0⟧ or ⟦1⟧".
			return $"{PlaceholderOpen}{protectedParts.Count - 1}{PlaceholderClose}";
		});
		// Tokens become spaces so the letter and code checks look only at prose that will be
		// translated.
		var visibleWithoutOpaqueTokens = PlaceholderPattern.Replace(masked, " ");
		if (!visibleWithoutOpaqueTokens.Any(char.IsLetter) || LooksLikeCode(visibleWithoutOpaqueTokens)) return null;
		return new(masked, protectedParts);
	}

	/// <summary>Requires exactly one intact opaque token for every protected fragment and restores the original lexemes byte-for-byte. Returns null when the result equals the original.</summary>
	public static string? Restore(Prepared prepared, string original, string translation)
	{
		if (string.IsNullOrWhiteSpace(translation)) return null;
		// One counter per fragment; a token whose number fails to parse or is out of range rejects
		// the whole translation.
		var counts = new int[prepared.ProtectedParts.Count];
		foreach (Match match in PlaceholderPattern.Matches(translation))
		{
			if (!int.TryParse(match.Groups[1].Value, out var index) ||
				index < 0 || index >= counts.Length) return null;
			counts[index]++;
		}
		// A dropped or repeated token rejects it; with no fragments the array is empty and this
		// passes.
		if (counts.Any(count => count != 1)) return null;
		var restored = PlaceholderPattern.Replace(translation,
			match => prepared.ProtectedParts[int.Parse(match.Groups[1].Value)]);
		// Spacing is compared loosely, so a translation that only changes whitespace is not
		// delivered.
		return NormalizeWhitespace(restored) != NormalizeWhitespace(original) ? restored : null;
	}

	internal static bool LooksLikeCode(string text)
	{
		var significant = 0;
		var symbols = 0;
		foreach (var character in text)
		{
			if (char.IsWhiteSpace(character)) continue;
			significant++;
			if (CodeSymbols.IndexOf(character) >= 0) symbols++;
		}
		// At least four symbols and at least 15% of non-space characters; 4 symbols in 20 gives
		// 400 / 20 = 20, so that is code, while integer division makes 4 in 27 give 14.
		if (significant > 0 && symbols >= 4 && symbols * 100 / significant >= 15) return true;
		var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Trim().Length > 0).ToArray();
		if (lines.Length < 2) return false;
		var codeLines = lines.Count(line =>
		{
			var trimmed = line.TrimEnd();
			return trimmed.EndsWith(';') || trimmed.EndsWith('{') || trimmed.EndsWith('}') ||
				line.StartsWith('\t') || line.StartsWith("    ", StringComparison.Ordinal);
		});
		// Half or more of the non-blank lines counts as code, so two lines with one ending in ';'
		// is enough.
		return codeLines * 2 >= lines.Length;
	}

	private static string NormalizeWhitespace(string value)
	{
		var builder = new StringBuilder(value.Length);
		var pendingSpace = false;
		// Ends are trimmed and each run of whitespace becomes one space.
		foreach (var character in value.Trim())
		{
			if (char.IsWhiteSpace(character)) pendingSpace = true;
			else
			{
				if (pendingSpace) builder.Append(' ');
				pendingSpace = false;
				builder.Append(character);
			}
		}
		return builder.ToString();
	}
}

/// <summary>Service-owned audience snapshot. Empty targets exactly when translation should be skipped.</summary>
internal sealed record ChatTranslationContext(string? SenderLanguage, IReadOnlyCollection<string> TargetLanguages);

/// <summary>Optional stage after user-origin chat publication. Failure leaves the original unchanged and can never delay delivery.</summary>
internal sealed class ChatTranslator
{
	private static readonly TimeSpan TranslationTimeout = TimeSpan.FromSeconds(20);
	private static readonly TimeSpan FailureLogMinimumInterval = TimeSpan.FromSeconds(30);
	private const int MaxTranslationsPerSenderPerMinute = 20;
	private const int MaxConcurrentTranslations = 4;
	private readonly ITranscriptionBackend backend;
	private readonly IChatTranslationDispatcher dispatcher;
	private readonly SemaphoreSlim concurrency = new(MaxConcurrentTranslations, MaxConcurrentTranslations);
	/// <summary>
	/// Send times per sender form a one-minute sliding window; each queue is locked while it is
	/// used.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, Queue<DateTime>> recentBySender = new();
	private long lastFailureLogTicks;
	public ChatTranslator(ITranscriptionBackend backend, IChatTranslationDispatcher dispatcher) { this.backend = backend; this.dispatcher = dispatcher; }

	public bool ShouldTranslate(string roomId, Guid senderId, Guid privateTargetId, string message)
	{
		// The budget is consumed only after the text and audience checks both pass.
		if (ChatTranslationText.Prepare(message) == null) return false;
		var context = dispatcher.GetChatTranslationContext(roomId, senderId, privateTargetId);
		if (context == null || context.TargetLanguages.Count == 0) return false;
		return TryConsumeBudget(senderId);
	}

	/// <summary>
	/// The task is not awaited, and Start does not consume budget, so ShouldTranslate gates it.
	/// </summary>
	public void Start(string roomId, Guid senderId, Guid chatMessageId, Guid privateTargetId, string message)
		=> _ = Task.Run(() => TranslateAndDeliverAsync(roomId, senderId, chatMessageId, privateTargetId, message));

	private async Task TranslateAndDeliverAsync(string roomId, Guid senderId, Guid chatMessageId, Guid privateTargetId, string message)
	{
		// Any exception, including the timeout's cancellation, ends in a throttled log line, and
		// the original message stays.
		try
		{
			var prepared = ChatTranslationText.Prepare(message);
			if (prepared == null) return;
			// Waits with no timeout; only the context lookup and backend call hold a slot.
			await concurrency.WaitAsync();
			IReadOnlyDictionary<string, string> translations;
			IReadOnlyCollection<string> targets;
			try
			{
				var context = dispatcher.GetChatTranslationContext(roomId, senderId, privateTargetId);
				if (context == null || context.TargetLanguages.Count == 0) return;
				targets = context.TargetLanguages;
				// The 20-second timeout covers only the backend call.
				using var timeout = new CancellationTokenSource(TranslationTimeout);
				translations = await backend.TranslateAsync(prepared.Text,
					context.SenderLanguage, targets, TranslationPurpose.Chat, timeout.Token);
			}
			finally { concurrency.Release(); }
			// The slot is already released here, so slow delivery does not block other
			// translations; languages missing from the result are skipped.
			foreach (var target in targets)
				if (translations.TryGetValue(target, out var translation))
				{
					var restored = ChatTranslationText.Restore(prepared, message, translation);
					if (restored != null) await dispatcher.DeliverChatTranslationAsync(
						roomId, senderId, chatMessageId, privateTargetId, target, restored);
				}
		}
		catch (Exception exception) { LogFailureThrottled($"Chat translation in room {roomId} failed ({exception.Message}); the original stays."); }
	}

	private bool TryConsumeBudget(Guid senderId)
	{
		var now = DateTime.UtcNow;
		var recent = recentBySender.GetOrAdd(senderId, _ => new Queue<DateTime>());
		lock (recent)
		{
			while (recent.Count > 0 && now - recent.Peek() > TimeSpan.FromMinutes(1)) recent.Dequeue();
			if (recent.Count >= MaxTranslationsPerSenderPerMinute) return false;
			recent.Enqueue(now);
			// A queue pruned away since GetOrAdd is put back, so this send still counts.
			recentBySender.TryAdd(senderId, recent);
		}
		// Above 256 senders, empty or idle queues are removed, each under its own lock.
		if (recentBySender.Count > 256)
		{
			foreach (var entry in recentBySender)
			{
				lock (entry.Value)
					if (entry.Value.Count == 0 || now - entry.Value.Last() > TimeSpan.FromMinutes(1))
						recentBySender.TryRemove(entry.Key, out _);
			}
		}
		return true;
	}

	private void LogFailureThrottled(string message)
	{
		var now = DateTime.UtcNow.Ticks;
		var previous = Interlocked.Read(ref lastFailureLogTicks);
		if (now - previous < FailureLogMinimumInterval.Ticks ||
			Interlocked.CompareExchange(ref lastFailureLogTicks, now, previous) != previous) return;
		TranscriptionLog.Lifecycle(message);
	}
}
