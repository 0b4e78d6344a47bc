namespace DorraTra.UI.Controls;

/// <summary>One label/value row of the about page, such as a build date or a runtime version.</summary>
public sealed record FlowAboutDetail(string Label, string Value);

/// <summary>A link button of the about page; without a label the URL is shown, without a URL it is dropped.</summary>
public sealed record FlowAboutLink(string Label, string Url);
