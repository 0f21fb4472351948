/*
 * Enums for a package row's state and for its primary action.
 */
using System.Runtime.CompilerServices;

namespace Drarovo.App;

public enum EvveraRowState { Unknown, Missing, Verified, Damaged, Downloading, Hashing, Paused, Waiting }
public enum EvveraPrimaryAction { None, Install, CompleteInstallation, Update, InstallAndUpdate }
