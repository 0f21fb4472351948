/*
 * The two states a bundled catalog can be in: missing or verified.
 */
namespace Drarovo.Core;

public enum BundledCatalogState
{
    Missing=0,
    Verified=1
}
