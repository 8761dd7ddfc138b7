/*
 * Stages of an install from Prepare through Assembly, followed by Done and Failed.
 */
namespace GarvoLor.Services;

public enum InstallStage { Prepare, Download, Verify, Extract, Assembly, Done, Failed }
