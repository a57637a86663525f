namespace Telbevan.Core;

/// <summary>Outcome of the before-write checks.</summary>
public enum WriteVerdict { Proceed, AbortModifiersHeld, AbortFocus, AbortText }
