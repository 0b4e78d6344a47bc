/*
 * Covers the pieces of the FlowBus channel: the line reader over a stream, FlowBusWire parsing and
 * serializing of version-1 messages, CommandIdMemory duplicate detection, and
 * FlowBus.ParamsFromJson. Every case runs on in-memory input without opening a pipe.
 */
using System.Text;
using DorraTra.Core.Contracts;
using DorraTra.Platform.Bus;

namespace DorraTra.Tests.Platform;

public class BusTests
{
    [Fact]
    public async Task Line_reader_splits_lines_and_marks_a_line_over_the_limit()
    {
        // Both \r\n and \n end a line, the last line needs no terminator, and the end of the
        // stream gives null.
        var reader = new FlowBusLineReader(new MemoryStream(Encoding.UTF8.GetBytes("one\r\n두\nthree")));
        Assert.Equal("one", await reader.ReadLineAsync(default));
        Assert.Equal("두", await reader.ReadLineAsync(default));
        Assert.Equal("three", await reader.ReadLineAsync(default));
        Assert.Null(await reader.ReadLineAsync(default));

        // A line longer than maxBytes comes back as the TooLong sentinel instead of its text.
        var flood = new FlowBusLineReader(new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 10_000) + "\n")), maxBytes: 16);
        Assert.Equal(FlowBusLineReader.TooLong, await flood.ReadLineAsync(default));
    }

    [Fact]
    public void Wire_parses_v1_lines_only_and_a_result_round_trips()
    {
        var m = FlowBusWire.Parse("""{"v":1,"id":"a1","kind":"cmd","command":"open","params":{"p":"x"},"cmdId":"c9"}""");
        Assert.Equal(("cmd", "open", "x", "c9"), (m!.Kind, m.Command, m.Params!["p"], m.CmdId));
        // Parse returns null for a version other than 1, for a null parameter value and for
        // malformed JSON.
        Assert.Null(FlowBusWire.Parse("""{"v":2,"id":"a1","kind":"cmd"}"""));
        Assert.Null(FlowBusWire.Parse("""{"v":1,"id":"a1","kind":"cmd","params":{"p":null}}"""));
        Assert.Null(FlowBusWire.Parse("{broken"));

        // A failure survives the round trip, with MessageCode.Busy arriving as FlowCodes.Busy and
        // the reason "busy".
        var line = FlowBusWire.Serialize(FlowBusMessage.FromResult("a1", FlowResult.Failure("busy now", MessageCode.Busy)));
        var back = FlowBusWire.Parse(line)!.ToResult();
        Assert.Equal((false, FlowCodes.Busy, "busy", "busy now"), (back.Ok, back.Code, back.Reason, back.Message));
        Assert.True(FlowBusWire.Parse(FlowBusWire.Serialize(FlowBusMessage.FromResult("a2", FlowResult.Success("ok"))))!.ToResult().Ok);
    }

    [Fact]
    public void Command_id_memory_drops_repeats_inside_the_window_only()
    {
        // The fake clock counts milliseconds against a 10-minute window. At 500 000, c1 is still
        // remembered; at 601 000 it is 600 000 ms old and is accepted again.
        long now = 1_000;
        var memory = new CommandIdMemory(TimeSpan.FromMinutes(10), () => now);
        Assert.True(memory.TryRemember("c1"));
        now = 500_000;
        Assert.False(memory.TryRemember("c1"));
        // IsDuplicateCommand reports the inverse of TryRemember: the first sighting records c2,
        // and the second is a duplicate.
        Assert.False(FlowBus.IsDuplicateCommand("c2", memory));
        Assert.True(FlowBus.IsDuplicateCommand("c2", memory));
        now = 601_000;
        Assert.True(memory.TryRemember("c1"));
    }

    [Fact]
    public void Params_from_json_keeps_strings_and_raw_values()
    {
        // String values keep their text, other values keep their raw JSON, null becomes "", and a
        // root that is not an object gives null.
        var p = FlowBus.ParamsFromJson("""{"a":"x","n":5,"z":null}""")!;
        Assert.Equal(("x", "5", ""), (p["a"], p["n"], p["z"]));
        Assert.Null(FlowBus.ParamsFromJson("[1]"));
    }
}
