/*
 * Tells whether a tool update activity is checking for an update or applying it.
 */
namespace GachaOps.Core.Models;

public enum ToolUpdateActivityPhase
{
    Checking,
    Updating
}
