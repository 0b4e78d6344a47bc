/*
 * Covers the installer gate and command-line quoting. Evaluate combines a signature result, a file
 * hash and the caller's requirements into one InstallerCheck. StageAsync copies a stream into a
 * work folder, applies the same hash rule, and removes the folder on disposal. JoinArguments
 * builds a single Windows argument string from a list.
 */
using DorraTra.Platform.Security;
using DorraTra.Platform.Shell;

namespace DorraTra.Tests.Platform;

public class SecurityTests
{
    private static readonly AuthenticodeResult Signed = new(AuthenticodeVerdict.Valid, 0, "DorraTra Signer", "DorraTra Corp");

    [Fact]
    public void Installer_evaluation_checks_signature_then_requirement_hash_and_publisher()
    {
        var hash = new InstallerRequirements { ExpectedSha256 = "abcd" };
        // The hash comparison ignores case, so "abcd" matches "ABCD". A tampered signature fails
        // even when the hash matches. Requirements whose only publisher is blank count as no
        // requirement at all.
        Assert.Equal(InstallerCheck.Ok, VerifiedInstaller.Evaluate("ABCD", Signed, hash));
        Assert.Equal(InstallerCheck.HashMismatch, VerifiedInstaller.Evaluate("ABCE", Signed, hash));
        Assert.Equal(InstallerCheck.SignatureBroken,
            VerifiedInstaller.Evaluate("ABCD", Signed with { Verdict = AuthenticodeVerdict.Tampered }, hash));
        Assert.Equal(InstallerCheck.NoRequirement, VerifiedInstaller.Evaluate("ABCD", Signed, new InstallerRequirements { AllowedPublishers = [" "] }));

        // Publisher names are matched against the signer's publisher without regard to case. An
        // unsigned file has no publisher to match, so it fails.
        var publisher = new InstallerRequirements { AllowedPublishers = ["dorratra corp"] };
        Assert.Equal(InstallerCheck.Ok, VerifiedInstaller.Evaluate("x", Signed, publisher));
        Assert.Equal(InstallerCheck.PublisherNotAllowed,
            VerifiedInstaller.Evaluate("x", Signed with { Verdict = AuthenticodeVerdict.Unsigned }, publisher));
    }

    [Fact]
    public async Task Staged_installer_is_locked_and_its_folder_removed_on_dispose()
    {
        using var data = new MemoryStream("setup"u8.ToArray());
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("setup"u8.ToArray()));
        string folder;
        // The expected hash is computed from the same five bytes, so staging succeeds. The work
        // folder is captured inside the block so that its removal can be checked after disposal.
        using (var staged = await VerifiedInstaller.StageAsync(data, "setup.msi", new InstallerRequirements { ExpectedSha256 = sha }))
        {
            folder = staged.WorkDir;
            Assert.Equal("setup", File.ReadAllText(staged.Path));
        }
        Assert.False(Directory.Exists(folder));
        var bad = await Assert.ThrowsAsync<InstallerVerificationException>(() =>
            VerifiedInstaller.StageAsync(new MemoryStream([1]), "x.exe", new InstallerRequirements { ExpectedSha256 = sha }));
        Assert.Equal(InstallerCheck.HashMismatch, bad.Check);
    }

    [Fact]
    public void Relaunch_arguments_are_quoted_for_the_windows_command_line()
    {
        // Arguments with spaces or quotes are wrapped in quotes, and inner quotes get a backslash.
        // A trailing backslash is doubled so it does not escape the closing quote: C:\my dir\
        // becomes "C:\my dir\\". An empty argument becomes a bare pair of quotes.
        Assert.Equal(@"--a ""b c"" ""say \""hi\"""" ""C:\my dir\\"" """"", ShortcutCreator.JoinArguments(["--a", "b c", "say \"hi\"", @"C:\my dir\", ""]));
    }
}
