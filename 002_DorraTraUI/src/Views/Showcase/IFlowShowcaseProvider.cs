/*
 * A module exposes its name and a sequence of showcase samples.
 */
using System.Collections.Generic;

namespace DorraTra.UI.Views.Showcase;

public interface IFlowShowcaseProvider
{
    string ModuleName { get; }

    IEnumerable<FlowShowcaseSample> GetSamples();
}
