using System.Text;
using System.Text.Json;
using DorraTra.Core.Cli;
using DorraTra.Core.Contracts;
using DorraTra.Core.Paths;

namespace DorraTra.Tests.Core;

public class ContractTests
{
    [Fact]
    public void CliEnvelope_round_trips_and_the_last_envelope_wins()
    {
        var line = CliEnvelope.Serialize(false, 5, "", "bad input", new { field = "name" });
        var stdout = "diagnostic line\n" + CliEnvelope.Serialize(0, "first") + "\n" + line + "\n";

        var r = CliEnvelope.Parse(stdout, exitCode: 5)!;

        Assert.True(r.IsEnvelope);
        Assert.Equal((false, 5, "bad input"), (r.Ok, r.Code, r.Message));
        Assert.Equal(CliEnvelope.ReasonFor(5), r.Reason);
        Assert.True(r.TryGet("field", out var field));
        Assert.Equal("name", field.GetString());
        Assert.False(CliEnvelope.TryParse("no json here", out var none));
        Assert.Same(CliResult.Empty, none);
    }

    [Fact]
    public void FlowReasons_give_back_the_code_they_were_made_from()
    {
        foreach (var code in new[] { FlowCodes.Password, FlowCodes.Engine, FlowCodes.Timeout })
            Assert.Equal(code, FlowReasons.CodeFor(FlowReasons.For(code)));
    }

    [Fact]
    public void HubCommandNames_map_old_spellings_from_the_shipped_list()
    {
        Assert.Equal(HubCommandNames.RefreshStatus, HubCommandNames.Canonical("Refresh_Status"));
        Assert.True(HubCommandNames.IsQuery("refresh_status"));
        Assert.Equal("force_update", HubCommandNames.WireNameFor(HubCommandNames.ForceUpdate, peerKnowsNewNames: false));
        Assert.Equal(HubCommandNames.ForceUpdate, HubCommandNames.WireNameFor("force_update", peerKnowsNewNames: true));
        Assert.True(HubCommandNames.IsNewOnly("station.pc_alias_refresh"));
        Assert.Equal("FlowRPA", AutomationSuiteFolder.LegacyFolderName);
    }

    private static string PassFile(string payloadJson, byte[] sig) => JsonSerializer.Serialize(new
    {
        format = OfflinePassFormat.FormatName,
        v = OfflinePassFormat.Version,
        payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)),
        sig = Convert.ToBase64String(sig),
    });

    [Fact]
    public void OfflinePass_refuses_bad_format_and_a_signature_the_pinned_key_did_not_make()
    {
        Assert.Null(OfflinePassFormat.Read("not json", out var s1));
        Assert.Equal(OfflinePassStatus.BadFormat, s1);
        Assert.Null(OfflinePassFormat.Read(PassFile("{}", []), out var s2));
        Assert.Equal(OfflinePassStatus.BadFormat, s2);

        var forged = PassFile("""{"v":1,"id":"x","app":"Flow","pwIter":100000}""", new byte[64]);
        Assert.Null(OfflinePassFormat.Read(forged, out var s3));
        Assert.Equal(OfflinePassStatus.BadSignature, s3);
    }

    [Fact]
    public void OfflinePass_validate_refuses_expiry_and_wrong_app_and_password_check_refuses()
    {
        var (salt, hash) = OfflinePassFormat.HashPassword("correct horse", OfflinePassFormat.MinIterations);
        var pass = new OfflinePassPayload
        {
            Id = "x", App = "FlowAtelier", ExpiresAt = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            PwIter = OfflinePassFormat.MinIterations, PwSalt = salt, PwHash = hash,
        };

        Assert.Equal(OfflinePassStatus.Expired, OfflinePassFormat.Validate(pass, "FlowAtelier", pass.ExpiresAt!.Value));
        Assert.Equal(OfflinePassStatus.WrongApp, OfflinePassFormat.Validate(pass, "Flow", new DateTime(2029, 1, 1)));
        Assert.False(OfflinePassFormat.CheckPassword(pass, "wrong horse"));
        Assert.False(OfflinePassFormat.CheckPassword(pass, null));
        Assert.False(OfflinePassFormat.CheckPassword(pass with { PwIter = 1 }, "correct horse"));
    }

    [Fact]
    public void OfflinePass_is_issued_only_for_listed_apps_of_an_owned_series()
    {
        var apps = OfflinePassFormat.IssuableApps(hasFlowAutomation: true, hasFlowUtility: false);
        Assert.Contains("Flow", apps);
        Assert.DoesNotContain("FlowStation", apps);
        Assert.DoesNotContain("FlowVPN", apps);
        Assert.False(OfflinePassFormat.IsIssuable("Flow2"));
        Assert.Empty(OfflinePassFormat.IssuableApps(false, false));
    }
}
