/*
 * Outcomes of an elevated launch: started, cancelled or failed.
 */
namespace Drarovo.App;

public enum ElevatedLaunchResult { Started, Cancelled, Failed }
