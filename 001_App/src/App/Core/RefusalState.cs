namespace App.Core;

/// <summary>
/// Whether the engine refused the licence, and why: drives the licence banner and the title's
/// tier.
/// </summary>
public sealed class RefusalState
{
    public bool RefuseParLeMoteur { get; private set; }

    public string Motif { get; private set; } = "";

    /// <summary>
    /// Records the outcome of a call; returns true when the state changed. A retryable failure
    /// says nothing about the licence, and neither does a success without a licence.
    /// </summary>
    public bool UpdateState(bool hasLicence, bool refused, bool retryable, string reason)
    {
        if (retryable || (!refused && !hasLicence))
            return false;
        string motif = refused ? reason ?? "" : "";
        if (refused == RefuseParLeMoteur && motif == Motif)
            return false;
        RefuseParLeMoteur = refused;
        Motif = motif;
        return true;
    }

    public void Reset()
    {
        RefuseParLeMoteur = false;
        Motif = "";
    }
}
