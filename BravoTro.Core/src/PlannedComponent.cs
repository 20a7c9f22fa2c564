/*
 * Records a planned component, how it starts, and whether it needs administrator rights.
 */
namespace BravoTro.Core;

public sealed record PlannedComponent(Component Component, StartBehavior Starts, bool NeedsAdministrator);
