using System.Xml.Linq;

namespace DorraTra.Platform.Autostart;

/// <summary>schtasks 로 등록된 자동 시작 작업을 읽는다(<c>/Query /XML</c>).</summary>
public sealed class SchTasksAutostartScheduler
{
    public static SchTasksAutostartScheduler Default { get; } = new();

    /// <summary>작업 하나. 없거나 읽지 못하면 null.</summary>
    public ScheduledAutostartTask? Query(string taskName)
    {
        if (!new TaskSchedulerProvider(taskName).TryGetRegisteredXml(out var xml))
            return null;
        return Parse(xml);
    }

    /// <summary>작업 XML 한 벌을 읽는다 — Settings/Enabled 가 false 면 꺼진 작업.</summary>
    internal static ScheduledAutostartTask Parse(string xml)
    {
        TaskSchedulerProvider.TryParseAction(xml, out var command, out var arguments);
        var disabled = false;
        try
        {
            // schtasks 는 이미 풀린 글을 주므로 인코딩 선언은 떼고 읽는다(TryParseAction 과 같게).
            var text = xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text.StartsWith("<?xml", StringComparison.Ordinal) && text.IndexOf("?>", StringComparison.Ordinal) is > 0 and var end)
                text = text[(end + 2)..];
            var settings = XDocument.Parse(text).Descendants().FirstOrDefault(e => e.Name.LocalName == "Settings");
            var enabled = settings?.Elements().FirstOrDefault(e => e.Name.LocalName == "Enabled");
            disabled = enabled is not null && string.Equals(enabled.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Xml.XmlException)
        {
            // 읽지 못한 설정은 켜진 것으로 본다(동작 부분은 TryParseAction 이 따로 읽었다).
        }
        bool? requiresElevation = command is not null && File.Exists(command)
            ? ElevationRequirement.RequiresAdministrator(command)
            : null;
        return new ScheduledAutostartTask(!disabled, disabled, command, arguments,
            TaskSchedulerProvider.TryParseRunsHighest(xml), requiresElevation);
    }
}
