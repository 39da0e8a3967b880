using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SGU.Tools;
using Serilog;

namespace ServerParity.Core.Updates;

/// <summary>A message in the update notice: a newer version, or Ratchet kept-up-to-date reminder.</summary>
public record UpdateNotice(
	UpdateNoticeKind Kind,
	string Text,
	string? ReleaseNotesUrl = null,
	string? Version = null,
	bool OfferAddToRatchet = false);

/// <summary>The About window's update information: the installed version and how updates will be kept, as it stood at the last check.</summary>
public record UpdateAbout(string InstalledVersion, string LatestVersion, string Ratchet);

/// <summary>
/// What the launch check means for this product: the update notice's messages, the buttons
/// (skip this version, don't show the Ratchet reminder again, Add to Ratchet, messages on/off),
/// and the About window's text. Pure logic over the checker: no window.
/// </summary>
public sealed class UpdateNoticeModel
{
	private readonly RatchetUpdateChecker _checker;
	/// <summary>
	/// Set only when AddToRatchetAsync succeeds in this instance. It overrides the check's Ratchet
	/// state in About and withdraws the add offer.
	/// </summary>
	private bool _addedToRatchet;

	public UpdateNoticeModel(RatchetUpdateChecker checker, string installedVersion, string appName = ServerParityUpdates.AppName)
	{
		_checker = checker ?? throw new ArgumentNullException(nameof(checker));
		InstalledVersion = installedVersion;
		AppName = appName;
	}

	public static UpdateNoticeModel ForProduct(string installedVersion) =>
		new(ServerParityUpdates.CreateChecker(), installedVersion);

	public string InstalledVersion { get; }
	public string AppName { get; }

	/// <summary>The result of the last check (null before one): read when intervals, skipped versions and the Ratchet state shape the notice.</summary>
	public UpdateCheckResult? LastResult { get; private set; }

	/// <summary>
	/// The launch check. A failure that throws is logged via Serilog before returning null;
	/// cancellation is not a failure and is not logged. The caller reads
	/// <see cref="LastResult"/> for the About window's text.
	/// </summary>
	public async Task<UpdateCheckResult?> CheckAsync(CancellationToken cancellationToken = default)
	{
		UpdateCheckResult result;
		try
		{
			result = await _checker.CheckForUpdateAsync(InstalledVersion, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Update check failed unexpectedly");
			return null;
		}

		switch (result.Status)
		{
			case UpdateCheckStatus.Failed:
			case UpdateCheckStatus.Rejected:
				Log.Warning("Update check: {Status} ({Error})", result.Status, result.Error);
				break;
			default:
				Log.Information("Update check: {Status}, latest {Latest}, Ratchet {Ratchet}",
					result.Status, result.LatestVersionText, result.RatchetState);
				break;
		}

		// Set only when the checker returned a result. A failure that throws leaves the previous
		// LastResult in place.
		LastResult = result;
		return result;
	}

	/// <summary>
	/// The notice's messages for a check result, empty when there is nothing to say: at most a
	/// newer version notice plus the Ratchet reminder. The Ratchet reminder from UpdateCheckResult.
	/// </summary>
	public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult? r)
	{
		var notices = new List<UpdateNotice>();
		if (r is null) return notices;
		// The release notes link is kept only when it is a web link.
		if (r.ShowUpdateNotice && r.LatestVersionText.Length > 0)
			notices.Add(new UpdateNotice(
				UpdateNoticeKind.NewVersion,
				$"{AppName} {r.LatestVersionText} is available (you have {InstalledVersion}).",
				ReleaseNotesUrl: IsWebLink(r.ReleaseNotesUrl) ? r.ReleaseNotesUrl : null,
				Version: r.LatestVersionText));
		if (r.ShowRatchetReminder)
		{
			bool offerAdd = r.CanAddToRatchet && !_addedToRatchet;
			// The add offer's text is used only when the offer applies and that text is not empty;
			// otherwise the reminder text is used. When both are empty, no Ratchet notice is
			// added.
			string text = offerAdd && r.RatchetAddOffer.Length > 0 ? r.RatchetAddOffer : r.RatchetReminder;
			if (text.Length > 0) notices.Add(new UpdateNotice(UpdateNoticeKind.Ratchet, text, OfferAddToRatchet: offerAdd));
		}
		return notices;
	}

	/// <summary>"Skip this version": the checker stops mentioning it until a newer one shows.</summary>
	public void SkipVersion(UpdateNotice notice)
	{
		string? version = notice.Version;
		// A notice without a version, such as the Ratchet reminder, skips nothing.
		if (version is { Length: > 0 }) _checker.SkipVersion(version);
	}

	/// <summary>A Ratchet reminder was shown: tell the checker.</summary>
	public void ReminderShown() => _checker.MarkRatchetReminderShown();

	/// <summary>"Don't show me this again": the checker stops showing the Ratchet reminder.</summary>
	public void DontShowReminderAgain() => _checker.DismissRatchetReminder();

	public bool MessagesOff => _checker.AreUpdateMessagesOff;

	/// <summary>
	/// The update message toggle: this application stops or resumes showing messages
	/// (the Turn on update messages button); <paramref name="allSguApplications"/> applies off-state to all SGU applications too.
	/// </summary>
	public void SetMessages(bool show, bool allSguApplications = false)
	{
		// Messages are turned on in every case. With show false they are then turned off, at the
		// chosen scope, so the off state reflects only this call.
		_checker.TurnOnUpdateMessages();
		if (!show) _checker.TurnOffUpdateMessages(allSguApplications);
	}

	/// <summary>
	/// "Add to Ratchet": asks Ratchet to keep this application up to date. True when Ratchet
	/// will, with the text for the notice either way.
	/// </summary>
	public async Task<(bool Managed, string Text)> AddToRatchetAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			AddToRatchetResult result = await _checker
				.AddToRatchetAsync(null, cancellationToken)
				.ConfigureAwait(false);
			if (result.IsManaged)
			{
				_addedToRatchet = true;
				return (true, "Ratchet will keep " + AppName + " up to date.");
			}
			Log.Warning("Add to Ratchet: {Status} ({Error})", result.Status, result.Error);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Add to Ratchet failed unexpectedly");
		}
		// A result that is not managed and an unexpected failure both end with this same advice.
		return (false, "Couldn't add " + AppName + " to Ratchet. Open Ratchet from its tray icon and add it there.");
	}

	/// <summary>The About window's update information from the last check (Not checked yet when there has been none).</summary>
	public UpdateAbout About() => About(LastResult);

	/// <summary>The About window's update information from a given check result.</summary>
	public UpdateAbout About(UpdateCheckResult? r)
	{
		// Failed, Rejected and any other status fall to the last line.
		string latest = r?.Status switch
		{
			null => "Not known yet",
			UpdateCheckStatus.UpdateAvailable => r.LatestVersionText + " (a newer version is available)",
			UpdateCheckStatus.Current => r.LatestVersionText + " (you have the latest version)",
			UpdateCheckStatus.Disabled => "Not checked: update checks are turned off on this computer by an administrator",
			_ => "Not known: the update check did not succeed",
		};
		string ratchet;
		// A successful add in this session wins over the state from the last check.
		if (_addedToRatchet)
			ratchet = "Keeps " + AppName + " up to date";
		else
			ratchet = r is null ? "Not checked yet"
				: r.Status == UpdateCheckStatus.Disabled ? "Not checked"
				: r.RatchetState switch
				{
					RatchetState.Managed => "Keeps " + AppName + " up to date",
					RatchetState.Outdated => "Installed, but not keeping " + AppName + " up to date",
					RatchetState.ServiceNotRunning => "Installed, but the Ratchet service (Ratchet.Svc) is not running",
					RatchetState.Absent => "Not installed on this computer",
					_ => "Not checked",
				};
		return new UpdateAbout(InstalledVersion, latest, ratchet);
	}

	public static bool IsWebLink(string? url) =>
		Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

	/// <summary>Index/length/URL of each web link in notice text, for a clickable label.</summary>
	public static IReadOnlyList<(int Start, int Length, string Url)> LinksIn(string? text)
	{
		var links = new List<(int, int, string)>();
		foreach (Match m in UrlPattern.Matches(text ?? ""))
		{
			// Trailing sentence punctuation is cut off, so ")." after a link is not part of it.
			// Start stays at the match start, and Length is the trimmed length.
			string url = m.Value.TrimEnd('.', ',', ')', ';', ':');
			if (IsWebLink(url)) links.Add((m.Index, url.Length, url));
		}
		return links;
	}

	/// <summary>
	/// A match ends at whitespace, a double quote, '&lt;' or '&gt;'.
	/// </summary>
	private static readonly Regex UrlPattern = new(@"https?://[^\s""<>]+", RegexOptions.CultureInvariant);
}
