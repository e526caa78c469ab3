namespace ZenneRia
{
    /// <summary>
    /// Kind of a casebook entry. The names are hashed into the chain (ToString) and looked up as
    /// "kind_" + name in BW0300KrhText, so they must not be renamed.
    /// </summary>
    public enum BW0300KrhKind
    {
        Incident,
        Appeal,
        Resolution,
        Correction,
        Checklist,
        Assistance,
        ResultEntry,
        Protest
    }

    /// <summary>
    /// Competition phase of an entry; text keys "phase_" + name.
    /// </summary>
    public enum BW0300KrhPhase
    {
        Preparation,
        Qualification,
        MatchFinal,
        League,
        FieldRound,
        ThreeDRound,
        ResultsPublication,
        Other
    }

    /// <summary>
    /// Incident type; None is used for every entry that is not an incident. Text keys
    /// "incident_" + name.
    /// </summary>
    public enum BW0300KrhIncident
    {
        None,
        Rebound,
        PassThrough,
        HangingArrow,
        MultipleSpot,
        ExcessArrows,
        TimeViolation,
        ScoreSheetMismatch,
        Other
    }

    /// <summary>
    /// Appeal type; None is used for every entry that is not an appeal. Text keys
    /// "appeal_" + name.
    /// </summary>
    public enum BW0300KrhAppeal
    {
        None,
        AdvancementIntent,
        WrittenAppeal,
        ResultsListObjection,
        ArrowValueDecision,
        ManualOther
    }

    /// <summary>
    /// Scoring assistance offered by BW0300KrhCore.Assist; text keys "assist_" + name. None
    /// (indoor, three arrows only) has no text key and comes last, so the dialog opens on a
    /// named case.
    /// </summary>
    public enum BW0300KrhAssistKind
    {
        VerticalTriple,
        ExcessArrows,
        TimeViolation,
        None
    }
}
