/*
 * Immutable progress report: stage name plus downloaded and total counts.
 */
namespace GarvoLor.Services;

public sealed record UpdateProgress(string Stage, long Downloaded, long Total);
