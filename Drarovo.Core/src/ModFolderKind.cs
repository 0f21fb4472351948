/*
 * The three kinds a mod folder can be: plain, redirected or refused.
 */
namespace Drarovo.Core;

public enum ModFolderKind
{
    Plain=0,
    Redirected=1,
    Refused=2
}
