namespace PrilaTra;

/// <summary>What opened a delivery burst.</summary>
internal enum BurstCauses
{
    EntrySide
}

/// <summary>What ended the catalog's burst of guide keys: a move into the wall from its side pill, or Back.</summary>
internal enum UpBurstCauses
{
    WallPill,
    Back
}

/// <summary>
/// A short window in which the catalog delivers a batch at once rather than one item per beat:
/// up to Deliveries items within WindowMs milliseconds, opened for Cause.
/// </summary>
internal sealed record UiDeliveryBurst(int Deliveries, int WindowMs, BurstCauses Cause);
