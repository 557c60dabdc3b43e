/*
 * Holds a playlist account's status as a state word plus an optional expiry, parsed from a
 * provider's "user_info" JSON object. The other members turn this into selection blocking,
 * favourite availability and display text. Every one of them treats an expiry at or before now as
 * expired, whatever the state word says.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace PrilaTra;

internal sealed record PlaylistStatus(string State, DateTimeOffset? Expiry = null)
{
	internal static readonly PlaylistStatus Unknown = new("Unknown");
	internal static readonly PlaylistStatus Checking = new("Checking");
	internal static readonly PlaylistStatus Unavailable = new("Unavailable");

	/// <summary>
	/// Unknown, Checking and Unavailable never block on their own. Only a blocked state word or a
	/// past expiry does.
	/// </summary>
	internal bool BlocksSelection(DateTimeOffset now) =>
		Expiry is { } e && e <= now || State is "Expired" or "Banned" or "Disabled" or "Inactive";

	/// <summary>
	/// The checks run in order. A block from either the observed or the last status wins, then a
	/// missing account API, then an Active state. After that, a future expiry taken from observed,
	/// or else from last, gives Dated. For example, observed Unknown with no expiry and last
	/// expiring tomorrow gives Dated.
	/// </summary>
	internal static FavoriteAvailability FavoriteAccess(bool accountApi, PlaylistStatus observed, PlaylistStatus? last, DateTimeOffset now) =>
		observed.BlocksSelection(now) || last?.BlocksSelection(now) == true ? FavoriteAvailability.Blocked :
		!accountApi ? FavoriteAvailability.NoAccountApi :
		observed.State == "Active" ? FavoriteAvailability.Active :
		(observed.Expiry ?? last?.Expiry) is { } e && e > now ? FavoriteAvailability.Dated : FavoriteAvailability.Pending;

	/// <summary>
	/// The tag becomes "Expired" once the expiry has passed, even if State is "Active". The date is
	/// shown in UTC.
	/// </summary>
	internal (string Color, string Expiry, string Tag) Display(DateTimeOffset now) =>
		(Expiry is { } e && e <= now || State is "Expired" or "Disabled" or "Banned" or "Inactive" ? "#FF4D5E" :
			State == "Active" ? "#3EE57B" : "#FFC247",
		Expiry is { } exp ? "Expires: " + exp.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) :
			State == "Checking" ? "Expiry: checking..." :
			State is "Unknown" or "Unavailable" ? "Expiry: unavailable" : "Expiry: not provided",
		Expiry is { } x && x <= now ? "Expired" : State);

	internal static PlaylistStatus Parse(string json)
	{
		try
		{
			// Malformed JSON, a non-object root, or a missing or non-object "user_info" all yield
			// Unknown.
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object ||
				!doc.RootElement.TryGetProperty("user_info", out var info) || info.ValueKind != JsonValueKind.Object)
				return Unknown;
			// Only string or number values count, and anything else reads as "".
			string Value(string key)
			{
				var ok = info.TryGetProperty(key, out var x) &&
					x.ValueKind is JsonValueKind.String or JsonValueKind.Number;
				return ok ? x.ToString().Trim() : "";
			}
			// The keys are tried in order, and "", "0" and "null" are skipped as placeholders for
			// no expiry.
			var raw = new[] { "exp_date", "expiration", "expires" }.Select(Value)
				.FirstOrDefault(v => v != "" && v != "0" && !v.Equals("null", StringComparison.OrdinalIgnoreCase));
			// Status matching ignores case. An unrecognised status becomes Unknown, but the parsed
			// expiry is still kept.
			return new PlaylistStatus(Value("status").ToLowerInvariant() switch
			{
				"active" => "Active", "expired" => "Expired", "disabled" => "Disabled",
				"inactive" => "Inactive", "banned" => "Banned", _ => "Unknown"
			}, ParseExpiry(raw));
		}
		catch (System.Text.Json.JsonException) { return Unknown; }
	}

	private static DateTimeOffset? ParseExpiry(string? raw)
	{
		if (raw is null) return null;
		if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
		{
			if (epoch <= 0 || epoch > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
				return null;
			// Values above 10,000,000,000 are read as milliseconds. So 1700000000 is taken as
			// seconds and 1700000000000 as milliseconds.
			var expiry = epoch > 10000000000 ? DateTimeOffset.FromUnixTimeMilliseconds(epoch) : DateTimeOffset.FromUnixTimeSeconds(epoch);
			return expiry;
		}
		// The formats are tried as a set and parsed as UTC. A day-first format is listed before
		// month-first, and results at or before 1970 are rejected.
		var wall = new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy" };
		return DateTimeOffset.TryParseExact(raw, wall, CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) && parsed.ToUnixTimeMilliseconds() > 0 ? parsed : null;
	}
}
