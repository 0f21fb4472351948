/*
 * Enum for a package row's primary action; the row state is declared in EvveraRows.cs.
 */
using System.Runtime.CompilerServices;

namespace Drarovo.App;

public enum EvveraPrimaryAction { None, Install, CompleteInstallation, Update, InstallAndUpdate }
