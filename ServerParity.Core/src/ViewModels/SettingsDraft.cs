using ServerParity.Core.Collect;
using ServerParity.Core.Config;

namespace ServerParity.Core.ViewModels;

/// <summary>
/// The settings being edited: a working copy of the settings with an undo point, the dirty
/// state for the title bar, the save outcome and the new-item naming rule. The passwords are
/// never kept here: they stay in their protected file and reach the collection service when a
/// report is run.
/// </summary>
public sealed class SettingsDraft
{
	private readonly string? _settingsPath;
	private readonly string? _credentialPath;

	// Passwords the window entered since the last save: saved on Save, taken away by Revert.
	private readonly Dictionary<string, string> _newPasswords = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Names whose password the next Save removes. A name here hides any stored password from
	/// HasPassword and CredentialFor. SetPassword and ForgetPassword keep a name out of both this
	/// set and _newPasswords at once.
	/// </summary>
	private readonly HashSet<string> _forgetPasswords = new(StringComparer.OrdinalIgnoreCase);

	// Server renames made since the last save, oldest first, from the name the stored
	// password holds it under (so it is re-keyed only on Save and by Revert removed again).
	private readonly List<(string Old, string New)> _renames = new();
	/// <summary>
	/// The settings as last loaded or saved, in serialized form. IsDirty compares against it, and
	/// SavedCopy deserializes it, so each call returns a fresh copy that the draft's edits cannot
	/// reach.
	/// </summary>
	private string _savedJson = "";

	public SettingsDraft(string? settingsPath = null, string? credentialPath = null)
	{
		_settingsPath = settingsPath;
		_credentialPath = credentialPath;
		Settings = new ServerParitySettings();
		Reload();
	}

	/// <summary>The working copy being edited.</summary>
	public ServerParitySettings Settings { get; private set; }

	/// <summary>Why the settings could not be read, and they were started empty; for the window to say.</summary>
	public string? LoadProblem { get; private set; }

	/// <summary>A copy of the settings as they were saved: what a report uses while they are being edited.</summary>
	public ServerParitySettings SavedCopy() => SettingsLoader.Deserialize(_savedJson);

	/// <summary>
	/// Comparing serialized text means any field edit counts. Pending password changes or renames
	/// count even when the text matches.
	/// </summary>
	public bool IsDirty => HasPasswordChanges || SettingsLoader.Serialize(Settings) != _savedJson;

	/// <summary>Is there a change, to a server's password or just to its name, for the next Save to keep?</summary>
	public bool HasPasswordChanges => _newPasswords.Count > 0 || _forgetPasswords.Count > 0 || _renames.Count > 0;

	/// <summary>
	/// Rereads the settings from their file, taking away any passwords entered since the last
	/// save: the file name back off the title bar, nothing to save.
	/// </summary>
	public void Reload()
	{
		// Cleared first so a message from an earlier failed reload does not linger after a good
		// one.
		LoadProblem = null;
		try
		{
			Settings = SettingsLoader.Load(_settingsPath);
		}
		catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
		{
			// Only these four exception types are caught. Any other error propagates from Reload,
			// and so from the constructor.
			LoadProblem = "The settings file could not be read, so ServerParity started with empty settings: " + ex.Message;
			Settings = new ServerParitySettings();
		}
		// Taken from what was loaded, or from the empty settings after a load problem, so a
		// freshly loaded draft is not dirty.
		_savedJson = SettingsLoader.Serialize(Settings);
		_newPasswords.Clear();
		_forgetPasswords.Clear();
		_renames.Clear();
	}

	// ----- adding, unique naming ------------------------------------------------

	/// <summary>The first "stem n" not used by a server already (Server 1, Server 2 ...).</summary>
	public string NewServerName(string stem = "Server") =>
		Unused(stem, Settings.Servers.Select(s => s.Name));

	public string NewSetName(string stem = "Server set") =>
		Unused(stem, Settings.Sets.Select(s => s.Name));

	private static string Unused(string stem, IEnumerable<string> used)
	{
		// Names are trimmed and compared ignoring case, and a null name counts as empty. With
		// "server 1 " and "Server 2" taken, the result is "Server 3".
		var taken = new HashSet<string>(used.Select(n => n?.Trim() ?? ""), StringComparer.OrdinalIgnoreCase);
		for (int n = 1; ; n++)
		{
			string candidate = $"{stem} {n}";
			if (!taken.Contains(candidate)) return candidate;
		}
	}

	/// <summary>Adds a server (its name already unique) and returns it, for the window to select.</summary>
	public ServerEntry AddServer(ServerEntry entry)
	{
		entry.Name = entry.Name.Trim();
		Settings.Servers.Add(entry);
		return entry;
	}

	/// <summary>
	/// Takes a server out: out of every set that holds it, out of every set's never-report list
	/// for it, and out of every set's reference; and forgets its password, so the next Save
	/// takes the password away too (the reference going blank means a report can never be run
	/// without naming another).
	/// </summary>
	public void RemoveServer(ServerEntry server)
	{
		// Trimmed because the password collections are keyed by trimmed names.
		string name = server.Name.Trim();
		Settings.Servers.Remove(server);
		foreach (var set in Settings.Sets)
		{
			set.Members.RemoveAll(m => Same(m, name));
			set.NeverReport.RemoveAll(n => Same(n.Server, name));
			if (Same(set.Reference, name)) set.Reference = "";
		}
		_newPasswords.Remove(name);
		// Marked for removal even when the password is stored under an older name. Save applies
		// renames before it removes names.
		_forgetPasswords.Add(name);
	}

	/// <summary>
	/// Renames a server everywhere it is named (sets, their reference and their never-report
	/// lists), re-keys an unsaved new password to match (the stored password is left
	/// re-keyed on Save), and is undone by Revert. Returns false, with the reason, if the name is empty or taken.
	/// </summary>
	public bool RenameServer(ServerEntry server, string newName, out string? problem)
	{
		problem = null;
		string to = (newName ?? "").Trim();
		string from = server.Name.Trim();
		if (to.Length == 0)
		{
			problem = "A server needs a name.";
			return false;
		}
		// The very same name, letter case and all: nothing to rename.
		if (Same(from, to) && from == to)
			return true;
		// The server itself is excluded, so a change of letter case alone (for example "server a"
		// to "Server A") is allowed.
		if (Settings.Servers.Any(s => !ReferenceEquals(s, server) && Same(s.Name, to)))
		{
			problem = "There is already a server named '" + to + "'.";
			return false;
		}
		foreach (var set in Settings.Sets)
		{
			for (int i = 0; i < set.Members.Count; i++)
				if (Same(set.Members[i], from)) set.Members[i] = to;
			foreach (var rule in set.NeverReport.Where(n => Same(n.Server, from))) rule.Server = to;
			if (Same(set.Reference, from)) set.Reference = to;
		}
		server.Name = to;

		// A password entered but not yet saved follows the new name; only the one the file holds is
		// moved on Save, and Revert puts it back.
		if (_newPasswords.Remove(from, out string? queued)) _newPasswords[to] = queued;
		// The new name takes the old name's pending forget, and drops one left by a removed server.
		if (_forgetPasswords.Remove(from)) _forgetPasswords.Add(to);
		else _forgetPasswords.Remove(to);
		// True for a change of letter case alone as well. Save skips such an entry when re-keying,
		// because the password keys ignore case.
		if (!Same(from, to) || from != to)
			_renames.Add((from, to));
		return true;
	}

	private static bool Same(string? a, string? b) =>
		string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

	// ----- passwords --------------------------------------------------------

	/// <summary>The password a server keys in, typed; kept to the next Save, when it is stored protected.</summary>
	public void SetPassword(string server, string password)
	{
		// A blank entry neither stores nor forgets a password. An earlier typed password stays as
		// it was.
		if (string.IsNullOrEmpty(password)) return;
		_newPasswords[server.Trim()] = password;
		_forgetPasswords.Remove(server.Trim());
	}

	/// <summary>The password a server keys in is wanted gone: taken away on the next Save.</summary>
	public void ForgetPassword(string server)
	{
		_newPasswords.Remove(server.Trim());
		_forgetPasswords.Add(server.Trim());
	}

	/// <summary>Is a password stored for this server (or entered, and not yet saved)?</summary>
	public bool HasPassword(string server)
	{
		// Order matters: a typed password wins, then a pending forget, then the file.
		string name = server.Trim();
		if (_newPasswords.ContainsKey(name)) return true;
		if (_forgetPasswords.Contains(name)) return false;
		try
		{
			var stored = CredentialStore.Load(_credentialPath);
			string original = OriginalName(name);
			// An empty stored value counts as no password.
			return stored.ContainsKey(original) && stored[original].Length > 0;
		}
		catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			// An unreadable password file reads as no password here. Nothing is thrown to the
			// window.
			return false;
		}
	}

	/// <summary>
	/// The name the stored password file holds this server under: a rename made in this session is
	/// followed back, and only the name that is now saved is re-keyed on Save.
	/// </summary>
	private string OriginalName(string current)
	{
		string name = current;
		// Walks newest first, so chains unwind. With renames A→B then B→C, "C" becomes "B" and
		// then "A".
		for (int i = _renames.Count - 1; i >= 0; i--)
			if (Same(_renames[i].New, name)) name = _renames[i].Old;
		return name;
	}

	/// <summary>
	/// The sign-in for a server: its user name and its password, whichever way there are one to
	/// use (typed and kept for the next Save, or stored protected), or the reason there is not, for a server to say. Windows
	/// sign-in carries no password.
	/// </summary>
	public (ServerCredential? Credential, string? Problem) CredentialFor(ServerEntry server)
	{
		// Only computer servers with user and password sign-in need a credential. For the
		// rest, (null, null) means nothing is needed and nothing is wrong.
		if (server.Kind != ServerKind.Computer || server.SignIn != SignInMode.UserPassword)
			return (null, null);
		if (string.IsNullOrWhiteSpace(server.UserName))
			return (null, "No user name is entered for '" + server.Name + "'.");
		string name = server.Name.Trim();
		if (_newPasswords.TryGetValue(name, out string? typed))
			return (new ServerCredential(server.UserName, typed), null);
		if (_forgetPasswords.Contains(name))
			return (null, "No password is stored for '" + server.Name + "'. Enter it.");
		// Looked up under the name from before this session's renames, because the file is
		// re-keyed only on Save.
		string? stored = CredentialStore.TryGet(OriginalName(name), out string? problem, _credentialPath);
		return stored != null
			? (new ServerCredential(server.UserName, stored), null)
			: (null, problem);
	}

	// ----- save ---------------------------------------------------------------

	/// <summary>Whatever would stop the settings being saved; empty when there is nothing in the way.</summary>
	public IReadOnlyList<string> Validate() => SettingsLoader.Validate(Settings);

	/// <summary>
	/// Saves the settings to their file: refuses when there is something to fix (empty lists,
	/// blank password entries), and keeps or takes away any password changed since the last
	/// save. The outcome for the window to say.
	/// </summary>
	public SaveResult Save()
	{
		// Validation comes first, so nothing is written when there is a problem.
		var problems = Validate();
		if (problems.Count > 0) return new SaveResult(false, problems);
		try
		{
			SettingsLoader.Save(Settings, _settingsPath);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return new SaveResult(false, ["The settings could not be saved: " + ex.Message]);
		}
		// Marked saved once the settings file is written, before the passwords. If the password
		// step fails, the pending changes remain, so the draft stays dirty and the next Save
		// retries them.
		_savedJson = SettingsLoader.Serialize(Settings);
		try
		{
			ApplyPasswordChanges();
		}
		catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			return new SaveResult(false, ["The settings were saved, but the passwords could not be stored: " + ex.Message]);
		}
		return new SaveResult(true, Array.Empty<string>());
	}

	/// <summary>
	/// Stores the new passwords, moves a renamed server's password to its new name, and drops
	/// forgotten passwords, passwords of servers that no longer sign in with one, and passwords
	/// of names the settings no longer hold, so the password file does not hold names that are gone.
	/// </summary>
	private void ApplyPasswordChanges()
	{
		// When nothing is pending and every server signs in with a password, the password file is
		// not opened at all.
		bool passwordFileUsed = HasPasswordChanges
			|| Settings.Servers.Any(s => s.Kind != ServerKind.Computer
				|| s.SignIn != SignInMode.UserPassword);
		if (!passwordFileUsed) return;
		Dictionary<string, string> stored;
		try { stored = CredentialStore.Load(_credentialPath); }
		catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
			or IOException or System.Text.Json.JsonException)
		{
			// The file goes unreadable with server names in it: overwrite it from the unsaved
			// changes alone. If there are none there is nothing that is known good to lose.
			if (_newPasswords.Count == 0) { _forgetPasswords.Clear(); _renames.Clear(); return; }
			// Typed passwords are then written into a new, empty file, and whatever the unreadable
			// file held is lost. An UnauthorizedAccessException is not caught here; Save reports
			// it instead.
			stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}
		int count = stored.Count;
		bool changed = false;

		// A renamed server's password follows the new name, whether or not its password is this
		// session's (and whether or not it has a password at all).
		foreach (var (from, to) in _renames)
		{
			// A change of letter case alone needs no move, because the keys ignore case.
			if (Same(from, to)) continue;
			if (stored.Remove(from, out string? kept)) { stored[to] = kept; changed = true; }
			else changed |= stored.Remove(to);   // a removed server's password under the new name
		}
		foreach (string name in _forgetPasswords) changed |= stored.Remove(name);
		foreach (var (name, password) in _newPasswords) { stored[name] = password; changed = true; }
		foreach (var server in Settings.Servers.Where(s =>
			s.Kind != ServerKind.Computer || s.SignIn != SignInMode.UserPassword))
			changed |= stored.Remove(server.Name.Trim());   // it no longer signs in with a password
		// Drops every name that Settings.FindServer does not find. ToList is needed because the
		// dictionary is changed while the names are walked.
		foreach (string name in stored.Keys.ToList())
			if (Settings.FindServer(name) is null) { stored.Remove(name); changed = true; }
		// The file is rewritten only when something actually changed.
		if (changed || stored.Count != count) CredentialStore.Save(stored, _credentialPath);
		// Cleared only after the changes are applied. An exception above leaves them queued.
		_newPasswords.Clear();
		_forgetPasswords.Clear();
		_renames.Clear();
	}
}
