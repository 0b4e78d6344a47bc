/*
 * Checks three parts of the assistant support code. The first is how a free-text reply is turned
 * into a value of an expected shape. The second is how secrets in text are masked and counted. The
 * third is how the local API settings JSON becomes an endpoint.
 */
using System.Text.Json.Nodes;
using DorraTra.Platform.Ai;
using DorraTra.Platform.Resources;

namespace DorraTra.Tests.Platform;

public class SageTests
{
    [Fact]
    public void Answers_are_interpreted_by_shape()
    {
        // A choice shape picks the listed option out of the surrounding words. A number shape
        // given a reply with no number reports Invalid as the shape's name, "number".
        Assert.Equal("B", SageAnswer.Interpret("정답은 B 입니다", SageShape.ForChoices(["A", "B"])).Value?.GetValue<string>());
        Assert.Equal("number", SageAnswer.Interpret("모르겠어요", SageShape.Number).Invalid);

        var schema = """{"type":"object","required":["n"],"properties":{"n":{"type":"integer"}}}""";
        // A schema answer may arrive inside a json code fence, which is stripped before the object
        // is checked. An object without the required n is Invalid.
        var ok = SageAnswer.Interpret("```json\n{\"n\": 3}\n```", SageShape.ForSchema(schema));
        Assert.Equal(3, ok.Value!["n"]!.GetValue<int>());
        Assert.NotNull(SageAnswer.Interpret("""{"m": 1}""", SageShape.ForSchema(schema)).Invalid);
    }

    [Fact]
    public void Redactor_masks_secrets_with_the_localised_mask()
    {
        var text = SageRedactor.Redact("password=hunter2 그리고 \"api_key\": \"abc\"", out var count);
        Assert.Equal(2, count);
        Assert.DoesNotContain("hunter2", text);
        Assert.Contains(SageText.Redact_Mask, text);
    }

    [Fact]
    public void Settings_give_an_endpoint_only_when_the_local_api_is_on()
    {
        // The settings are wrapped in a Data object and end with a trailing comma, and both parse.
        // Port 70000 is outside the TCP range, so the endpoint falls back to 1235. The delegate's
        // result, "k", becomes the key.
        var on = SageLocator.ParseSettings("""{"Data":{"LocalApiEnabled":true,"LocalApiPort":70000,"LocalApiKey":"dpapi:AAA",}}""", _ => "k");
        Assert.Equal(new SageEndpoint("http://127.0.0.1:1235/v1", "k", 1235), on.Endpoint);

        var off = SageLocator.ParseSettings("""{"LocalApiEnabled":false,"LastModelKey":"m"}""", _ => null);
        Assert.Equal("m", off.LastModelKey);
        Assert.Null(off.Endpoint);
    }
}
