namespace GarvoLor.Services;

/// <summary>
/// Progress event for the game installation pipeline.
/// </summary>
public readonly record struct GameInstallProgress(
    string Stage,
    double Percent,
    string Message,
    long Done,
    long Total);
