namespace DynamicPlatforms
{
    // Decides which collider mode applies at any instant. Estimated boxes are
    // only used while the lift is actually moving, and only when the player
    // opted in and we hold a valid measurement. Build mode and stopping fall
    // back to the full original collision.
    internal static class LiftCollisionPolicy
    {
        internal static bool ShouldSimplify(bool moving, bool building, bool enabled, bool measured)
        {
            return moving && !building && enabled && measured;
        }

        internal static string Status(bool moving, bool building, bool enabled, bool measured, bool active, int boxes)
        {
            // Only claims estimated collision when the boxes were really applied; a moving lift
            // with active set but zero boxes falls through to the full-collision branch.
            if (moving && active && boxes > 0)
            {
                return "MOVING: estimated collision ACTIVE | " + boxes +
                    " boxes. Doors and containers keep their original solids.";
            }

            if (moving)
            {
                // Reasons are checked in a fixed priority, so a disabled setting is reported
                // before a missing measurement or build mode.
                string reason = !enabled ? "estimated mode disabled."
                    : !measured ? "no valid measurement."
                    : building ? "build mode."
                    : "estimated boxes inactive.";
                return "MOVING: full original collision | " + reason;
            }

            // Predicts the next trip with the same conditions ShouldSimplify uses, minus movement.
            return "STOPPED: full original collision. Next trip: " +
                (enabled && measured && !building
                    ? "estimated boxes."
                    : (!enabled ? "full collision (estimated mode disabled)."
                        : !measured ? "full collision (measure first)."
                        : "finish build mode to travel."));
        }
    }
}
