/*
 * Tests SettingsDraft, the editable copy of the settings and passwords. A draft reads
 * settings.json and credentials.json from a scratch folder and keeps edits in memory. It writes
 * both files only on Save, which validates first, while Reload drops unsaved edits. Renaming or
 * removing a server carries the change into each set's members, reference and never-report
 * entries, and a rename moves the stored password too. SettingsLoader and CredentialStore read the
 * files back directly, as a later run would.
 */
using ServerParity.Core.Config;
using ServerParity.Core.ViewModels;
using Xunit;

namespace ServerParity.Tests;

public class SettingsTests
{
    // Job 2: the Servers tab edits the draft; renames and removals follow into the sets.
    [Fact]
    public void Servers_are_added_renamed_and_removed_through_the_sets_and_saved()
    {
        using var scratch = new Scratch();
        var settingsPath = scratch.PathOf("settings.json");
        var draft = new SettingsDraft(settingsPath, scratch.PathOf("credentials.json"));
        // NewServerName gives numbered default names, so a is Server 1 and b is Server 2. The
        // padding added around b's name is trimmed, as the Equal check shows.
        var a = draft.AddServer(new ServerEntry { Name = draft.NewServerName() });
        var b = draft.AddServer(new ServerEntry { Name = " " + draft.NewServerName() + " " });
        // The reference is written in lower case, so it is matched to the server without regard to
        // case; this is what lets the rename below reach it.
        var set = new ServerSetSettings { Name = "Web", Members = { "Server 1", "Server 2" }, Reference = "server 1" };
        set.NeverReport.Add(new NeverReportEntry { Server = "Server 1" });
        draft.Settings.Sets.Add(set);
        Assert.Equal("Server 2", b.Name);

        // A rename is refused when the trimmed new name matches another server ignoring case, and
        // the out message says the name is taken. A blank name is refused with a message as well.
        Assert.False(draft.RenameServer(b, " SERVER 1 ", out var taken));
        Assert.Contains("already", taken);
        Assert.False(draft.RenameServer(b, " ", out var empty));
        Assert.NotNull(empty);
        // A successful rename rewrites the member list in place and updates the reference and the
        // never-report entry, even though the reference was written in another case.
        Assert.True(draft.RenameServer(a, "Alpha", out _));
        Assert.Equal(["Alpha", "Server 2"], set.Members);
        Assert.Equal("Alpha", set.Reference);
        Assert.Equal("Alpha", set.NeverReport[0].Server);

        // Removing a server also removes it from set members.
        draft.RemoveServer(b);
        Assert.Equal(["Alpha"], set.Members);
        Assert.True(draft.Save().Ok);
        var saved = SettingsLoader.Load(settingsPath);
        Assert.Equal(["Alpha"], saved.Servers.Select(s => s.Name));
        // FindSet matches the set name without regard to case.
        Assert.Equal(["Alpha"], saved.FindSet("web")!.Members);
    }

    // Job 2: a password is kept protected, read back, moved by a rename and forgotten.
    [Fact]
    public void A_password_is_stored_protected_follows_a_rename_and_is_forgotten()
    {
        using var scratch = new Scratch();
        var credentials = scratch.PathOf("credentials.json");
        var draft = new SettingsDraft(scratch.PathOf("settings.json"), credentials);
        var server = draft.AddServer(new ServerEntry { Name = "Db", SignIn = SignInMode.UserPassword, UserName = @"corp\admin" });
        draft.SetPassword("Db", "s3cret!");
        Assert.True(draft.Save().Ok);
        // The file must not hold the password as plain text, yet a fresh draft over the same files
        // must still recover it.
        Assert.DoesNotContain("s3cret", File.ReadAllText(credentials));
        Assert.Equal("s3cret!", new SettingsDraft(scratch.PathOf("settings.json"), credentials).CredentialFor(server).Credential?.Password);

        // After the rename the password is found under the new name both before and after Save.
        // The store's lookup ignores case, and the old name now gives null with a non-null out
        // value.
        Assert.True(draft.RenameServer(server, "Db2", out _));
        Assert.True(draft.HasPassword("Db2"));
        Assert.Equal("s3cret!", draft.CredentialFor(server).Credential?.Password);
        Assert.True(draft.Save().Ok);
        Assert.Equal("s3cret!", CredentialStore.TryGet("db2", out _, credentials));
        Assert.Null(CredentialStore.TryGet("Db", out var gone, credentials));
        Assert.NotNull(gone);

        // Forgetting takes effect in memory at once and on disk after Save. CredentialFor then
        // reports a Problem because the server still signs in with a user and password.
        draft.ForgetPassword("Db2");
        Assert.False(draft.HasPassword("Db2"));
        Assert.True(draft.Save().Ok);
        Assert.False(new SettingsDraft(scratch.PathOf("settings.json"), credentials).HasPassword("Db2"));
        Assert.NotNull(draft.CredentialFor(server).Problem);
    }

    // Job 2: a removed server's name given to another by a rename: that server keeps its own password, or none.
    [Theory]
    [InlineData("w3b")]
    [InlineData(null)]
    public void A_removed_servers_name_taken_by_a_rename_gets_the_renamed_servers_password(string? password)
    {
        using var scratch = new Scratch();
        var credentials = scratch.PathOf("credentials.json");
        var draft = new SettingsDraft(scratch.PathOf("settings.json"), credentials);
        var db = draft.AddServer(new ServerEntry { Name = "Db", SignIn = SignInMode.UserPassword, UserName = "u" });
        var web = draft.AddServer(new ServerEntry { Name = "Web", SignIn = SignInMode.UserPassword, UserName = "u" });
        draft.SetPassword("Db", "old");
        if (password is not null) draft.SetPassword("Web", password);
        Assert.True(draft.Save().Ok);

        // Db is removed and Web is renamed to Db before any save. The password saved for the old
        // Db must not pass to the renamed server: Db ends with Web's password if it had one, and
        // none otherwise.
        draft.RemoveServer(db);
        Assert.True(draft.RenameServer(web, "Db", out _));
        Assert.Equal(password is not null, draft.HasPassword("Db"));
        Assert.True(draft.Save().Ok);
        Assert.Equal(password, CredentialStore.TryGet("Db", out _, credentials));
    }

    [Theory]
    [InlineData("{\"Db\": \"not base64!\"}")]
    [InlineData("{\"Db\": \"AAAA\"}")]
    [InlineData("[\"Db\"]")]
    public void A_damaged_password_file_reads_as_no_password_and_the_next_save_replaces_it(string content)
    {
        // Each content is a credentials file the store cannot use, and none of them may stop a
        // draft from loading.
        using var scratch = new Scratch();
        File.WriteAllText(scratch.PathOf("credentials.json"), content);
        var draft = new SettingsDraft(scratch.PathOf("settings.json"), scratch.PathOf("credentials.json"));
        var server = draft.AddServer(new ServerEntry { Name = "Db", SignIn = SignInMode.UserPassword, UserName = "admin" });

        // The damage shows as no password plus a Problem saying the file could not be read, rather
        // than as an exception.
        Assert.False(draft.HasPassword("Db"));
        Assert.Contains("could not be read", draft.CredentialFor(server).Problem);
        draft.SetPassword("Db", "new");
        // Saving writes the file anew, so the new password reads back.
        Assert.True(draft.Save().Ok);
        Assert.Equal("new", CredentialStore.TryGet("Db", out _, scratch.PathOf("credentials.json")));
    }

    // Job 7: Save settings and Revert; the title's unsaved mark.
    [Fact]
    public void Revert_rereads_the_saved_settings_and_drops_unsaved_passwords()
    {
        using var scratch = new Scratch();
        var draft = new SettingsDraft(scratch.PathOf("settings.json"), scratch.PathOf("credentials.json"));
        draft.AddServer(new ServerEntry { Name = "A" });
        // Any edit sets IsDirty, and both Save and Reload clear it.
        Assert.True(draft.IsDirty);
        Assert.True(draft.Save().Ok);
        Assert.False(draft.IsDirty);

        draft.AddServer(new ServerEntry { Name = "B" });
        // A password typed but not saved also marks the draft dirty; Reload discards it along with
        // server B.
        draft.SetPassword("A", "typed");
        Assert.True(draft.IsDirty);
        draft.Reload();
        Assert.False(draft.IsDirty);
        Assert.Equal(["A"], draft.Settings.Servers.Select(s => s.Name));
        Assert.False(draft.HasPassword("A"));
    }

    [Theory]
    [InlineData("blank server name", "A server has no name")]
    [InlineData("duplicate server", "more than one server named 'a'")]
    [InlineData("blank set name", "A server set has no name")]
    [InlineData("duplicate set", "more than one server set named 'SET'")]
    [InlineData("snapshot without a file", "no file is chosen")]
    [InlineData("password sign-in without a user", "no user name")]
    [InlineData("member not a server", "holds 'Ghost'")]
    [InlineData("bad ignore rule", "'Servic' is not a category")]
    [InlineData("bad default ignore rule", "Default ignore rules")]
    [InlineData("history keeps none", "at least one check")]
    public void Save_is_refused_and_nothing_written_when_the_settings_have(string fault, string problem)
    {
        using var scratch = new Scratch();
        var draft = new SettingsDraft(scratch.PathOf("settings.json"), scratch.PathOf("credentials.json"));
        var server = draft.AddServer(new ServerEntry { Name = "A" });
        var set = new ServerSetSettings { Name = "Set", Members = { "A" }, IgnoreRules = { "Service:Spooler:StartType" } };
        draft.Settings.Sets.Add(set);
        // The baseline draft validates with no problems, so each case below adds exactly one
        // fault.
        Assert.Empty(draft.Validate());

        switch (fault)
        {
            // The member list is cleared too, so the only problem is the blank name rather than a
            // member that matches no server.
            case "blank server name": server.Name = " "; set.Members.Clear(); break;
            // Server and set names are compared after trimming and without case, as the messages
            // quoting 'a' and 'SET' show.
            case "duplicate server": draft.AddServer(new ServerEntry { Name = "a" }); break;
            case "blank set name": set.Name = ""; break;
            case "duplicate set": draft.Settings.Sets.Add(new ServerSetSettings { Name = " SET " }); break;
            case "snapshot without a file": server.Kind = ServerKind.SnapshotFile; break;
            case "password sign-in without a user": server.SignIn = SignInMode.UserPassword; break;
            case "member not a server": set.Members.Add("Ghost"); break;
            // Servic is not a known category, so the rule is rejected with that word quoted.
            case "bad ignore rule": set.IgnoreRules.Add("Servic:Spooler"); break;
            case "bad default ignore rule": draft.Settings.DefaultIgnoreRules.Add("NoColon"); break;
            case "history keeps none": draft.Settings.HistoryKeep = 0; break;
        }

        // A refused save returns every problem and writes nothing, so settings.json still does not
        // exist.
        var result = draft.Save();
        Assert.False(result.Ok);
        Assert.Contains(result.Problems, p => p.Contains(problem));
        Assert.False(File.Exists(scratch.PathOf("settings.json")));
    }

    // Job 1: a settings file that cannot be read is reported, and the program starts empty; lists written as null read as empty.
    [Theory]
    [InlineData("{ \"Servers\": [ { \"Name\": ", true)]
    [InlineData("{\"Servers\": null, \"DefaultIgnoreRules\": null, \"Sets\": [{\"Name\": \"S\", \"Members\": null, \"Categories\": null, \"IgnoreRules\": null, \"NeverReport\": null}]}", false)]
    public void A_settings_file_is_read_or_its_problem_is_reported(string content, bool unreadable)
    {
        // The first content breaks off mid-object; the second is valid JSON with every list
        // written as null.
        using var scratch = new Scratch();
        File.WriteAllText(scratch.PathOf("settings.json"), content);
        var draft = new SettingsDraft(scratch.PathOf("settings.json"), scratch.PathOf("credentials.json"));

        // An unreadable file gives a LoadProblem and empty settings; a readable one gives no
        // problem.
        Assert.Equal(unreadable, draft.LoadProblem?.Contains("could not be read") ?? false);
        Assert.Equal(unreadable ? 0 : 1, draft.Settings.Sets.Count);
        // Null lists read as empty, so the loaded set validates and the fresh draft is not dirty.
        Assert.Empty(draft.Validate());
        Assert.False(draft.IsDirty);
    }
}
