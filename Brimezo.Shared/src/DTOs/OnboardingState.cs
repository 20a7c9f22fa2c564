/*
 * Explicit values 0–2 keep each stored number tied to one state.
 */
namespace Brimezo.Shared.DTOs;

public enum OnboardingState
{
    Pending = 0,
    Partial = 1,
    Done = 2
}
