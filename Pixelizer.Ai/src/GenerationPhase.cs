namespace Pixelizer.Ai;

/// <summary>The stage a generation is in, for progress display.</summary>
public enum GenerationPhase
{
    /// <summary>Loading the model (first run or model switch).</summary>
    PreparingModel,

    /// <summary>Sampling; Step/TotalSteps count the sampler steps.</summary>
    Diffusing,

    /// <summary>The grid-refine redraw pass.</summary>
    Refining,
}
