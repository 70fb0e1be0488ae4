namespace SF2AI.Core.Fighting;

/// <summary>What a situation pays and how the payment scales.</summary>
[System.Serializable]
public sealed class SituationRewardEntry
{
    /// <summary>Paid amount.</summary>
    public float Value;
    /// <summary>0 = per occurrence; otherwise paid once per round.</summary>
    public int PerRound;
    /// <summary>Optional event-local reward parameters.</summary>
    public float? Param;
    /// <summary>
    /// Null when not given. Direction reads it alongside Param.
    /// </summary>
    public float? Param2;
}


/// <summary>
/// A situation definition, as data.
/// </summary>
public sealed class SituationDef
{
    public string Id;
    public string Group;
    public string Name;
    /// <summary>
    /// Null when the situation has no condition.
    /// </summary>
    public string? When;
    public SituationPay Pay;
    public float Param;
    public float Param2;
    public string? ParamNote;
}
