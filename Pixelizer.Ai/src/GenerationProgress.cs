namespace Pixelizer.Ai;

/// <summary>
/// Reports progress of AI image generation.
/// </summary>
public readonly record struct GenerationProgress(GenerationPhase Phase, int Step, int TotalSteps);
