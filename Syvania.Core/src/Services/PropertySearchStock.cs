/*
 * Stock filter for property searches, where the default 0 is All.
 */
namespace Syvania.Core.Services;

public enum PropertySearchStock
{
    All = 0,
    Available = 1,
    Blocked = 2,
}
